using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.ViewModels.Common;

namespace RDPConnManager.Tests;

public class ClientItemTests
{
    /// <summary>
    /// One shared instance, because secrets written by a dialog are decrypted here with the same
    /// key.
    /// </summary>
    private static readonly CryptoService Crypto = CryptoService.CreateNew("client item passphrase", out _);

    private static (ClientItemViewModel Vm, List<bool?> Closed) Open(ClientItem item, bool readOnly = false, bool hideSecret = false)
    {
        var vm = new ClientItemViewModel(item, Crypto, readOnly, hideSecret);
        var closed = new List<bool?>();
        // CloseRequested carries the dialog result: true after a save, false when a read-only
        // dialog closes.
        vm.CloseRequested += closed.Add;
        return (vm, closed);
    }

    [Fact]
    public void OkWritesTheTypedFieldsIntoTheItemAndClosesTheDialog()
    {
        var item = new ClientItem { ClientId = "c1", Category = ClientItemCategory.Contact };
        var (vm, closed) = Open(item);
        vm.SelectedCategory = vm.Categories.Single(c => c.Category == ClientItemCategory.Credential);
        vm.ItemTitle = "  Router  ";
        vm.Login = "admin";
        vm.ShowSecret = true;
        vm.Secret = "s3cret";
        vm.Phone = "   ";
        vm.HasValidUntil = true;
        vm.ValidUntil = new DateTime(2030, 5, 1);
        vm.Description = "line one\r\nline two";

        vm.OkCommand.Execute(null);

        // The title is trimmed, a blank phone is stored as null, the date keeps only the day and
        // CRLF becomes LF.
        Assert.Equal(new bool?[] { true }, closed);
        Assert.Equal(ClientItemCategory.Credential, item.Category);
        Assert.Equal("Router", item.Title);
        Assert.Equal("admin", item.Login);
        Assert.Equal("s3cret", Crypto.DecryptOrNull(item.SecretEnc!));
        Assert.Null(item.Phone);
        Assert.Equal("2030-05-01", item.ValidUntil);
        Assert.Equal("line one\nline two", item.Description);
    }

    [Fact]
    public void OkKeepsTheDialogOpenWithoutATitleAndLeavesReadOnlyOrHiddenSecretsAlone()
    {
        var stored = Crypto.EncryptOrNull("old");
        var blank = new ClientItem { Title = "", SecretEnc = stored };
        var (vm, closed) = Open(blank);
        vm.ItemTitle = "   ";
        vm.OkCommand.Execute(null);
        // With a blank title the dialog stays open, shows an error and moves focus to the title.
        Assert.Empty(closed);
        Assert.NotEqual("", vm.ErrorText);
        Assert.True(vm.FocusTitle);

        // Read-only: OK only closes, with no change.
        var shown = new ClientItem { Title = "VPN", Login = "jan", Version = 3 };
        var (readOnly, readOnlyClosed) = Open(shown, readOnly: true);
        readOnly.Login = "ewa";
        readOnly.OkCommand.Execute(null);
        // Read-only OK closes with false and writes nothing back; Generate is disabled.
        Assert.Equal(new bool?[] { false }, readOnlyClosed);
        Assert.Equal("jan", shown.Login);
        Assert.False(readOnly.GenerateCommand.CanExecute(null));

        // Hidden secret: the field starts empty and an untouched field keeps the stored value;
        // a generated one replaces it without being revealed.
        var hidden = new ClientItem { Title = "NAS", SecretEnc = stored, Version = 1 };
        var (secretVm, _) = Open(hidden, hideSecret: true);
        Assert.Equal("", secretVm.Secret);
        secretVm.OkCommand.Execute(null);
        // An untouched hidden field keeps the stored ciphertext instead of encrypting an empty
        // secret over it.
        Assert.Equal(stored, hidden.SecretEnc);
        secretVm.GenerateCommand.Execute(null);
        // A generated secret stays hidden when the dialog opened with the secret hidden.
        Assert.False(secretVm.ShowSecret);
        secretVm.OkCommand.Execute(null);
        Assert.Equal(secretVm.Secret, Crypto.DecryptOrNull(hidden.SecretEnc!));
    }

    [Fact]
    public void RevealingTheStoredSecretIsReportedOnceAndNotForAGeneratedOne()
    {
        var item = new ClientItem { Title = "DB", SecretEnc = Crypto.EncryptOrNull("pw"), Version = 1 };
        var (vm, _) = Open(item);
        var reveals = 0;
        vm.SecretRevealed += (_, _) => reveals++;
        // The stored secret is decrypted into the field on open, yet only showing it counts as a
        // reveal, once per dialog however often it is toggled.
        Assert.Equal("pw", vm.Secret);
        vm.ShowSecret = true;
        vm.ShowSecret = false;
        vm.ShowSecret = true;
        Assert.Equal(1, reveals);

        var (generated, _) = Open(new ClientItem { Title = "DB", SecretEnc = item.SecretEnc, Version = 1 });
        generated.SecretRevealed += (_, _) => reveals++;
        generated.GenerateCommand.Execute(null);
        // Generate shows the new value but reports no reveal, since the stored secret never
        // appears.
        Assert.True(generated.ShowSecret);
        Assert.NotEqual("pw", generated.Secret);
        Assert.Equal(1, reveals);
    }
}
