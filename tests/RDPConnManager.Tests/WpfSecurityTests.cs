using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.Services.Rotation;
using RDPConnManager.Wpf.ViewModels.Credentials;
using RDPConnManager.Wpf.ViewModels.Registers;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Tests;

public class WpfSecurityTests
{
    /// <summary>
    /// Protobuf-style field: the tag is the field number shifted left by three with wire type 2,
    /// then a one-byte length, so payloads must stay under 128 bytes and field numbers under 16.
    /// </summary>
    private static byte[] Field(int number, byte[] payload) => [(byte)(number << 3 | 2), (byte)payload.Length, .. payload];
    /// <summary>
    /// A varint field with wire type 0, where the value fits one byte only below 128.
    /// </summary>
    private static byte[] Number(int number, int value) => [(byte)(number << 3), (byte)value];
    private static byte[] Text(int number, string value) => Field(number, System.Text.Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Each entry is wrapped as field 1 of the batch, then Base64-encoded and URL-escaped, since
    /// Base64 uses +, / and =.
    /// </summary>
    private static string Migration(params byte[][] entries) =>
        "otpauth-migration://offline?data=" + Uri.EscapeDataString(Convert.ToBase64String(entries.SelectMany(e => Field(1, e)).ToArray()));

    [Fact]
    public void QrPayloadGivesTotpAccountsFromSingleUrisAndMigrationBatches()
    {
        // Surrounding spaces are trimmed, and the escaped colon in the label is decoded.
        var single = QrSecretReader.Accounts(" otpauth://totp/Acme%3Ajan?secret=JBFHX9CSUMMI2IFV&issuer=Acme ");
        Assert.Equal("Acme:jan", Assert.Single(single).Label);

        // A time-based entry with issuer, SHA256 and 8 digits; a counter-based one is skipped.
        var totp = Field(1, "Hello"u8.ToArray()).Concat(Text(2, "bob")).Concat(Text(3, "Corp"))
            .Concat(Number(4, 2)).Concat(Number(5, 2)).Concat(Number(6, 2)).ToArray();
        var hotp = Field(1, "x"u8.ToArray()).Concat(Text(2, "old")).Concat(Number(6, 1)).ToArray();
        // The entry with field 6 set to 1 is counter-based and dropped, leaving one account.
        var account = Assert.Single(QrSecretReader.Accounts(Migration(totp, hotp)));
        Assert.Equal("Corp:bob", account.Label);
        // Field 1's raw bytes appear in the URI as the Base32 secret, and the label is
        // issuer:name.
        Assert.Equal("otpauth://totp/Corp%3Abob?secret=JBSWY3DP&digits=8&algorithm=SHA256&period=30", account.Uri);
    }

    [Fact]
    public void QrPayloadRefusesCounterCodesForeignTextAndBrokenBatches()
    {
        // Counter-based URIs, other schemes and a batch without data are refused.
        Assert.Throws<InvalidOperationException>(() => QrSecretReader.Accounts("otpauth://hotp/a?secret=JBSWY3DP&counter=1"));
        Assert.Throws<InvalidOperationException>(() => QrSecretReader.Accounts("https://example.invalid/"));
        Assert.Throws<InvalidOperationException>(() => QrSecretReader.Accounts("otpauth-migration://offline?x=1"));
        // Only a counter-based entry: nothing usable.
        Assert.Throws<InvalidOperationException>(() => QrSecretReader.Accounts(Migration(Field(1, [1]).Concat(Number(6, 1)).ToArray())));
        // A declared length past the end of the data.
        Assert.Throws<InvalidOperationException>(() => QrSecretReader.Accounts(
            "otpauth-migration://offline?data=" + Convert.ToBase64String([0x0A, 0x09, 0x01])));
    }

    [Fact]
    public void SameLoginConnectionsAreOfferedAndAttachedToTheSharedCredential()
    {
        var tree = new NodeTree();
        // Every node carries a stored password, so the test can check that Attach clears it.
        ConnectionNode Conn(string id, string? user, string? domain = null, bool locked = false) =>
            new() { Id = id, Name = id, Kind = NodeKind.Connection, Username = user, Domain = domain, Locked = locked, PasswordEnc = "v1:p" };
        var linked = Conn("linked", "jan");
        linked.Settings.CredentialId = "other";
        // Only "a" qualifies, matching after trimming and ignoring case with no domain. "b" is
        // excluded by id, "c" has another domain, "d" is locked, "e" is another user, and "linked"
        // already points at another credential.
        tree.Load([Conn("a", " JAN "), Conn("b", "jan", "CORP"), Conn("c", "jan", "ELSE"), Conn("d", "jan", locked: true), Conn("e", "ewa"), linked]);
        var credential = new SharedCredential { Id = "cred", Username = "jan", Domain = "corp" };

        var candidates = CredentialLinking.SameLoginCandidates(tree, credential, _ => true, excludeId: "b");
        Assert.Equal(["a"], candidates.Select(n => n.Id));
        // A blank credential user name offers nothing.
        Assert.Empty(CredentialLinking.SameLoginCandidates(tree, new SharedCredential { Username = " " }, _ => true));

        var node = candidates[0];
        // Attach returns false here, yet it still links the node and clears the node's own user
        // name and stored password.
        Assert.False(CredentialLinking.Attach(node, credential, _ => false));
        Assert.Equal("cred", node.Settings.CredentialId);
        Assert.Null(node.Username);
        Assert.Null(node.PasswordEnc);
    }

    [Fact]
    public void RotationPolicyValuesAreCheckedAndPortsFollowTheSystem()
    {
        // Validate returns null for valid values, or an error key naming the bad value.
        Assert.Null(RotationRules.Validate(new RotationPolicy { IntervalDays = 30, TargetPort = 22 }));
        Assert.Equal("rotation.errors.badMaxAge", RotationRules.Validate(new RotationPolicy { MaxAgeDays = 0 }));
        Assert.Equal("rotation.errors.badInterval", RotationRules.Validate(new RotationPolicy { IntervalDays = -1 }));
        Assert.Equal("rotation.errors.badLength", RotationRules.Validate(new RotationPolicy { Length = 0 }));
        Assert.Equal("rotation.errors.badPort", RotationRules.Validate(new RotationPolicy { TargetPort = 70000 }));
        // 636 and 5985 are the standard LDAPS and WinRM-over-HTTP ports; with no system the
        // default is 0.
        Assert.Equal(636, RotationRules.DefaultPort(RotationSystem.ActiveDirectory, true));
        Assert.Equal(5985, RotationRules.DefaultPort(RotationSystem.WindowsLocal, false));
        Assert.Equal(0, RotationRules.DefaultPort(RotationSystem.None, false));
        // Server times without a zone are UTC; text that is no date gives nothing.
        Assert.Equal(DateTimeKind.Utc, RotationText.ParseUtc("2026-12-13 10:00")!.Value.Kind);
        Assert.Null(RotationText.ParseUtc("soon"));
    }

    [Fact]
    public void CertificateFiltersFollowExpiryStates()
    {
        CertificateEntry Entry(CertificateStatus status, params string[] violations) => new() { Status = status, Violations = [.. violations] };
        // "attention" holds renewal-due entries and active ones with violations, but not
        // superseded ones. "current" includes expired but not revoked entries, and revoked ones
        // are archived.
        Assert.True(CertificatesViewModel.Matches(Entry(CertificateStatus.RenewalDue), "attention"));
        Assert.True(CertificatesViewModel.Matches(Entry(CertificateStatus.Expired), "current"));
        Assert.False(CertificatesViewModel.Matches(Entry(CertificateStatus.Active), "attention"));
        Assert.True(CertificatesViewModel.Matches(Entry(CertificateStatus.Active, "weak key"), "attention"));
        Assert.False(CertificatesViewModel.Matches(Entry(CertificateStatus.Superseded, "weak key"), "attention"));
        Assert.True(CertificatesViewModel.Matches(Entry(CertificateStatus.Revoked), "archived"));
        Assert.False(CertificatesViewModel.Matches(Entry(CertificateStatus.Revoked), "current"));
    }

    /// <summary>One open review held in memory; the export answers with a CSV file.</summary>
    private sealed class Registry : IRegistryApi
    {
        public readonly AccessReview Review = new() { Id = "r1", ClientName = "Acme", State = AccessReviewState.Open };
        public Exception? ExportFailure;
        public List<AccessReview> GetAccessReviews(string? clientId = null, bool mine = false) => [Review];
        public AccessReview? GetAccessReview(string id) => id == Review.Id ? Review : null;
        /// <summary>
        /// The export answers "a;b" as Base64, or throws the failure that was set.
        /// </summary>
        public ReportFile ExportAccessReview(string id) => ExportFailure is null
            ? new ReportFile("review.csv", "text/csv", Convert.ToBase64String("a;b"u8.ToArray())) : throw ExportFailure;
        public List<AppUser> GetUsers() => [];
        /// <summary>
        /// Only the review calls work; everything else throws, so an unexpected call fails the
        /// test.
        /// </summary>
        public List<CertificateEntry> GetCertificates(string? nodeId = null) => throw new NotSupportedException();
        public CertificateEntry? GetCertificate(string id) => throw new NotSupportedException();
        public CertificateEntry ImportCertificate(CertificateImportRequest request) => throw new NotSupportedException();
        public CertificateEntry SaveCertificate(CertificateEntry entry) => throw new NotSupportedException();
        public void DeleteCertificate(string id) => throw new NotSupportedException();
        public CertificateEntry RevokeCertificate(string id, CertificateRevocationReason reason, string? note) => throw new NotSupportedException();
        public CertificateEntry RestoreCertificate(string id) => throw new NotSupportedException();
        public CertificateEntry CreateCertificateRequest(CertificateSigningRequest request) => throw new NotSupportedException();
        public CertificateEntry CompleteCertificateRequest(string id, string fileName, string data) => throw new NotSupportedException();
        public CertificateFile ExportCertificateKey(string id, string format, string? password = null) => throw new NotSupportedException();
        public CertificateFetchResult FetchHostCertificate(string? nodeId, string host, int? port, bool direct = false) => throw new NotSupportedException();
        public CertificatePolicy GetCertificatePolicy() => throw new NotSupportedException();
        public CertificatePolicy SaveCertificatePolicy(CertificatePolicy policy) => throw new NotSupportedException();
        public OwnerRegisterRow? GetClientOwners(string clientId) => throw new NotSupportedException();
        public OwnerRegisterRow SaveClientOwners(string clientId, ClientOwners owners) => throw new NotSupportedException();
        public List<OwnerRegisterRow> GetOwnerRegister() => throw new NotSupportedException();
        public ReportFile ExportOwnerRegister() => throw new NotSupportedException();
        public AccessReview StartAccessReview(string clientId, string? reviewerUserId = null, int dueDays = 14) => throw new NotSupportedException();
        public AccessReview DecideAccessReviewItem(string reviewId, string itemId, AccessReviewDecision decision, string? justification) => throw new NotSupportedException();
        public AccessReview CompleteAccessReview(string id, string? note = null) => throw new NotSupportedException();
        public AccessReview CancelAccessReview(string id, string? note = null) => throw new NotSupportedException();
    }

    /// <summary>Files kept in memory; the save picker answers with a set path or null.</summary>
    private sealed class Files : IRegistryFiles
    {
        /// <summary>
        /// A null path acts as a cancelled save dialog.
        /// </summary>
        public string? SavePath = "/out/review.csv";
        public readonly Dictionary<string, byte[]> Written = [];
        public string? Open(string filter) => null;
        public string? Save(string fileName, string filter) => SavePath;
        public byte[] Read(string path) => Written[path];
        public void Write(string path, byte[] data) => Written[path] = data;
    }

    [Fact]
    public async Task AccessReviewExportWritesTheServerFileAndReportsRefusals()
    {
        var api = new Registry();
        var files = new Files();
        var vm = new AccessReviewsViewModel(api, files, [], isAdmin: true, reviewId: "r1");
        await vm.LoadAsync("r1");
        // Waits up to ten seconds for the loaded review to enable export.
        Assert.True(SpinWait.SpinUntil(() => vm.ExportCommand.CanExecute(null), 10000));

        vm.ExportCommand.Execute(null);
        // The written file holds the decoded server bytes.
        Assert.Equal("a;b", System.Text.Encoding.UTF8.GetString(files.Written["/out/review.csv"]));

        files.Written.Clear();
        files.SavePath = null;
        // A cancelled picker writes nothing.
        vm.ExportCommand.Execute(null);
        Assert.Empty(files.Written);

        api.ExportFailure = new InvalidOperationException("refused");
        files.SavePath = "/out/again.csv";
        // A server failure writes nothing and shows its message in Info.
        vm.ExportCommand.Execute(null);
        Assert.Empty(files.Written);
        Assert.Equal("refused", vm.Info.Message);
    }
}
