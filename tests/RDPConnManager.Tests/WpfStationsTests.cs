using System.IO;
using System.Security.Cryptography;
using RDPConnManager.Link;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Stations;

namespace RDPConnManager.Tests;

public class WpfStationsTests
{
    [Fact]
    public void ShortCodesAreNormalizedAsTheyAreReadAloud()
    {
        // Spaces and dashes are dropped, letters raised, O read as 0 and L as 1: " ab-12 co dl "
        // gives "AB12C0D1".
        Assert.Equal("AB12C0D1", StationShortCode.Normalize(" ab-12 co dl "));
        // Too short, too long and a stray '#' are all refused.
        Assert.Null(StationShortCode.Normalize("ABC12"));
        Assert.Null(StationShortCode.Normalize("ABCD-1234-ABCDE"));
        Assert.Null(StationShortCode.Normalize("ABCD#123"));
        // Host and port go into brackets, with ':' turned into '_'.
        Assert.Equal("RDPConnManager.Station [rcm.example.org_8443].exe",
            StationShortCode.HintedFileName("RDPConnManager.Station.exe", "https://rcm.example.org:8443/"));
        // A value that is not a URL gives no name.
        Assert.Null(StationShortCode.HintedFileName("RDPConnManager.Station.exe", "not a url"));
    }

    [Fact]
    public void NewConnectionKindChecksTheFieldsOfTheChosenRow()
    {
        var client = new ConnectionNode { Name = "Acme" };
        var vm = new NewConnectionKindViewModel([client], null) { IsStationClaim = true };
        Assert.Same(client, vm.SelectedClient?.Node);
        // "abc" is too short and leaves an error.
        vm.Code = "abc";
        Assert.False(vm.Validate());
        Assert.True(vm.HasError);
        // The space is dropped: "abcd 1234" gives "ABCD1234".
        vm.Code = "abcd 1234";
        Assert.True(vm.Validate());
        Assert.Equal("ABCD1234", vm.NormalizedCode);

        var none = new NewConnectionKindViewModel([], null) { IsStationCode = true };
        Assert.False(none.Validate());
        none.IsConnection = true;
        Assert.True(none.Validate());
    }

    /// <summary>The agent's side of the handshake, as the relay delivers it to the viewer.</summary>
    private static (byte[] AgentKey, byte[] Signature, StationKeys AgentKeys) Agent(StationHandshake viewer, ECDsa station)
    {
        // A fresh P-256 key for the agent. The station key signs the session id with both public
        // keys, so a signature fits only this session.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var agentKey = ecdh.ExportSubjectPublicKeyInfo();
        var signature = station.SignData(StationHandshake.Transcript(viewer.SessionId, viewer.PublicKey, agentKey), HashAlgorithmName.SHA256);
        using var peer = ECDiffieHellman.Create();
        peer.ImportSubjectPublicKeyInfo(viewer.PublicKey, out _);
        // Raw agreement with the viewer's key, derived with the session id as the viewer does.
        return (agentKey, signature, StationHandshake.Derive(ecdh.DeriveRawSecretAgreement(peer.PublicKey), viewer.SessionId));
    }

    [Fact]
    public void HandshakeGivesBothEndsMatchingSealedChannels()
    {
        using var station = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // SessionId is set after construction and is the value the transcript uses.
        using var viewer = new StationHandshake("") { SessionId = "s-1" };
        var (agentKey, signature, agentKeys) = Agent(viewer, station);

        var keys = viewer.Complete(agentKey, signature, station.ExportSubjectPublicKeyInfo());
        // Both ends must derive the same check value and the same send key.
        Assert.Equal(agentKeys.Sas, keys.Sas);
        Assert.Equal(agentKeys.Send, keys.Send);

        using var viewerOut = new StationCipher(keys.Send);
        using var agentIn = new StationCipher(agentKeys.Send);
        var first = viewerOut.Seal("hello"u8);
        var second = viewerOut.Seal("again"u8);
        // Opening out of order fails. A fresh cipher is used for the reads in order.
        Assert.Throws<AuthenticationTagMismatchException>(() => agentIn.Open(second));
        using var agentInOrdered = new StationCipher(agentKeys.Send);
        Assert.Equal("hello"u8.ToArray(), agentInOrdered.Open(first));
        Assert.Equal("again"u8.ToArray(), agentInOrdered.Open(second));
    }

    [Fact]
    public void HandshakeRefusesAnAgentNotSignedByTheStationKey()
    {
        using var station = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var impostor = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var viewer = new StationHandshake("s-2");
        var (agentKey, signature, _) = Agent(viewer, impostor);
        // A signature from any key but the station's is refused.
        Assert.Throws<CryptographicException>(() => viewer.Complete(agentKey, signature, station.ExportSubjectPublicKeyInfo()));

        // A reply signed for another session cannot be replayed into this one.
        using var other = new StationHandshake("s-3");
        var (otherKey, otherSignature, _) = Agent(other, station);
        Assert.Throws<CryptographicException>(() => viewer.Complete(otherKey, otherSignature, station.ExportSubjectPublicKeyInfo()));
    }

    [Fact]
    public void RemoteFramesSurviveTheWireAndDamageIsRefused()
    {
        var frame = new RemoteFrame(42, 1_700_000_000_123, true, 1920, 1080,
        [
            new RemoteTile(0, 0, 64, 64, RemoteTile.Jpeg, [1, 2, 3]),
            new RemoteTile(1856, 1016, 64, 64, RemoteTile.H264, []),
        ]);
        var bytes = frame.Encode();
        var back = RemoteFrame.Decode(bytes);
        // The frame number, capture time, key flag and size survive the round trip.
        Assert.Equal((42u, 1_700_000_000_123L, true, 1920, 1080), (back.Number, back.CapturedMs, back.Key, back.Width, back.Height));
        Assert.Equal([1, 2, 3], back.Tiles[0].Data);
        Assert.Equal((1856, 1016, RemoteTile.H264), (back.Tiles[1].X, back.Tiles[1].Y, back.Tiles[1].Codec));
        Assert.True(back.IsH264);

        // A frame cut short, one with a trailing byte, and a bare 10-byte start are all refused.
        Assert.Throws<InvalidDataException>(() => RemoteFrame.Decode(bytes.AsSpan(0, bytes.Length - 1)));
        Assert.Throws<InvalidDataException>(() => RemoteFrame.Decode([.. bytes, 0]));
        Assert.Throws<InvalidDataException>(() => RemoteFrame.Decode(bytes.AsSpan(0, 10)));
    }
}
