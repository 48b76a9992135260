using System.Security.Cryptography;
using System.Text;
using RDPConnManager.Localization;
using RDPConnManager.Security;

// L.MissingKey is one process-wide event that LocalizationTests observes; the store, crypto and
// protocol tests raise it for their own keys, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RDPConnManager.Tests;

public class CryptoTests
{
    [Fact]
    public void PasswordChangeRewrapsTheSameDataKey()
    {
        var crypto = CryptoService.CreateNew("correct horse battery", out _);
        var secret = crypto.Encrypt("Pa55word!");

        // Old values still open under the new envelope; the old password no longer unlocks it.
        var rewrapped = crypto.Wrap("new passphrase here");
        Assert.Null(CryptoService.TryUnlock("correct horse battery", rewrapped));
        Assert.Equal("Pa55word!", CryptoService.TryUnlock("new passphrase here", rewrapped)!.Decrypt(secret));
        // VerifyKek agrees with TryUnlock: only the key derived from the new passphrase matches
        // the rewrapped envelope.
        Assert.True(CryptoService.VerifyKek(CryptoService.DeriveKek("new passphrase here", rewrapped), rewrapped));
        Assert.False(CryptoService.VerifyKek(CryptoService.DeriveKek("correct horse battery", rewrapped), rewrapped));
    }

