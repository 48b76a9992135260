using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Rdp;

/// <summary>
/// The password goes to ssh via SSH_ASKPASS, which reads one line from a program.
/// This is a named pipe, open to the current user only, that answers the first password
/// prompt with the password and every later prompt with an empty line — if the password
/// is wrong, OpenSSH stops asking instead of looping.
/// </summary>
public static class SshPasswordPipe
{
    public const string PipeVariable = "RCM_ASKPASS_PIPE";

    public static string Start(string password)
    {
        // 16 random bytes give a 32-character hex name that other processes cannot predict.
        var name = "rcm-askpass-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        bool given = false;
        _ = Task.Run(async () =>
        {
            using var lifetime = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            try
            {
                // One connection — one answer; the pipe lives for at most three minutes.
                while (!lifetime.IsCancellationRequested)
                {
                    // Only one instance at a time; a new server is made for each prompt because a
                    // pipe instance serves one client.
                    var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                    try
                    {
                        await server.WaitForConnectionAsync(lifetime.Token);
                        using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                        var prompt = await reader.ReadLineAsync(lifetime.Token) ?? "";
                        // The password is given once; later prompts, and any prompt that is not a
                        // password prompt, get an empty line.
                        var answer = !given && IsPasswordPrompt(prompt) ? password : "";
                        given |= answer.Length > 0;
                        var data = Encoding.UTF8.GetBytes(answer + "\n");
                        await server.WriteAsync(data, lifetime.Token);
                        await server.FlushAsync(lifetime.Token);
                    }
                    finally
                    {
                        await server.DisposeAsync();
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
            {
                // The ssh process is over.
            }
        });
        return name;
    }

    /// <summary>The host's password prompt — not a prompt for the passphrase of a key
    /// ("Enter passphrase for key") and not host confirmation.</summary>
    public static bool IsPasswordPrompt(string prompt)
        => (prompt.Contains("password", StringComparison.OrdinalIgnoreCase)
            || prompt.Contains("hasło", StringComparison.OrdinalIgnoreCase)
            || prompt.Contains("пароль", StringComparison.OrdinalIgnoreCase))
           && !prompt.Contains("passphrase", StringComparison.OrdinalIgnoreCase)
           && !prompt.Contains("yes/no", StringComparison.OrdinalIgnoreCase);

    /// <summary>Askpass side — one prompt, one answer. Null if the pipe does not respond.</summary>
    public static string? Ask(string pipe, string prompt)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect(1500);
            // Line breaks in the prompt are flattened so it travels as a single line, matching the
            // one ReadLine on the server.
            var question = Encoding.UTF8.GetBytes(prompt.Replace('\n', ' ').Replace('\r', ' ') + "\n");
            client.Write(question);
            client.Flush();
            using var reader = new StreamReader(client, Encoding.UTF8);
            var answer = reader.ReadLine();
            // An empty answer becomes null, telling the askpass side no password is given.
            return string.IsNullOrEmpty(answer) ? null : answer;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
