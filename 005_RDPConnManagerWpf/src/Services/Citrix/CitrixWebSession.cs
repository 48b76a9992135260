/*
 * Carries data about an intercepted download and an external-protocol request, each with a
 * settable Cancel flag, and the download also with a TargetPath, for whatever code handles them.
 * The two types hold values only and start no actions themselves.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Cookie = System.Net.Cookie;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>Pobieranie przechwycone w WebView2 (dla plików .ica).</summary>
public sealed class CitrixDownload
{
    public CitrixDownload(string url, string? mimeType, string? suggestedName)
    {
        Url = url;
        MimeType = mimeType;
        SuggestedName = suggestedName;
    }

    public string Url { get; }
    public string? MimeType { get; }
    public string? SuggestedName { get; }
    public string? TargetPath { get; set; }
    /// <summary>
    /// Starts as false, so a download proceeds unless a handler cancels it.
    /// </summary>
    public bool Cancel { get; set; }

    public bool IsIca =>
        (SuggestedName?.EndsWith(".ica", StringComparison.OrdinalIgnoreCase) ?? false)
        || (MimeType?.Contains("x-ica", StringComparison.OrdinalIgnoreCase) ?? false)
        || Uri.TryCreate(Url, UriKind.Absolute, out var uri) && uri.AbsolutePath.EndsWith(".ica", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Żądanie zewnętrznego protokołu przechwycone w WebView2.</summary>
public sealed class CitrixExternalLaunch
{
    public CitrixExternalLaunch(string uri, string? initiatorOrigin)
    {
        Uri = uri;
        InitiatorOrigin = initiatorOrigin;
        // Starts as true, so the request stays blocked unless a handler clears it.
        Cancel = true;
    }

    public string Uri { get; }
    public string? InitiatorOrigin { get; }
    /// <summary>Domyślnie true – żądanie jest anulowane.</summary>
    public bool Cancel { get; set; }
}
