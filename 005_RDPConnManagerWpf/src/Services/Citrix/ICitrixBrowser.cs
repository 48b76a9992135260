namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>The browser the portal drives: navigation, injected scripts, page messages, downloads
/// and external launches.</summary>
public interface ICitrixBrowser
{
    string CurrentUrl { get; }

    /// <summary>Address and whether the navigation succeeded.</summary>
    event Action<string, bool>? NavigationCompleted;
    /// <summary>Source address and the message as JSON.</summary>
    event Action<string, string>? MessageReceived;
    /// <summary>A download begins; subscribers may cancel it or set its target path.</summary>
    event Action<CitrixDownload>? DownloadStarting;
    /// <summary>A download ended, true when it completed.</summary>
    event Action<CitrixDownload, bool>? DownloadCompleted;
    /// <summary>A page asks to open an external scheme; subscribers may cancel it.</summary>
    event Action<CitrixExternalLaunch>? ExternalLaunching;

    void Navigate(Uri url);
    Task ExecuteScriptAsync(string script);
}

/// <summary>Starts the Citrix client with an .ica file.</summary>
public interface ICitrixLauncher
{
    /// <summary>Where the client is installed, or null when it is not.</summary>
    string? Describe();
    /// <summary>A fresh path for a downloaded .ica file.</summary>
    string NewIcaPath();
    bool Launch(string icaText, Action<string> log);
    bool LaunchFile(string path, Action<string> log);
}

/// <summary>How a node's resource name matched the store's resources.</summary>
public enum CitrixMatchKind
{
    Exact,
    Partial,
    Ambiguous,
    NotFound,
    /// <summary>The node names no resource.</summary>
    NoName,
}

/// <summary>Where the portal window is in sign-in and launch.</summary>
public enum CitrixStage
{
    Starting,
    Login,
    Code,
    Store,
    Choose,
    Manual,
    Launching,
    Launched,
    Failed,
}
