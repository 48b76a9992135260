using System.Text.Json;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Tests.Admin;

/// <summary>
/// The admin pages' jobs through their view models against the fake server. Users, groups and gateway
/// pairing load WPF types (a DispatcherTimer, the pairing window) and are not run here.
/// </summary>
public class AdminJobsTests
{
    [Fact]
    public void PasswordAuditShowsPasswordsOlderThanTheSavedLimitAndTheirUse()
    {
        var (api, server) = ChannelTests.SignedIn();
        var now = DateTime.UtcNow;
        // Only passwords.maxAgeDays gets a value, so the limit is 30 days: the 40-day-old password
        // is over it and the 10-day-old one is not.
        server.Methods["GetSetting"] = args => FakeApiServer.Ok(args.GetProperty("key").GetString() == "passwords.maxAgeDays" ? "30" : null);
        server.Methods["GetPasswordAges"] = _ => FakeApiServer.Ok(new[]
        {
            new PasswordAge("node", "n1", "c1", "Old", now.AddDays(-40).ToString("o"), false),
            new PasswordAge("node", "n2", "c1", "Fresh", now.AddDays(-10).ToString("o"), false),
        });
        // Of these two entries only secret.copy counts as a use of a password, so the login line
        // must not show up in UsageRows.
        server.Methods["GetAudit"] = _ => FakeApiServer.Ok(new[]
        {
            new AuditEntry { At = now.ToString("o"), Action = "secret.copy", UserLogin = "ewa", Details = "Acme VPN" },
            new AuditEntry { At = now.ToString("o"), Action = "login", UserLogin = "ewa" },
        });
        var vm = new PasswordAuditViewModel(new DatabaseSession(api, CryptoService.FromKey(new byte[32]), null), new NodeTree(), _ => { });

        vm.OnLoaded();

        // The load finishes asynchronously, so wait up to 5 s for IsBusy to drop before reading
        // the rows.
        Assert.True(SpinWait.SpinUntil(() => !vm.IsBusy, 5000));
        Assert.Equal(["Old"], vm.AgeRows.Select(r => r.Title));
        Assert.Equal([("ewa", L.T("admin.passwordAudit.usage.secretCopy"), "Acme VPN")], vm.UsageRows.Select(r => (r.Who, r.What, r.Element)));
    }

    [Fact]
    public void AlertSettingsAreSavedAsLoadedWithTheStoredPasswordKept()
    {
        var (api, server) = ChannelTests.SignedIn();
        AlertSettings? sent = null;
        server.Methods["GetAlertSettings"] = _ => FakeApiServer.Ok(new AlertSettings
        {
            Enabled = true, SmtpServer = "smtp.example.test", HasSmtpPassword = true, AnomalyFailedMinutes = 30,
        });
        // Captures the settings exactly as the view model sends them, for the final comparison.
        server.Methods["SaveAlertSettings"] = args => FakeApiServer.Ok(sent = args.GetProperty("settings").Deserialize<AlertSettings>(ApiCrypto.Json));
        var vm = new AlertSettingsViewModel(api);

        vm.OnLoaded();
        // Waiting for the loaded value before editing ensures the load has finished before the
        // save.
        Assert.True(SpinWait.SpinUntil(() => vm.FailedMinutes == "30", 5000));
        // The padding checks that the address is trimmed before it is saved.
        vm.MailTo = " ops@example.test ";
        vm.SaveCommand.Execute(null);

        Assert.True(SpinWait.SpinUntil(() => !vm.IsBusy, 5000));
        // The load only reports HasSmtpPassword, never the password itself, so the save sends null
        // for it and the trimmed address.
        Assert.Equal((true, "smtp.example.test", null, "ops@example.test"), (sent!.Enabled, sent.SmtpServer, sent.SmtpPassword, sent.MailTo));
    }
}
