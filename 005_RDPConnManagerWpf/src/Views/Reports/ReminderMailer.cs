using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using RDPConnManager.Data;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// The expiry reminder mail of the file back-end: items that expire within the configured days go
/// to the technician address over SMTP, at most once a day unless forced.
/// </summary>
public static class ReminderMailer
{
    /// <summary>Setting that holds the day (yyyy-MM-dd) of the last reminder.</summary>
    public const string LastSentKey = "mail.lastReminder";

    /// <summary>Sends the reminder; returns a status line, or null when nothing was sent.</summary>
    public static string? Send(DatabaseSession db, bool force)
    {
        var settings = MailSettingsViewModel.LoadSettings(db);
        if (!settings.IsConfigured) return null;
        var today = DateTime.Today;
        var todayKey = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (!force && db.Store.GetSetting(LastSentKey) == todayKey) return null;

        var items = db.Store.GetExpiringItems(today.AddDays(Math.Max(0, settings.DaysAhead)));
        if (items.Count == 0) return null;

        var body = new StringBuilder();
        foreach (var item in items.OrderBy(i => i.ValidUntil, StringComparer.Ordinal))
            body.AppendLine($"{item.ValidUntil}  {item.ClientName} / {item.CategoryName} / {item.Title}");

        using var message = new MailMessage(settings.From, settings.To,
            L.N("reports.expiring.items", items.Count), body.ToString());
        using var smtp = new SmtpClient(settings.Server, settings.Port) { EnableSsl = settings.UseSsl };
        if (!string.IsNullOrWhiteSpace(settings.User))
            smtp.Credentials = new NetworkCredential(settings.User,
                settings.PasswordEnc is null ? "" : db.Crypto.Decrypt(settings.PasswordEnc));
        smtp.Send(message);

        db.Store.SetSetting(LastSentKey, todayKey);
        return L.F("reports.expiring.status", ("items", items.Count));
    }
}
