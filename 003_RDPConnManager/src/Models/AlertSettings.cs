/*
 * Holds the alert configuration: connection details for the SMTP, Teams, Telegram and push
 * channels, plus per-event switches and their thresholds. Most event switches default to on, while
 * Enabled, HostProblems and DailySummary start off. WithoutSecrets returns a copy in which the
 * SMTP password, Teams webhook and Telegram token are cleared, and the Has* flags record whether
 * each one was set.
 */
namespace RDPConnManager.Models;

/// <summary>
/// Setările alertelor: canalele de trimitere (e-mail, Teams, Telegram, push) și
/// evenimentele care se semnalează.
/// </summary>
public sealed class AlertSettings
{
    public bool Enabled { get; set; }

    public bool PushAlerts { get; set; } = true;

    public string? SmtpServer { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    public string? SmtpUser { get; set; }
    public string? SmtpPassword { get; set; }
    /// <summary>Indică în GET că SMTP are deja parola salvată fără a o expune.</summary>
    public bool HasSmtpPassword { get; set; }
    public string? MailFrom { get; set; }
    public string? MailTo { get; set; }
    public string? TeamsWebhook { get; set; }
    /// <summary>
    /// Like HasSmtpPassword, this is set only by WithoutSecrets; the same holds for
    /// HasTelegramToken below.
    /// </summary>
    public bool HasTeamsWebhook { get; set; }
    public string? TelegramToken { get; set; }
    public bool HasTelegramToken { get; set; }
    public string? TelegramChatId { get; set; }

    public string? PushContact { get; set; }

    public bool DailySummary { get; set; }
    /// <summary>Ora HH:mm la care se trimite rezumatul zilnic.</summary>
    public string DailySummaryTime { get; set; } = "07:30";

    public bool HostProblems { get; set; }

    public bool TunnelProblems { get; set; } = true;

    /// <summary>
    /// Read as a pair with TunnelFlapMinutes; the defaults are 3 and 60.
    /// </summary>
    public int TunnelFlapCount { get; set; } = 3;
    public int TunnelFlapMinutes { get; set; } = 60;

    public bool BudgetAlerts { get; set; } = true;

    public bool GatewayProblems { get; set; } = true;

    public bool AgentProblems { get; set; } = true;

    public bool ServerProblems { get; set; } = true;

    public bool AccessRequests { get; set; } = true;

    public bool NewFeedback { get; set; } = true;

    public bool BackupRestoreTest { get; set; } = true;

    public bool InventoryDiskAlerts { get; set; } = true;

    public bool InventoryBackupAlerts { get; set; } = true;

    public bool CrowdSecBans { get; set; } = true;

    public bool PasswordAgeAlerts { get; set; } = true;

    public bool RotationAlerts { get; set; } = true;

    public bool CertificateExpiry { get; set; } = true;

    public bool AccessReviewOverdue { get; set; } = true;

    public bool AnomalyAlerts { get; set; } = true;

    public string AnomalyWorkHours { get; set; } = "pn-pt 6:00-20:00";
    public bool AnomalyNewIp { get; set; } = true;
    public int AnomalyRevealCount { get; set; } = 10;
    public int AnomalyRevealMinutes { get; set; } = 15;
    public int AnomalyFailedCount { get; set; } = 5;
    public int AnomalyFailedMinutes { get; set; } = 10;

    public bool SendRecovery { get; set; } = true;

    public int RepeatHours { get; set; } = 12;

    /// <summary>
    /// Server, sender and recipient must all be non-blank. SmtpUser and SmtpPassword are not
    /// checked, so a server without credentials still counts as configured mail.
    /// </summary>
    public bool HasMail =>
        !string.IsNullOrWhiteSpace(SmtpServer) && !string.IsNullOrWhiteSpace(MailFrom) && !string.IsNullOrWhiteSpace(MailTo);

    /// <summary>Copie fără parole (plus steguleți care indică dacă există deja câte unul).</summary>
    public AlertSettings WithoutSecrets()
    {
        // MemberwiseClone is shallow, but every property here is a string, bool or int, so the
        // copy shares no mutable state with the original.
        var copy = (AlertSettings)MemberwiseClone();
        // The flags are read from the original before the secrets are nulled on the copy; setting
        // them afterwards would always give false.
        copy.HasSmtpPassword = !string.IsNullOrEmpty(SmtpPassword);
        copy.HasTeamsWebhook = !string.IsNullOrEmpty(TeamsWebhook);
        copy.HasTelegramToken = !string.IsNullOrEmpty(TelegramToken);
        copy.SmtpPassword = null;
        copy.TeamsWebhook = null;
        copy.TelegramToken = null;
        return copy;
    }
}
