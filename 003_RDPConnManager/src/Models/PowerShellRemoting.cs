using System.Text;
using System.Text.RegularExpressions;

namespace RDPConnManager.Models;

/// <summary>The script ran, but reported an error (or its result wasn't fetched).</summary>
public sealed class PowerShellScriptException(string message) : Exception(message);

/// <summary>
/// Runs PowerShell remotely through <c>powershell.exe</c>.
///
/// The script is Deflate-compressed and Base64-encoded, then wrapped in a bootstrap that is passed
/// UTF-16 Base64-encoded as an <c>-EncodedCommand</c> argument. The bootstrap catches any failure,
/// serializes the result (or the error text) and writes it between markers, so anything the script
/// prints before the last marker is ignored.
/// </summary>
public static class PowerShellRemoting
{
    /// <summary>
    /// Windows PowerShell, not pwsh. An older host that lacks ConvertTo-Json produces the version
    /// error in ParseOutput.
    /// </summary>
    public const string Executable = "powershell.exe";

    /// <summary>Comfortably under CreateProcess's 32767-character limit.</summary>
    public const int MaxCommandLine = 8000;

    /// <summary>The arguments after the executable, split on spaces.</summary>
    public static IReadOnlyList<string> Arguments(string script)
    {
        // Safe to split on spaces: every argument is a fixed switch or Base64 text, and neither
        // contains a space.
        var line = CommandLine(script);
        // Drops the executable name and the single space after it.
        return line[(Executable.Length + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The full command line running the script.</summary>
    public static string CommandLine(string script)
    {
        // UTF-16LE Base64 is the encoding -EncodedCommand expects. The compressed payload grows by
        // about 4/3 twice, so a 3,000-character encoded script is already past the limit.
        var decoded = Bootstrap(Compress(script));
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(decoded));
        var command = $"{Executable} -NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}";
        // Measured on the final line, so the limit covers the bootstrap and both encoding steps.
        if (command.Length > MaxCommandLine)
            throw new ArgumentException(L.F("remote.ps.tooLong", ("length", command.Length), ("limit", MaxCommandLine)));
        return command;
    }

    /// <summary>
    /// Deflate-compresses the UTF-8 script and Base64-encodes the result.
    /// </summary>
    public static string Compress(string script)
    {
        // leaveOpen keeps the stream usable after the DeflateStream is disposed. Disposal must
        // come before ToArray, or the final compressed block is never flushed.
        using var output = new MemoryStream();
        using (var deflate = new System.IO.Compression.DeflateStream(output, System.IO.Compression.CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(Encoding.UTF8.GetBytes(script));
        return Convert.ToBase64String(output.ToArray());
    }

    /// <summary>PowerShell wrapper that decompresses and runs <paramref name="compressed"/>, then writes
    /// its JSON result or error text between RCM markers.</summary>
    public static string Bootstrap(string compressed)
        => "$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue';" +
           "try{$m=New-Object IO.MemoryStream(,[Convert]::FromBase64String('" + compressed + "'));" +
           "$d=New-Object IO.Compression.DeflateStream($m,[IO.Compression.CompressionMode]::Decompress);" +
           "$s=(New-Object IO.StreamReader($d,[Text.Encoding]::UTF8)).ReadToEnd();" +
           "$o=@(& ([scriptblock]::Create($s)));" +
           "$j=ConvertTo-Json -InputObject $o -Depth 6 -Compress;$k='1'}" +
           "catch{$j=[string]$_;if($_.InvocationInfo -and $_.InvocationInfo.PositionMessage){" +
           "$j+=' ('+$_.InvocationInfo.PositionMessage.Split([char]10)[0].Trim()+')'};$k='0'}" +
           "[Console]::Out.Write([Environment]::NewLine+'RCM'+$k+':'" +
           "+[Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$j))+':RCM')";

    /// <summary>Returns the JSON the script produced, or throws.</summary>
    public static string ParseOutput(string stdout, string stderr, int exitCode)
    {
        // Base64 data cannot contain a colon or the letters RCM in a way that breaks the pattern.
        // The last match is taken, so script output that imitates a marker earlier in stdout is
        // ignored.
        var matches = Regex.Matches(stdout ?? "", @"RCM(?<ok>[01]):(?<data>[A-Za-z0-9+/=]*):RCM");
        var last = matches.LastOrDefault();
        if (last == null)
        {
            // No marker means the bootstrap itself never finished. Stderr is then the only source
            // of a reason.
            var text = CleanStdErr(stderr ?? "");
            // Mentions of ConvertTo-Json in stderr are taken as a host too old to have the cmdlet.
            if (text.Contains("ConvertTo-Json", StringComparison.OrdinalIgnoreCase))
                throw new PowerShellScriptException(L.T("remote.ps.version2"));
            throw new PowerShellScriptException(text.Length > 0 ? text : L.F("remote.ps.noResult", ("code", exitCode)));
        }
        // Payload is UTF-8 Base64 written by the bootstrap, so a malformed match throws a
        // FormatException here.
        var json = Encoding.UTF8.GetString(Convert.FromBase64String(last.Groups["data"].Value));
        // A 0 flag carries the caught error text, including the first line of its position
        // message.
        if (last.Groups["ok"].Value == "0")
            throw new PowerShellScriptException(json.Trim());
        return json;
    }

    /// <summary>
    /// Recovers a readable message from stderr; for a CLIXML error stream only the error lines are kept.
    /// </summary>
    public static string CleanStdErr(string stderr)
    {
        if (string.IsNullOrWhiteSpace(stderr))
            return "";
        // Plain stderr is returned as it is. Only the CLIXML stream gets the error-line
        // extraction.
        if (!stderr.Contains("#< CLIXML", StringComparison.Ordinal))
            return stderr.Trim();
        // Error text in CLIXML is XML-escaped and stores line breaks as _x000D_ and _x000A_. A CR
        // is dropped and an LF becomes a space.
        var errors = Regex.Matches(stderr, "<S S=\"Error\">(?<t>.*?)</S>", RegexOptions.Singleline)
            .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups["t"].Value).Replace("_x000D_", "").Replace("_x000A_", " ").Trim());
        return string.Join(" ", errors).Trim();
    }

    /// <summary>A PowerShell single-quoted literal, doubling the quote characters that can end one.</summary>
    public static string Quote(string value)
    {
        var result = new StringBuilder("'");
        foreach (var c in value ?? "")
        {
            result.Append(c);
            // PowerShell treats the typographic single quotes as closing quotes too, so each one
            // is doubled like an ASCII quote. Null becomes an empty literal.
            if (c is '\'' or '‘' or '’' or '‚' or '‛')
                result.Append(c);
        }
        return result.Append('\'').ToString();
    }
}
