using System.IO;
using System.Text;
using RDPConnManager.Rdp;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// The program started by ssh as its SSH_ASKPASS helper: it asks the running program over the
/// pipe named in RCM_ASKPASS_PIPE and prints the answer for ssh.
/// </summary>
public static class SshAskPass
{
    /// <summary>Exit code 0 with the password printed, 1 when there is no answer.</summary>
    public static int Run(string pipe, string prompt)
    {
        if (SshPasswordPipe.Ask(pipe, prompt) is not { } answer)
        {
            return 1;
        }

        using var output = Console.OpenStandardOutput();
        output.Write(Encoding.UTF8.GetBytes(answer + "\n"));
        return 0;
    }
}