    [Fact]
    public void DecryptRejectsTamperedAndForeignValues()
    {
        var crypto = CryptoService.CreateNew("correct horse battery", out _);
        // Values are "v1:" followed by base64; [3..] strips the prefix. Flipping a bit in the last
        // byte must make decryption fail.
        var blob = Convert.FromBase64String(crypto.Encrypt("secret")[3..]);
        blob[^1] ^= 1;

        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt("v1:" + Convert.ToBase64String(blob)));
        // An unknown version prefix fails, and so does a v1 payload too short to hold a sealed
        // value.
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt("v2:AAAA"));
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt("v1:AAAA"));
        // A value sealed under another instance's key must not open here.
        Assert.ThrowsAny<CryptographicException>(() => CryptoService.CreateNew("other", out _).Decrypt(crypto.Encrypt("x")));
        // An empty string encrypts to null rather than to a sealed value.
        Assert.Null(crypto.EncryptOrNull(""));
    }

    [Fact]
    public void UpdateSignatureCoversFileVersionAndHash()
    {
        using var publisher = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var key = Convert.ToBase64String(publisher.ExportSubjectPublicKeyInfo());
        var hash = Convert.ToHexString(SHA256.HashData("installer"u8));
        var signature = UpdateSignature.Sign(publisher, "RDPConnManager.exe", "6.4.0", hash);

        // The hash is compared without regard to case. The signature covers file name, version and
        // hash, so changing any one of them fails.
        Assert.True(UpdateSignature.Verify("RDPConnManager.exe", "6.4.0", hash.ToLowerInvariant(), signature, key));
        Assert.False(UpdateSignature.Verify("RDPConnManager.exe", "6.4.1", hash, signature, key));
        Assert.False(UpdateSignature.Verify("Agent.exe", "6.4.0", hash, signature, key));
        // Only the embedded publisher key is trusted by default.
        Assert.False(UpdateSignature.Verify("RDPConnManager.exe", "6.4.0", hash, signature));
        Assert.False(UpdateSignature.Verify("RDPConnManager.exe", "6.4.0", hash, "not base64", key));
        // An agent signature is "keyId|signature" with surrounding whitespace trimmed.
        Assert.Equal(("k1", "c2ln"), UpdateSignature.ParseAgentSignature("k1| c2ln "));
    }

    // RFC 6238 appendix B: the SHA-1 key is "12345678901234567890".
    private static readonly string Rfc6238Secret = Totp.ToBase32(Encoding.ASCII.GetBytes("12345678901234567890"));

    [Fact]
    public void TotpVerifyAllowsOneStepOfDriftAndNoReplay()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1111111109);
        var step = Totp.CurrentStep(now);

        // At this time the six-digit code is 081804; the space in the input is ignored.
        Assert.Equal(step, Totp.Verify(Rfc6238Secret, "081 804", now: now));
        Assert.Equal(step - 1, Totp.Verify(Rfc6238Secret, Totp.Code(Rfc6238Secret, step - 1), now: now));
        // Two steps back is outside the allowed drift.
        Assert.Null(Totp.Verify(Rfc6238Secret, Totp.Code(Rfc6238Secret, step - 2), now: now));
        // A code whose step is not after lastUsedStep is refused as a replay.
        Assert.Null(Totp.Verify(Rfc6238Secret, "081804", lastUsedStep: step, now: now));
        Assert.Null(Totp.Verify(Rfc6238Secret, "08180", now: now));
        // '1' is not in the base32 alphabet.
        Assert.Throws<FormatException>(() => Totp.FromBase32("GEZ1"));
    }

    [Fact]
    public void VpnOtpReadsOtpauthUrisWithOtherAlgorithms()
    {
        // RFC 6238 SHA-256 vector: 32-byte key, 8 digits, T = 59 s.
        var key = Totp.ToBase32(Encoding.ASCII.GetBytes("12345678901234567890123456789012"));
        var parameters = VpnOtp.Parse($"otpauth://totp/Acme:jan%40acme.example?secret={key}&algorithm=SHA256&digits=8&issuer=Acme+VPN");

        // With a 30-second period, T = 59 is 29 s into its window, which leaves 1 second.
        Assert.Equal("46119246", VpnOtp.Code(parameters, DateTimeOffset.FromUnixTimeSeconds(59)));
        Assert.Equal(1, VpnOtp.SecondsLeft(parameters, DateTimeOffset.FromUnixTimeSeconds(59)));
        var account = VpnOtp.Describe($"otpauth://totp/Acme:jan%40acme.example?secret={key}&issuer=Acme+VPN");
        // Without an algorithm parameter the account reads as SHA1. The label's %40 decodes to '@'
        // and the issuer's '+' to a space.
        Assert.Equal(("Acme VPN", "jan@acme.example", "SHA1"), (account.Issuer, account.Name, account.Algorithm));

        // HOTP URIs, bare secrets, 9 digits and MD5 are all refused.
        Assert.Throws<InvalidOperationException>(() => VpnOtp.Parse("otpauth://hotp/x?secret=" + key));
        Assert.Throws<InvalidOperationException>(() => VpnOtp.Parse("GEZDGNBV"));
        Assert.Throws<InvalidOperationException>(() => VpnOtp.FromBase32(key, 9, 30, "SHA1"));
        Assert.Throws<InvalidOperationException>(() => VpnOtp.FromBase32(key, 6, 30, "MD5"));
    }

    [Theory]
    [InlineData("Kx9#mQ2$vL7p", null, null)]
    [InlineData("purple elephants dance slowly", null, null)]
    [InlineData("Kx9#mQ2$vL7", null, "core.password.tooShort")]
    [InlineData("aaaabbbbcccc", null, "core.password.repeated")]
    [InlineData("kx9mq2vl7pzt", null, "core.password.classes")]
    [InlineData("Kx9#jkowalski!", "jkowalski", "core.password.containsLogin")]
    [InlineData("Admin1!Admin1!", null, "core.password.predictable")]
    [InlineData("qwertyuiopasdfgh", null, "core.password.predictable")]
    public void PasswordPolicyNamesTheFirstBrokenRule(string password, string? login, string? rule)
    {
        // The expected text goes through the same localization calls, so the test follows the
        // translation rather than a fixed string. Only tooShort and classes take parameters.
        var expected = rule switch
        {
            null => null,
            "core.password.tooShort" => L.F(rule, ("min", PasswordPolicy.MinLength)),
            "core.password.classes" => L.F(rule, ("phrase", PasswordPolicy.PassphraseLength)),
            _ => L.T(rule),
        };
        Assert.Equal(expected, PasswordPolicy.Check(password, login));
    }
}
