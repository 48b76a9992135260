using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;

namespace RDPConnManager.Link;

/// <summary>
/// Links into the program (<c>rdpconnmanager://verb/id</c>) and the single running instance that
/// receives them: the first instance claims a per-user mutex and listens on a pipe, a later launch
/// with a link forwards it there.
/// </summary>
public static class AppLink
{
    public const string Scheme = "rdpconnmanager";

    private static readonly string InstanceName = $"RDPConnManager.{Environment.UserName}";
    private static Mutex? _instance;

    public static string ConnectLink(string id) => Build("connect", id);

    public static string ClientLink(string id) => Build("client", id);

    public static string NodeLink(string id) => Build("node", id);

    private static string Build(string verb, string id) => $"{Scheme}://{verb}/{Uri.EscapeDataString(id)}";

    /// <summary>The verb and id of a link; null when it is not one of ours.</summary>
    public static (string Verb, string Id)? Parse(string? link)
    {
        if (!Uri.TryCreate(link?.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var id = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        return uri.Host.Length == 0 || id.Length == 0 ? null : (uri.Host.ToLowerInvariant(), id);
    }

    /// <summary>The first command-line argument that is a link.</summary>
    public static string? FromArgs(IEnumerable<string> args) => args.FirstOrDefault(a => Parse(a) is not null);

    /// <summary>True for the first instance of this user; it keeps the claim until it exits.</summary>
    public static bool TryClaim()
    {
        _instance = new Mutex(true, @"Local\" + InstanceName, out var created);
        return created;
    }

    /// <summary>Hands the link to the running instance; false when none answered.</summary>
    public static bool Forward(string link)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(2000);
            client.Write(Encoding.UTF8.GetBytes(link.ReplaceLineEndings(" ") + "\n"));
            client.Flush();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Receives forwarded links until cancelled; <paramref name="onLink"/> runs on a pool thread.</summary>
    public static void Listen(Action<string> onLink, CancellationToken token) => _ = Task.Run(async () =>
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                using var reader = new StreamReader(server, Encoding.UTF8);
                if (await reader.ReadLineAsync(token) is { Length: > 0 } link)
                {
                    onLink(link);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client that broke off; the next one is awaited.
            }
        }
    }, token);

    private const string ClassesKey = @"Software\Classes\" + Scheme;

    /// <summary>Registers the link scheme for the current user, opening this program.</summary>
    public static void Register()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException(L.T("main.link.registerFailed"));
        using var key = Registry.CurrentUser.CreateSubKey(ClassesKey);
        key.SetValue("", "URL:" + Scheme);
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }

    /// <summary>Whether the scheme opens this program.</summary>
    public static bool IsRegistered()
    {
        using var command = Registry.CurrentUser.OpenSubKey(ClassesKey + @"\shell\open\command");
        return command?.GetValue("") is string value && Environment.ProcessPath is { } exe
            && value.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }
}
