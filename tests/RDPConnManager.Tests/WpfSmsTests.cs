using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.ViewModels.Sms;

namespace RDPConnManager.Tests;

public class WpfSmsTests
{
    /// <summary>Inboxes and messages held in memory; a set failure is thrown by every call.</summary>
    private sealed class Api : ISmsApi
    {
        public List<SmsInbox> Inboxes = [];
        public List<SmsMessage> Messages = [];
        public Exception? Failure;

        /// <summary>
        /// Reads go through Answer, so one Failure makes every read throw. Saves are not affected.
        /// </summary>
        private T Answer<T>(T value) => Failure is null ? value : throw Failure;
        public List<SmsInbox> GetSmsInboxes() => Answer(Inboxes);
        public List<SmsMessage> GetSmsMessages(string inboxId, string? before = null, int limit = 100) =>
            Answer(Messages.Where(m => m.InboxId == inboxId).Take(limit).ToList());
        public List<SmsInbox> Saved = [];
        /// <summary>
        /// A save replaces the whole list, so a reload shows only the saved inbox.
        /// </summary>
        public SmsInbox SaveSmsInbox(SmsInbox inbox) { Saved.Add(inbox); Inboxes = [inbox]; return inbox; }
        public void DeleteSmsInbox(string id) => throw new NotSupportedException();
        public SmsWebhookInfo RegenerateSmsWebhook(string id) => throw new NotSupportedException();
        public SmsInbox TestSmsInbox(string id) => throw new NotSupportedException();
        public Func<List<SmsModemInfo>>? Modems;
        /// <summary>
        /// Without Modems set, asking for a gateway's modems throws.
        /// </summary>
        public List<SmsModemInfo> GetSmsModems(string gatewayId) => Modems?.Invoke() ?? throw new NotSupportedException();
        public List<AppUser> GetUsers() => [];
        public List<AccessGroup> GetGroups() => [];
        public List<GatewayStatus> GetGateways() => [];
    }

    [Fact]
    public async Task RefreshSortsInboxesAndOpensTheRequestedOne()
    {
        var api = new Api
        {
            Inboxes = [new() { Id = "b", Name = "Bank" }, new() { Id = "a", Name = "Alerts" }],
            Messages = [new() { Id = "m1", InboxId = "b", From = "+48", Text = "Kod 1234", Code = "1234", ReceivedAt = "2026-12-13T10:00:00Z" }],
        };
        // selectInboxId opens "b" even though "Alerts" sorts first.
        var vm = new SmsViewModel(api, _ => true, selectInboxId: "b");
        await vm.RefreshAsync();
        Assert.Equal(["Alerts", "Bank"], vm.Inboxes.Select(i => i.Name));
        Assert.Equal("b", vm.SelectedInbox?.Id);
        // Messages arrive after RefreshAsync returns, hence the wait.
        Assert.True(SpinWait.SpinUntil(() => vm.Messages.Count == 1, 10000));
        Assert.True(vm.Messages[0].HasCode);
        Assert.False(vm.HasMore);
    }

    [Fact]
    public async Task UnknownMethodMeansUnsupportedAndOtherFailuresShowAnError()
    {
        // An error whose text starts with the legacy unknown-method text marks the feature as
        // unsupported.
        var api = new Api { Failure = new InvalidOperationException(ApiErrors.LegacyUnknownMethodText + ": GetSmsInboxes") };
        var vm = new SmsViewModel(api, _ => true);
        await vm.RefreshAsync();
        Assert.True(vm.IsUnsupported);
        // Refresh stays disabled once the feature is unsupported.
        Assert.False(vm.RefreshCommand.CanExecute(null));

        // Any other failure shows its message in the info bar.
        var down = new SmsViewModel(new Api { Failure = new IOException("down") }, _ => true);
        await down.RefreshAsync();
        Assert.False(down.IsUnsupported);
        Assert.True(down.Info.IsOpen);
        Assert.Equal("down", down.Info.Message);
    }

