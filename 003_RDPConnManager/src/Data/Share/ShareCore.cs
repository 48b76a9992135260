using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Data.Share;

/// <summary>L'en-tête en clair du cadre binaire : le serveur le relaie sans jamais le déchiffrer.</summary>
public readonly record struct ShareHeader(
    ShareMessageType Type,
    ShareFlags Flags,
    ushort Peer,
    ulong Seq)
{
    /// <summary>
    /// One byte type, one byte flags, two bytes peer, eight bytes sequence, all big-endian.
    /// </summary>
    public const int Size = 12;

    public void Write(Span<byte> target)
    {
        target[0] = (byte)Type;
        target[1] = (byte)Flags;
        BinaryPrimitives.WriteUInt16BigEndian(target[2..], Peer);
        BinaryPrimitives.WriteUInt64BigEndian(target[4..], Seq);
    }

    public static ShareHeader Read(ReadOnlySpan<byte> source)
    {
        if (source.Length < Size)
            throw new InvalidDataException(Core.Loc.L.T("core.share.messageTooShort"));
        return new ShareHeader((ShareMessageType)source[0], (ShareFlags)source[1],
            BinaryPrimitives.ReadUInt16BigEndian(source[2..]), BinaryPrimitives.ReadUInt64BigEndian(source[4..]));
    }

    /// <summary>AAD d'AES-GCM : l'en-tête en clair, pour que le serveur ne puisse pas le réécrire.</summary>
    public byte[] Aad()
    {
        // The peer field is left out because the relay rewrites it; signing it would break every
        // relayed message. For example, 10 bytes: type, flags, then the eight-byte sequence.
        var aad = new byte[Size - 2];                // type, flags, séquence ; l'adresse du pair bouge
        aad[0] = (byte)Type;
        aad[1] = (byte)Flags;
        BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(2), Seq);
        return aad;
    }

    /// <summary>Inscrit le pair dans un message sortant ; le serveur réécrit de toute façon ce champ.</summary>
    public static void SetPeer(Span<byte> message, ushort peer)
        => BinaryPrimitives.WriteUInt16BigEndian(message[2..], peer);
}

/// <summary>Les règles de routage du serveur, communes au relai et à ses tests.</summary>
public static class ShareRules
{
    public const byte Version = 1;
    /// <summary>Taille maximale d'un message.</summary>
    public const int MaxMessage = 6 * 1024 * 1024;
    public const int MaxViewers = 5;
    public const int CodeLength = 12;
    /// <summary>
    /// 32 symbols, so a 12-character code holds 60 random bits.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";    // sans 0/O ni 1/I/L

    /// <summary>Ce que l'hôte est autorisé à envoyer.</summary>
    public static bool OwnerMay(ShareMessageType type) => type is ShareMessageType.Hello
        or ShareMessageType.Frame or ShareMessageType.Cursor
        or ShareMessageType.ControlGrant or ShareMessageType.ControlRevoke
        or ShareMessageType.Pause or ShareMessageType.Resume
        or ShareMessageType.Chat or ShareMessageType.Bye;

    public static bool ViewerMay(ShareMessageType type) => type is ShareMessageType.Hello
        or ShareMessageType.Ack or ShareMessageType.Keyframe or ShareMessageType.Pointer
        or ShareMessageType.ControlRequest or ShareMessageType.Mouse or ShareMessageType.Key
        or ShareMessageType.Chat or ShareMessageType.Bye;

    /// <summary>Messages d'entrée : souris et clavier.</summary>
    public static bool IsInput(ShareMessageType type) => type is ShareMessageType.Mouse or ShareMessageType.Key;

    /// <summary>Un code de partage aléatoire, tiré d'un alphabet sans caractères ambigus.</summary>
    public static string NewCode() => new(Enumerable.Range(0, CodeLength)
        .Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());

    /// <summary>Le code saisi, débarrassé des tirets ajoutés pour la lecture.</summary>
    public static string? Normalize(string? code)
    {
        if (code is null) return null;
        // Upper case first, then letters and digits only, so "abcd-efgh-jkmn" and "ABCDEFGHJKMN"
        // both normalize to the same code; anything not exactly 12 alphabet characters gives null.
        var trimmed = new string(code.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        return trimmed.Length == CodeLength && trimmed.All(Alphabet.Contains) ? trimmed : null;
    }

    /// <summary>Le code en trois groupes de quatre, pour la lecture.</summary>
    public static string Format(string code) => code.Length != CodeLength ? code
        : $"{code[..4]}-{code.Substring(4, 4)}-{code[8..]}";
}

/// <summary>
/// L'accord de clé : ECDH P-256 éphémère, HKDF pour deux clés directionnelles. Chaque pair envoie sa
/// clé publique avec un HMAC calculé sur une clé dérivée de la clé du partage : le serveur relaie les
/// deux clés mais ne peut en forger aucune.
/// </summary>
public sealed class ShareHandshake : IDisposable
{
    public const byte RoleOwner = 1, RoleViewer = 2;
    private const int PublicKeySize = 65;        // 0x04 + x(32) + y(32), P-256 non compressé
    private const int MacSize = 32;              // HMAC-SHA256

