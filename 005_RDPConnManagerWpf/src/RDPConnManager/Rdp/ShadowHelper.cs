using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace RDPConnManager.Rdp;

/// <summary>Podgląd i przejęcie sesji: żywa sesja jednego użytkownika widziana przez drugiego.</summary>
public static class ShadowHelper
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetAddConnection2")]
    private static extern int WNetAddConnection2(ref NETRESOURCE resource, string password, string user, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, EntryPoint = "WNetCancelConnection2")]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    static ShadowHelper()
    {
        // qwinsta pisze w stronie kodowej OEM; Encoding.GetEncoding wymaga do tego zarejestrowanego dostawcy.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Logon sieciowy (IPC$) na hoście zdalnym z podanymi poświadczeniami, potrzebny, gdy konto zalogowane
    /// u nas nie ma tam praw. Bez nazwy użytkownika nic nie robi i zwraca null.
    /// </summary>
    public static IDisposable? Authenticate(string host, string? username, string? domain, string? password)
    {
        if (string.IsNullOrWhiteSpace(username)) return null;
        var remote = @"\\" + TargetValidation.Host(host) + @"\IPC$";
        // A name that already has a domain, or is written in UPN form, is used as is.
        var who = string.IsNullOrWhiteSpace(domain) || username.Contains('\\') || username.Contains('@')
            ? username : domain + "\\" + username;
        // Type 0 means any resource; no local name is given, so no drive letter is mapped.
        var nr = new NETRESOURCE { dwType = 0, lpRemoteName = remote };
        var result = WNetAddConnection2(ref nr, password ?? "", who, 0);
        // Codes 85 and 1219 give null, so an existing connection is neither closed by us nor
        // duplicated.
        return result switch
        {
            0 => new Connection(remote),
            85 or 1219 => null, // połączenie z tym hostem już jest
            _ => throw new System.ComponentModel.Win32Exception(
                result, L.F("core.launch.netLogon", ("host", host), ("user", who), ("error", new System.ComponentModel.Win32Exception(result).Message)))
        };
    }

    private sealed class Connection(string remote) : IDisposable
    {
        /// <summary>
        /// Force closes the IPC$ session even when files on it are still open.
        /// </summary>
        public void Dispose() => ShadowHelper.WNetCancelConnection2(remote, 0, true);
    }

    /// <summary>Dokleja do komunikatu błędu podpowiedź, co sprawdzić przy odmowie dostępu albo niedostępnym RPC.</summary>
    public static string Explain(string message)
    {
        // \b5\b matches error number 5 as a whole word; the localized texts cover messages without
        // the number.
        if (Regex.IsMatch(message, @"\b5\b") || message.Contains("Access is denied", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Odmowa dostępu", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Відмовлено в доступі", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Отказано в доступе", StringComparison.OrdinalIgnoreCase))
            return message + Environment.NewLine + Environment.NewLine
                 + L.T("core.launch.accessDeniedHelp");
        // 1722 means RPC unavailable; 53 and 1702 are handled the same way, as network or binding
        // faults.
        if (Regex.IsMatch(message, @"\b(1722|53|1702)\b"))
            return message + Environment.NewLine + Environment.NewLine
                 + L.T("core.launch.rpcUnavailable");
        return message;
    }

    public sealed record RemoteSession(int Id, string? SessionName, string? User, string State);

    /// <summary>Sesje na hoście przez `qwinsta`, wyjście odczytane w stronie kodowej OEM.</summary>
    public static List<RemoteSession> QuerySessions(string host)
    {
        var psi = new ProcessStartInfo("qwinsta.exe", "/server:" + TargetValidation.Host(host))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException(L.T("core.launch.qwinstaFailed"));
        // Najpierw odczyt, potem oczekiwanie; pełny potok bez odbioru wstrzymuje proces.
        var stdout = p.StandardOutput.ReadToEnd();
        // stderr is only read after stdout has been read to the end; a large error stream could
        // stall the process before that.
        var stderr = p.StandardError.ReadToEnd();
        // The wait is capped at 15 s; the result is parsed even if qwinsta has not exited.
        p.WaitForExit(15000);
        return Parse(stdout, stderr);
    }

    /// <summary>Interpretuje stdout `qwinsta /server` na listę sesji. Granica kolumny użytkownika jest wyliczana z nagłówka.</summary>
    public static List<RemoteSession> Parse(string output, string? error = null)
    {
        var lines = output.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? L.T("core.launch.noServerReply") : error.Trim());

        // The user column starts at the first text after a gap of two or more spaces in the
        // header; 19 is used when the header does not match.
        var column = Regex.Match(lines[0], @"^.?\S.*?\s{2,}(\S)");
        var columnIndex = column.Success ? column.Groups[1].Index : 19;
        var result = new List<RemoteSession>();
        foreach (var line in lines.Skip(1))
        {
            // The leading '>' that marks the current session is replaced with a space so columns
            // stay aligned.
            var shifted = line.Length > 0 && (line[0] == '>' || line[0] == ' ') ? " " + line[1..] : line;
            // The first number followed by a word is the session ID and state; lines without one,
            // such as listeners, are skipped.
            var match = Regex.Match(shifted, @"\s(\d+)\s+(\S+)");
            if (!match.Success) continue;
            var nameTo = shifted.Length > 1 ? shifted.Substring(1, Math.Min(shifted.Length, columnIndex) - 1).Trim() : "";
            var user = columnIndex < match.Index ? shifted[columnIndex..match.Index].Trim() : "";
            var id = int.Parse(match.Groups[1].Value);
            // ID 0 is services and 65536 or more are listeners, and neither can be shadowed.
            if (id >= 0x10000 || id == 0) continue;
            result.Add(new RemoteSession(id, nameTo.Length == 0 ? null : nameTo,
                                         user.Length == 0 ? null : user,
                                         match.Groups[2].Value));
        }
        return result;
    }

    /// <summary>Podgląd cudzej sesji przez wbudowane `mstsc /shadow:`. Z /control także sterowanie; /noConsentPrompt pomija pytanie o zgodę użytkownika, co bywa zablokowane przez zasady grupy.</summary>
    public static Process? Start(string host, int sessionId, bool control, bool noConsent)
    {
        var args = $"/v:{TargetValidation.Host(host)} /shadow:{sessionId}"
                 + (control ? " /control" : "") + (noConsent ? " /noConsentPrompt" : "");
        return Process.Start(new ProcessStartInfo("mstsc.exe", args) { UseShellExecute = false });
    }
}
