using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace RDPConnManager.Network;

/// <summary>The program's side of the service pipe: one connection per request.</summary>
public sealed class NetPipeClient(string pipeName) : INetServiceClient
{
    /// <summary>How long to wait for a free pipe instance of a running service.</summary>
    public int ConnectTimeoutMs { get; init; } = 3000;

    public async Task<NetPipeResponse> SendAsync(NetPipeRequest request, CancellationToken cancel = default)
    {
        // Identification lets the service read this account from the pipe instead of trusting
        // the request.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(ConnectTimeoutMs, cancel);
        await NetPipe.WriteLineAsync(pipe, request, cancel);
        var line = await NetPipe.ReadLineAsync(pipe, cancel)
                   ?? throw new IOException(pipeName);
        try
        {
            return JsonSerializer.Deserialize<NetPipeResponse>(line, NetPipe.Json)
                   ?? throw new InvalidDataException(pipeName);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    /// <summary>Null when the service cannot be reached: not installed, not running, or this account not admitted.</summary>
    public async Task<NetPipeResponse?> HelloAsync(CancellationToken cancel = default)
    {
        try
        {
            return await SendAsync(new NetPipeRequest { Op = "hello" }, cancel);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