    private readonly ECDiffieHellman _ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _authKey;
    private readonly string _shareId;

    /// <summary>Dérive la clé d'authentification de la clé du partage.</summary>
    public ShareHandshake(byte[] dataKey, string shareId)
    {
        _shareId = shareId;
        // The share id goes into the info string, so the same data key gives a different MAC key
        // for each share.
        _authKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, dataKey, MacSize, null,
            Encoding.UTF8.GetBytes("RCM-SHARE-AUTH|" + shareId));
        ECParameters p = _ecdh.ExportParameters(false);
        byte[] x = p.Q.X!, y = p.Q.Y!;
        var publicKey = new byte[1 + x.Length + y.Length];
        // 0x04 marks the uncompressed point form; X and Y are 32 bytes each on P-256, making 65
        // bytes.
        publicKey[0] = 0x04;
        x.CopyTo(publicKey, 1);
        y.CopyTo(publicKey, 1 + x.Length);
        PublicKey = publicKey;
    }

    public byte[] PublicKey { get; }

    /// <summary>
    /// The viewer's MAC covers its own key; the owner's MAC also covers the viewer key it answers,
    /// binding the reply to that one viewer.
    /// </summary>
    public byte[] ViewerHello(ushort peer) => Hello(RoleViewer, Mac("V", peer, PublicKey, []));
    public byte[] OwnerHello(ushort peer, byte[] viewerPublicKey) => Hello(RoleOwner, Mac("O", peer, PublicKey, viewerPublicKey));

    private byte[] Hello(byte role, byte[] mac) =>
        [ShareRules.Version, role, .. PublicKey, .. mac];

    private byte[] Mac(string side, ushort peer, byte[] first, byte[] second)
    {
        var peerBytes = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(peerBytes, peer);
        // The side letter keeps a viewer hello from being replayed as an owner hello.
        var prefix = Encoding.UTF8.GetBytes($"RCM-SHARE-HELLO|{side}|{_shareId}|");
        var input = new List<byte>(prefix.Length + 2 + first.Length + second.Length);
        input.AddRange(prefix);
        input.AddRange(peerBytes);
        input.AddRange(first);
        input.AddRange(second);
        return HMACSHA256.HashData(_authKey, input.ToArray());
    }

    /// <summary>Vérifie le message 0 reçu du serveur, l'en-tête en clair vient de valider le pair.</summary>
    public byte[] VerifyHello(ReadOnlySpan<byte> hello, ushort peer, byte expectedRole)
    {
        // Exact length: version, role, 65-byte key, 32-byte MAC, so 99 bytes.
        if (hello.Length != 2 + PublicKeySize + MacSize || hello[0] != ShareRules.Version || hello[1] != expectedRole)
            throw new CryptographicException(Core.Loc.L.T("core.share.badHello"));
        var key = hello.Slice(2, PublicKeySize).ToArray();
        var mac = hello.Slice(2 + PublicKeySize);
        bool ok = expectedRole == RoleViewer
            ? CryptographicOperations.FixedTimeEquals(Mac("V", peer, key, []), mac)
            : CryptographicOperations.FixedTimeEquals(Mac("O", peer, key, PublicKey), mac);
        if (!ok)
            throw new CryptographicException(Core.Loc.L.T("core.share.badHelloSignature"));
        return key;
    }

