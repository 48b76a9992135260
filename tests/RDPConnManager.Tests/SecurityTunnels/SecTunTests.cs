using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RDPConnManager.Data.Api;
using RDPConnManager.Link;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Rotation;
using RDPConnManager.Wpf.ViewModels.Rotation;
using RDPConnManager.Wpf.ViewModels.SecurityUi;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Tests.SecurityTunnels;

public class SecTunTests
{
    [Fact]
    public void AuthenticatorRowShowsGroupedCodeUntilItExpires()
    {
        var entry = new AuthenticatorEntry { Name = "VPN", Issuer = "Acme", Account = "jan", NodeId = "n1", NodeName = "Client A", CanGenerate = true };
        // Detail joins issuer and account with ' · '. With showClient the node name shows as the
        // client.
        var row = new AuthenticatorEntryItem(null!, entry, showClient: true);
        Assert.Equal("Acme · jan", row.Detail);
        Assert.Equal("Client A", row.ClientText);

        // A flash time still ahead marks the code as just copied.
        row.Flash = DateTime.UtcNow.AddSeconds(5);
        // An eight-digit code is shown split 4 + 4.
        row.Update(new AuthenticatorCode("e", "12345678", 20, 60, 8), DateTime.UtcNow.AddSeconds(20));
        Assert.True(row.Showing);
        Assert.True(row.Copied);
        Assert.Equal("1234 5678", row.CodeText);
        Assert.Equal(60, row.Period);
        // Seconds left count down to the given expiry. The range allows for the time the test
        // itself takes.
        Assert.InRange(row.SecondsLeft, 18, 20);

        // A code past its expiry, or none, closes the row's code.
        row.Update(new AuthenticatorCode("e", "123456", 0, 30, 6), DateTime.UtcNow.AddSeconds(-1));
        Assert.False(row.Showing);
        Assert.Equal("", row.CodeText);
        row.Update(null, default);
        Assert.False(row.Showing || row.Copied);
        // A personal entry names no client, even on a scoped list.
        Assert.Null(new AuthenticatorEntryItem(null!, new AuthenticatorEntry(), showClient: true).ClientText);
    }

    [Fact]
    public async Task RotationOverviewTonesFollowTheRunResults()
    {
        var api = new FakeRotation
        {
            Policies =
            [
                new RotationPolicy { Id = "p1", EntityId = "a", LastResult = RotationResult.Ok },
                new RotationPolicy { Id = "p2", EntityId = "b", LastResult = RotationResult.RestoreFailed },
                new RotationPolicy { Id = "p3", EntityId = "c", LastResult = RotationResult.Restored },
            ],
            Runs =
            [
                new RotationRun { PolicyId = "p1", Result = RotationResult.Ok },
                new RotationRun { PolicyId = "p2", Result = RotationResult.Failed },
                new RotationRun { PolicyId = "p3", Result = RotationResult.Skipped },
            ],
        };
        // Policies take their tone from LastResult and runs from Result. Ok is success, Failed and
        // RestoreFailed are errors, and Restored and Skipped are warnings.
        var model = new RotationOverviewViewModel(api, _ => null, _ => { });
        await model.LoadAsync();
        Assert.Equal([Tone.Success, Tone.Error, Tone.Warning], model.Policies.Select(p => p.Tone));
        Assert.Equal([Tone.Success, Tone.Error, Tone.Warning], model.Runs.Select(r => r.Tone));
        // A run is shown with its policy's EntityId.
        Assert.Equal("a", model.Runs[0].Element);
    }

    [Fact]
    public void ServerTrustDescribesPemChainsAndRefusesOtherData()
    {
        // A fixed expiry lets the shown date be checked.
        static X509Certificate2 Ca(string name)
        {
            using var key = ECDsa.Create();
            return new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow, new DateTimeOffset(2031, 5, 6, 12, 0, 0, TimeSpan.Zero));
        }
        using var root = Ca("Acme Root");
        using var second = Ca("Acme Sub");
        // The first certificate of the PEM chain is described, and the rest are counted as '(+1)'.
        var info = ServerTrust.Info(root.ExportCertificatePem() + "\n" + second.ExportCertificatePem());
        Assert.Contains("Acme Root", info);
        Assert.Contains("2031-05-06", info);
        Assert.EndsWith("(+1)", info);
        // A bare base64 certificate is a single one, so no count is added.
        Assert.DoesNotContain("(+", ServerTrust.Info(Convert.ToBase64String(root.RawData)));

