using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Tests.Admin;

/// <summary>The SIEM settings page: form validation, the unsaved-changes rule and the audit integrity display.</summary>
public class SiemSettingsTests
{
    /// <summary>
    /// An in-memory audit API. Saves counts the save calls, to show that validation runs before the
    /// server is reached.
    /// </summary>
    private sealed class FakeAudit : IAuditApi
    {
        /// <summary>
        /// Stored with colons and upper case so the fingerprint comparison can be tested against
        /// "abcdef".
        /// </summary>
        public SiemSettings Stored = new() { Enabled = true, Host = "siem.local", PinnedFingerprint = "AB:CD:EF" };
        public AuditIntegrityResult Integrity = new();
        public int Saves;
        public SiemConfig GetSiemSettings() => new() { Settings = Stored };
        public SiemConfig SaveSiemSettings(SiemSettings settings) { Saves++; Stored = settings; return GetSiemSettings(); }
        public SiemTestResult TestSiem(SiemSettings settings) => new() { Ok = true };
        public List<SiemApiKey> GetSiemApiKeys() => [];
        public SiemApiKeyCreated CreateSiemApiKey(string name) => new();
        public void RevokeSiemApiKey(string id) { }
        public AuditIntegrityResult VerifyAuditIntegrity() => Integrity;
        public RecordingIntegrityResult VerifyRecording(string sessionId) => new();
    }

    /// <summary>
    /// Loads first, so IsDirty compares against the stored settings.
    /// </summary>
    private static async Task<(SiemSettingsViewModel, FakeAudit)> Loaded()
    {
        var api = new FakeAudit();
        var vm = new SiemSettingsViewModel(api, _ => true, _ => true);
        await vm.LoadAsync();
        return (vm, api);
    }

    [Fact]
    public async Task ANonNumericPortIsRefusedBeforeTheServerIsAsked()
    {
        var (vm, api) = await Loaded();
        vm.Port = "syslog";

        Assert.False(await vm.SaveAsync());
        // The refused port never reaches the server.
        Assert.Equal(0, api.Saves);
        Assert.Equal(L.F("audit62.ui.badNumber", ("field", L.T("audit62.ui.port"))), vm.Error);

        vm.Port = "6514";
        Assert.True(await vm.SaveAsync());
        // Once it is numeric, the text is saved as the integer port.
        Assert.Equal(6514, api.Stored.Port);
    }

    [Fact]
    public async Task TheFingerprintIsComparedWithoutColonsOrCase()
    {
        var (vm, _) = await Loaded();
        Assert.False(vm.IsDirty);

        // After colons are dropped and case is ignored this equals "AB:CD:EF", so the form stays
        // clean.
        vm.PinnedFingerprint = "abcdef";
        Assert.False(vm.IsDirty);

        vm.Host = "other.local";
        Assert.True(vm.IsDirty);
    }

    [Fact]
    public async Task TheIntegrityCheckTellsAnIntactChainABreakAndAnUncheckedLog()
    {
        var (vm, api) = await Loaded();
        // The cast gives access to ExecuteAsync, so each check can be awaited before its result is
        // read.
        var verify = (AsyncRelayCommand)vm.VerifyCommand;

        api.Integrity = new AuditIntegrityResult { Ok = true, Checked = 120 };
        await verify.ExecuteAsync();
        Assert.True(vm.IntegrityOk);
        Assert.Equal(L.F("audit62.ui.integrityOk", ("lines", 120L)), vm.Integrity);

        // A break names the first bad entry and the count, even when the server adds a message.
        api.Integrity = new AuditIntegrityResult { Checked = 120, BrokenAtId = 57, Breaks = 2, Message = "chain broken" };
        await verify.ExecuteAsync();
        Assert.False(vm.IntegrityOk);
        // The failure text uses BrokenAtId and Breaks, and the server's message doesn't replace
        // it.
        Assert.Equal(L.F("audit62.ui.integrityFail", ("seq", (long?)57), ("invalid", 2)), vm.Integrity);

        // With nothing checked and only a message, the result is reported as an error carrying
        // that message.
        api.Integrity = new AuditIntegrityResult { Message = "audit table missing" };
        await verify.ExecuteAsync();
        Assert.Equal(L.F("audit62.ui.integrityError", ("error", "audit table missing")), vm.Integrity);
    }
}