    /// <summary>Accord : clé partagée, deux clés directionnelles, 
    /// sel tiré des deux clés publiques et SAS à l'oral.</summary>
    public ShareCipher CreateCipher(byte[] otherPublicKey, bool isOwner)
    {
        using var other = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = otherPublicKey[1..33], Y = otherPublicKey[33..PublicKeySize] }
        });
        byte[] secret = _ecdh.DeriveRawSecretAgreement(other.PublicKey);
        // Keys are always ordered owner then viewer, so both sides hash the same transcript and
        // derive the same salt and SAS.
        byte[] ownerKey = isOwner ? PublicKey : otherPublicKey;
        byte[] viewerKey = isOwner ? otherPublicKey : PublicKey;
        var transcript = new byte[ownerKey.Length + viewerKey.Length];
        ownerKey.CopyTo(transcript, 0);
        viewerKey.CopyTo(transcript, ownerKey.Length);
        byte[] salt = SHA256.HashData(transcript);
        byte[] Key(string direction) => HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt,
            Encoding.UTF8.GetBytes($"RCM-SHARE|{direction}|{_shareId}"));
        // Separate keys for each direction let both sides count sequences from 1 without ever
        // using the same key and nonce twice.
        byte[] toViewer = Key("o2v"), toOwner = Key("v2o");
        CryptographicOperations.ZeroMemory(secret);
        return new ShareCipher(sendKey: isOwner ? toViewer : toOwner,
            receiveKey: isOwner ? toOwner : toViewer,
            sas: Sas(ownerKey, viewerKey));
    }

    /// <summary>Six chiffres à lire à voix haute, pour comparer les clés des deux côtés.</summary>
    private static string Sas(byte[] ownerKey, byte[] viewerKey)
    {
        byte[] material = Encoding.ASCII.GetBytes("RCM-SHARE-SAS");
        var input = new byte[material.Length + ownerKey.Length + viewerKey.Length];
        material.CopyTo(input, 0);
        ownerKey.CopyTo(input, material.Length);
        viewerKey.CopyTo(input, material.Length + ownerKey.Length);
        // The first four hash bytes modulo one million; for example 1234567 gives 234567, shown as
        // "234 567".
        uint value = BinaryPrimitives.ReadUInt32BigEndian(SHA256.HashData(input)) % 1_000_000;
        return $"{value / 1000:000} {value % 1000:000}";
    }

    public void Dispose()
    {
        _ecdh.Dispose();
        CryptographicOperations.ZeroMemory(_authKey);
    }
}

/// <summary>
/// AES-256-GCM sur le fil. La séquence est dans l'AAD et exigée strictement croissante à la
/// réception : un message rejoué réussit tout déchiffrement, c'est la seule vérification qui le
/// rejette. Deux clés distinctes par sens, pour qu'aucune collision de nonce n'existe par
/// construction.
/// </summary>
public sealed class ShareCipher : IDisposable
{
    private const int TagSize = 16;
    private readonly AesGcm _send, _receive;
    private readonly object _sync = new();
    private ulong _sendSeq, _receiveSeq;

    internal ShareCipher(byte[] sendKey, byte[] receiveKey, string sas)
    {
        _send = new AesGcm(sendKey, TagSize);
        _receive = new AesGcm(receiveKey, TagSize);
        Sas = sas;
        // The keys are wiped once AesGcm holds them; the caller's arrays must not be reused.
        CryptographicOperations.ZeroMemory(sendKey);
        CryptographicOperations.ZeroMemory(receiveKey);
    }

    public string Sas { get; }

    private static byte[] Nonce(ulong seq)
    {
        // Sequence numbers are unique within one key, so nonces never repeat within one key.
        var nonce = new byte[12];                    // 4 octets nuls, puis la séquence
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), seq);
        return nonce;
    }

    public byte[] Seal(ShareMessageType type, ushort peer, ReadOnlySpan<byte> plain)
    {
        lock (_sync)
        {
            // The sequence number starts at 1; with the check in Open, a first message numbered 0
            // is always refused.
            var header = new ShareHeader(type, ShareFlags.None, peer, ++_sendSeq);
            var message = new byte[ShareHeader.Size + plain.Length + TagSize];
            header.Write(message);
            _send.Encrypt(Nonce(header.Seq), plain, message.AsSpan(ShareHeader.Size, plain.Length),
                message.AsSpan(ShareHeader.Size + plain.Length), header.Aad());
            return message;
        }
    }

    public byte[] Open(ShareHeader header, ReadOnlySpan<byte> body)
    {
        lock (_sync)
        {
            // A plain-flagged, replayed or reordered message is refused before decryption; the
            // sequence number must rise strictly.
            if (header.Flags.HasFlag(ShareFlags.Plain) || header.Seq <= _receiveSeq
                || body.Length < TagSize)
                throw new CryptographicException(Core.Loc.L.T("core.share.badMessage"));
            var plain = new byte[body.Length - TagSize];
            _receive.Decrypt(Nonce(header.Seq), body[..^TagSize], body[^TagSize..], plain, header.Aad());
            // Updated only after decryption succeeds, so a forged message cannot move the window
            // forward.
            _receiveSeq = header.Seq;
            return plain;
        }
    }

    public void Dispose()
    {
        _send.Dispose();
        _receive.Dispose();
    }
}

/// <summary>
/// Fabrication des messages en clair, destinés au serveur.
/// </summary>
public static class ShareMessage
{
    public static byte[] Plain(ShareMessageType type, ushort peer, ReadOnlySpan<byte> payload)
    {
        var message = new byte[ShareHeader.Size + payload.Length];
        // Plain messages carry sequence number 0, which Open always rejects along with the Plain
        // flag.
        new ShareHeader(type, ShareFlags.Plain, peer, 0).Write(message);
        payload.CopyTo(message.AsSpan(ShareHeader.Size));
        return message;
    }

    public static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);
}
