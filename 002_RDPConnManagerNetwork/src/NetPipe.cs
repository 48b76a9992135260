using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace RDPConnManager.Network;

/// <summary>
/// The service pipe's wire format: one JSON object per line, one request and one response per
/// connection.
/// </summary>
public static class NetPipe
{
    /// <summary>A longer line is refused rather than buffered without end.</summary>
    public const int MaxLine = 64 * 1024;

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The next line without its newline; null when the peer closed before sending anything.</summary>
    public static async Task<string?> ReadLineAsync(Stream stream, CancellationToken cancel)
    {
        using var line = new MemoryStream();
        var one = new byte[1];
        while (true)
        {
            // A closed pipe ends the last line too, so a request without its newline still counts.
            if (await stream.ReadAsync(one, cancel) == 0)
                return line.Length == 0 ? null : Encoding.UTF8.GetString(line.ToArray());
            if (one[0] == (byte)'\n')
                return Encoding.UTF8.GetString(line.ToArray());
            if (line.Length == MaxLine) throw new InvalidDataException("line");
            line.WriteByte(one[0]);
        }
    }

    public static async Task WriteLineAsync<T>(Stream stream, T value, CancellationToken cancel)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        await stream.WriteAsync(bytes, cancel);
        await stream.WriteAsync("\n"u8.ToArray(), cancel);
        await stream.FlushAsync(cancel);
    }

    /// <summary>The account of the connected client, read from its token while impersonating it.</summary>
    [SupportedOSPlatform("windows")]
    public static SecurityIdentifier? ClientSid(NamedPipeServerStream pipe)
    {
        SecurityIdentifier? sid = null;
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            sid = identity.User;
        });
        return sid;
    }
}

/// <summary>One command to the service: hello, attach or detach.</summary>
public sealed class NetPipeRequest
{
    public string Op { get; set; } = "";
    public NetAttachSpec? Attach { get; set; }
    public NetTicket? Ticket { get; set; }
}

/// <summary>The service's answer; <see cref="Code"/> names the failure when <see cref="Ok"/> is false.</summary>
public sealed class NetPipeResponse
{
    public bool Ok { get; set; }
    public string? Code { get; set; }
    public string? Error { get; set; }
    public string Version { get; set; } = "";
    public List<NetPipeAttachment>? Attachments { get; set; }
}

/// <summary>What the client asks the service to bring up for one attachment.</summary>
public sealed class NetAttachSpec
{
    public required string Id { get; set; }
    public required string ClientName { get; set; }
    public NetTicket? Ticket { get; set; }
    /// <summary>The technician's address on the client network.</summary>
    public string Address { get; set; } = "";
    public List<string> Routes { get; set; } = new();
    public int Mtu { get; set; } = 1380;
}

/// <summary>
/// An attachment as the service sees it: <c>connecting</c>, <c>up</c>, <c>dropped</c> (relay lost,
/// reconnecting) or <c>closed</c>.
/// </summary>
public sealed class NetPipeAttachment
{
    public string Id { get; set; } = "";
    public string State { get; set; } = "";
    public string? Error { get; set; }
    public long BytesUp { get; set; }
    public long BytesDown { get; set; }
    public long Dropped { get; set; }
}
