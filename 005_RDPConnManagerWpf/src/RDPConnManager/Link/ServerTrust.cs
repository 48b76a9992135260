using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RDPConnManager.Link;

/// <summary>The CA certificates a tunnel trusts for its server, as the editor shows them.</summary>
public static class ServerTrust
{
    /// <summary>
    /// A short description of CA data (PEM text with one or more certificates, or Base64 of one
    /// DER certificate): the first certificate's name and expiry, and how many follow.
    /// Throws <see cref="CryptographicException"/> when the data holds no certificate.
    /// </summary>
    public static string Info(string data)
    {
        var collection = new X509Certificate2Collection();
        if (data.Contains("-----BEGIN CERTIFICATE", StringComparison.Ordinal))
            collection.ImportFromPem(data);
        else
            collection.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(data.Trim())));
        if (collection.Count == 0)
            throw new CryptographicException(L.T("tunnels.edit.serverCertNone"));
        var first = collection[0];
        var name = first.GetNameInfo(X509NameType.SimpleName, false);
        var text = $"{(string.IsNullOrEmpty(name) ? first.Subject : name)}, {L.F("tunnels.edit.certValidUntil", ("date", first.NotAfter.ToString("yyyy-MM-dd")))}";
        return collection.Count > 1 ? $"{text} (+{collection.Count - 1})" : text;
    }
}
