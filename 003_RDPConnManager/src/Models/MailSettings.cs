namespace RDPConnManager.Models;

/// <summary>Node-wide settings of the technician notification e-mail.</summary>
public sealed class MailSettings
{
    public string Server { get; set; } = "";                 // SMTP-Host
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;                  // STARTTLS/SSL
    public string? User { get; set; }                         // empty = anonymous
    /// <summary>
    /// Stored encrypted as Base64; plain text never lives in this field.
    /// </summary>
    public string? PasswordEnc { get; set; }                  // ProtectedData (Base64)
    public string From { get; set; } = "";
    public string To { get; set; } = "";                      // technician address
    public bool Enabled { get; set; }
    /// <summary>
    /// Items expiring within this many days trigger the technician mail.
    /// </summary>
    public int DaysAhead { get; set; } = 30;                  // days ahead when the access expires

    /// <summary>True when the mail can be really sent.</summary>
    public bool IsConfigured =>
        Enabled && Server.Length > 0 && From.Length > 0 && To.Length > 0;
}
