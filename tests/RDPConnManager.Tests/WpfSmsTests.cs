using RDPConnManager.Data.Api;
using RDPConnManager.Models;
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

        private T Answer<T>(T value) => Failure is null ? value : throw Failure;
        public List<SmsInbox> GetSmsInboxes() => Answer(Inboxes);
        public List<SmsMessage> GetSmsMessages(string inboxId, string? before = null, int limit = 100) =>
            Answer(Messages.Where(m => m.InboxId == inboxId).Take(limit).ToList());
        public SmsInbox SaveSmsInbox(SmsInbox inbox) => throw new NotSupportedException();
        public void DeleteSmsInbox(string id) => throw new NotSupportedException();
        public SmsWebhookInfo RegenerateSmsWebhook(string id) => throw new NotSupportedException();
        public SmsInbox TestSmsInbox(string id) => throw new NotSupportedException();
        public List<SmsModemInfo> GetSmsModems(string gatewayId) => throw new NotSupportedException();
        public List<AppUser> GetUsers() => throw new NotSupportedException();
        public List<AccessGroup> GetGroups() => throw new NotSupportedException();
        public List<GatewayStatus> GetGateways() => throw new NotSupportedException();
    }

    [Fact]
    public async Task RefreshSortsInboxesAndOpensTheRequestedOne()
    {
        var api = new Api
        {
            Inboxes = [new() { Id = "b", Name = "Bank" }, new() { Id = "a", Name = "Alerts" }],
            Messages = [new() { Id = "m1", InboxId = "b", From = "+48", Text = "Kod 1234", Code = "1234", ReceivedAt = "2026-12-13T10:00:00Z" }],
        };
        var vm = new SmsViewModel(api, _ => true, selectInboxId: "b");
        await vm.RefreshAsync();
        Assert.Equal(["Alerts", "Bank"], vm.Inboxes.Select(i => i.Name));
        Assert.Equal("b", vm.SelectedInbox?.Id);
        Assert.True(SpinWait.SpinUntil(() => vm.Messages.Count == 1, 2000));
        Assert.True(vm.Messages[0].HasCode);
        Assert.False(vm.HasMore);
    }

    [Fact]
    public async Task UnknownMethodMeansUnsupportedAndOtherFailuresShowAnError()
    {
        var api = new Api { Failure = new InvalidOperationException(ApiErrors.LegacyUnknownMethodText + ": GetSmsInboxes") };
        var vm = new SmsViewModel(api, _ => true);
        await vm.RefreshAsync();
        Assert.True(vm.IsUnsupported);
        Assert.False(vm.RefreshCommand.CanExecute(null));

        var down = new SmsViewModel(new Api { Failure = new IOException("down") }, _ => true);
        await down.RefreshAsync();
        Assert.False(down.IsUnsupported);
        Assert.True(down.Info.IsOpen);
        Assert.Equal("down", down.Info.Message);
    }

    [Fact]
    public void ServerTimesParseAsUtcAndUnreadableOnesShowAsTheyCame()
    {
        Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), SmsText.ParseUtc("2026-12-13T11:00:00+01:00"));
        Assert.Equal(DateTimeKind.Utc, SmsText.ParseUtc("2026-12-13T10:00:00")!.Value.Kind);
        Assert.Null(SmsText.ParseUtc("yesterday"));
        Assert.Equal("yesterday", SmsText.LocalTime("yesterday"));
        Assert.True(SmsText.IsExpected(new TaskCanceledException()));
        Assert.False(SmsText.IsExpected(new NullReferenceException()));
    }
}