        // Bytes that aren't a certificate throw instead of giving an empty description.
        Assert.ThrowsAny<CryptographicException>(() => ServerTrust.Info(Convert.ToBase64String([1, 2, 3])));
    }

    [Fact]
    public void TotpWindowOffersTheNextStepAndARetryWhenTheStatusCannotBeRead()
    {
        var (api, server) = ChannelTests.SignedIn();
        // An enabled status means the action offered is to disable.
        server.Methods["TotpStatus"] = _ => FakeApiServer.Ok(true);
        var on = new TotpViewModel(api, "jan");
        on.OnLoaded();
        Assert.True(SpinWait.SpinUntil(() => on.ActionVisible, 10000));
        Assert.Equal(L.T("security.totp.action.disable"), on.ActionText);
        Assert.Equal(L.T("security.totp.status.enabled"), on.StatusTitle);

        // Without the method the status read fails. The window then hides the action and offers a
        // retry.
        server.Methods.Remove("TotpStatus");
        var failed = new TotpViewModel(api, "jan");
        failed.OnLoaded();
        Assert.True(SpinWait.SpinUntil(() => failed.Info.IsOpen, 10000));
        Assert.False(failed.ActionVisible);
        Assert.Equal(L.T("security.totp.retry"), failed.Info.ActionText);
    }

    [Fact]
    public void SecurityKeysWindowListsTheKeysAndNamesAServerWithoutThem()
    {
        var (api, server) = ChannelTests.SignedIn();
        // k1 has never been used, and k2 has.
        server.Methods["GetMySecurityKeys"] = _ => FakeApiServer.Ok(new SecurityKeyOverview(
            [new("k1", "YubiKey", "2026-01-02T10:00:00Z", null, null), new("k2", "Titan", "?", "2026-03-04T10:00:00Z", null)],
            true, true, "rcm", true));
        var vm = new SecurityKeysViewModel(api, "jan");
        vm.OnLoaded();
        Assert.True(SpinWait.SpinUntil(() => vm.StatusText.Length > 0, 10000));
        Assert.Equal(["YubiKey", "Titan"], vm.Keys.Select(k => k.Name));
        Assert.True(vm.IsRequired);
        Assert.Equal(L.N("security.keys.count", 2), vm.StatusText);
        Assert.EndsWith(L.T("security.keys.neverUsed"), vm.Keys[0].Detail);

        // A server without GetMySecurityKeys is reported as too old rather than as a failure.
        server.Methods.Remove("GetMySecurityKeys");
        var old = new SecurityKeysViewModel(api, "jan");
        old.OnLoaded();
        Assert.True(SpinWait.SpinUntil(() => old.StatusText.Length > 0, 10000));
        Assert.Equal(L.T("security.keys.serverTooOld"), old.StatusText);
    }

    /// <summary>
    /// Runs come back as the same list whatever the policy id or limit.
    /// </summary>
    private sealed class FakeRotation : IRotationApi
    {
        public List<RotationPolicy> Policies { get; init; } = [];
        public List<RotationRun> Runs { get; init; } = [];
        public RotationStatus GetRotationStatus() => new() { DataKeyAvailable = true };
        public RotationPolicy? GetRotationPolicy(string entityType, string entityId) => null;
        public List<RotationPolicy> GetRotationPolicies() => Policies;
        public RotationPolicy SaveRotationPolicy(RotationPolicy policy) => policy;
        public void DeleteRotationPolicy(string id) { }
        public RotationPolicy RotateNow(string id) => Policies[0];
        public List<RotationRun> GetRotationRuns(string policyId, int limit) => Runs;
        public List<PasswordAge> GetPasswordsDue(bool onlyDue) => [];
        public string ExportPasswordsDueCsv(bool onlyDue) => "";
        public void SaveRotationPending(string id) { }
    }
}