    [Fact]
    public void InboxEditorSavesTheChosenSourceWithItsSecretAndRefusesABlankName()
    {
        var api = new Api { Inboxes = [new() { Id = "p", Name = "Phone", Source = SmsSource.Android, RetentionDays = 30 }] };
        var vm = new SmsInboxesViewModel(api, [], _ => true);
        Assert.Equal("Phone", vm.SelectedRow?.Name);
        Assert.Equal("1", vm.CountText);

        // A whitespace-only name is refused, and nothing is saved.
        vm.Name = " ";
        vm.SaveCommand.Execute(null);
        Assert.Empty(api.Saved);
        Assert.Equal(InfoBarSeverity.Error, vm.Info.Severity);

        vm.Name = "Bank codes";
        vm.IsCloud = true;
        vm.IsTwilio = true;
        vm.TwilioToken = "secret";
        Assert.True(vm.ShowTwilioFields && vm.ShowWebhookFields && !vm.ShowModemFields);
        vm.SaveCommand.Execute(null);
        var saved = Assert.Single(api.Saved);
        // Id and retention come from the selected row, and the token is saved with the inbox.
        Assert.Equal((SmsSource.Twilio, "secret", "p", 30), (saved.Source, saved.TwilioAuthToken, saved.Id, saved.RetentionDays));
        // A cloud source keeps no gateway.
        Assert.Null(saved.GatewayId);
        Assert.False(vm.IsDirty);
        Assert.Equal("Bank codes", vm.SelectedRow?.Name);
    }

    [Fact]
    public void AModemListThatArrivesAfterAnotherInboxWasPickedIsDropped()
    {
        // Holds back the modem list asked for inbox A until inbox B has been picked.
        using var firstCall = new ManualResetEventSlim();
        bool picking = false;
        var api = new Api
        {
            Inboxes =
            [
                new() { Id = "a", Name = "A", Source = SmsSource.GatewayModem, GatewayId = "g", ModemId = "m1", RetentionDays = 30 },
                new() { Id = "b", Name = "B", Source = SmsSource.GatewayModem, GatewayId = "g", ModemId = "m2", RetentionDays = 30 },
            ],
            Modems = () =>
            {
                // Only the call made before picking waits. The later call returns at once.
                if (!Volatile.Read(ref picking)) firstCall.Wait(30000);
                return [new() { Id = "m1" }, new() { Id = "m2" }];
            },
        };
        var vm = new SmsInboxesViewModel(api, [], _ => true);
        Assert.Equal("A", vm.SelectedRow?.Name);
        Volatile.Write(ref picking, true);
        vm.SelectedRow = vm.Rows[1];
        // Inbox B's list arrives first.
        Assert.True(SpinWait.SpinUntil(() => vm.Modems.Count == 3, 10000));
        // Releases the stale list for inbox A.
        firstCall.Set();
        // For half a second the modem must stay m2, so the late list may not reselect m1.
        Assert.False(SpinWait.SpinUntil(() => vm.Modem?.Id != "m2", 500));

        vm.SaveCommand.Execute(null);
        Assert.Equal(("b", "m2"), (api.Saved[0].Id, api.Saved[0].ModemId));
    }

    [Fact]
    public void ServerTimesParseAsUtcAndUnreadableOnesShowAsTheyCame()
    {
        // 11:00 at +01:00 becomes 10:00 UTC.
        Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), SmsText.ParseUtc("2026-12-13T11:00:00+01:00"));
        // A time with no offset is read as UTC.
        Assert.Equal(DateTimeKind.Utc, SmsText.ParseUtc("2026-12-13T10:00:00")!.Value.Kind);
        Assert.Null(SmsText.ParseUtc("yesterday"));
        Assert.Equal("yesterday", SmsText.LocalTime("yesterday"));
        // Cancellation counts as expected and shows no error.
        Assert.True(SmsText.IsExpected(new TaskCanceledException()));
        Assert.False(SmsText.IsExpected(new NullReferenceException()));
    }
}
