/*
 * Writes connection settings into a temporary .rdp file and starts mstsc.exe on it. Launch creates
 * a folder under the temp path, deletes .rdp files there older than one minute, and writes the
 * text from BuildRdpFile under a random name. It then starts mstsc and schedules deletion of the
 * new file 15 seconds later on a background continuation. BuildRdpFile emits one "key:type:value"
 * line per setting and passes every value through TargetValidation.RdpValue; some keys are left
 * out entirely when their setting is empty or off.
 */
using System.Diagnostics;
using System.IO;
using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

public static class ExternalRdpLauncher
{
    public static Process Launch(RdpConnectInfo info)
    {
        // The same folder is reused for every launch; CreateDirectory does nothing if it already
        // exists.
        var dir = Path.Combine(Path.GetTempPath(), "RDPConnManager");
        Directory.CreateDirectory(dir);
        // Bereinigung alter .rdp-Dateien (enthalten ggf. eingebettete Passwörter)
        foreach (var f in Directory.EnumerateFiles(dir, "*.rdp").Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddMinutes(-1)))
        {
            // A locked or protected file is skipped rather than stopping the launch. A file
            // written by another launch within the last minute is kept by the filter above.
            try { File.Delete(f); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The "N" format gives 32 hex digits without dashes, so each launch gets its own file
        // name.
        var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".rdp");
        // Encoding.Unicode is UTF-16 little-endian, and WriteAllText writes its byte-order mark
        // first.
        File.WriteAllText(path, BuildRdpFile(info), System.Text.Encoding.Unicode);
        // The path is quoted because the temp path may contain spaces.
        var process = Process.Start(new ProcessStartInfo("mstsc.exe", $"\"{path}\"") { UseShellExecute = false });
        // mstsc liest die Datei nur beim Start; danach entfernen
        _ = Task.Delay(TimeSpan.FromSeconds(15)).ContinueWith(_ =>
        {
            // The delay task is discarded and never awaited, so deletion errors are swallowed here
            // rather than surfacing anywhere.
            try { File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        });
        return process!;
    }

    /// <summary>
    /// Builds the file contents only and touches no files. Each line ends with CRLF.
    /// </summary>
    public static string BuildRdpFile(RdpConnectInfo info)
    {
        static System.Drawing.Rectangle PrimaryWorkingArea()
            => System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea ?? new System.Drawing.Rectangle(0, 0, 1600, 900);
        static int Flag(bool value) => value ? 1 : 0;
        var s = info.Settings;
        var sb = new System.Text.StringBuilder();
        // The local function appends to sb, so lines appear in the order of the calls below. Types
        // are "s" for string, "i" for integer and "b" for binary.
        void Line(string key, string type, object value)
            => sb.Append(key).Append(':').Append(type).Append(':').Append(TargetValidation.RdpValue(value)).Append("\r\n");

        // 3389 is the default RDP port and is left out. For example, host "srv" with port 3390
        // gives "full address:s:srv:3390".
        Line("full address", "s", info.Port == 3389 ? info.Host : $"{info.Host}:{info.Port}");
        if (!string.IsNullOrWhiteSpace(info.Username))
        {
            // For example, domain "corp" and user "admin" give "corp\admin". Without a user name,
            // no username line is written at all.
            var user = string.IsNullOrWhiteSpace(info.EffectiveDomain) ? info.Username : info.EffectiveDomain + "\\" + info.Username;
            Line("username", "s", user);
        }
        if (!string.IsNullOrEmpty(info.Password))
        {
            // Passwort nur DPAPI-geschützt; die Datei wird nach ~15 s gelöscht.
            Line("password 51", "b", RDPConnManager.Security.LocalProtector.ProtectForRdpFile(info.Password));
        }
        // This line is written whether or not a user name or password is present.
        Line("prompt for credentials", "i", 0);

        switch (s.ScreenSize)
        {
            // Screen mode id 1 is windowed. Width and Height are written exactly as configured.
            case ScreenSize.Custom:
                Line("screen mode id", "i", 1);
                Line("desktopwidth", "i", s.Width);
                Line("desktopheight", "i", s.Height);
                break;
            case ScreenSize.FitToWindow:
                {
                    // Without a primary screen, 1600x900 is assumed; 40 and 60 pixels are taken
                    // off to leave room for the window frame, e.g. 1920x1040 becomes 1880x980.
                    // The screen is read in its own method, so building a file with another screen mode
                    // does not load WinForms.
                    var b = PrimaryWorkingArea();
                    Line("screen mode id", "i", 1);
                    Line("desktopwidth", "i", b.Width - 40);
                    Line("desktopheight", "i", b.Height - 60);
                    Line("dynamic resolution", "i", 1);
                    break;
                }
            // Every ScreenSize value other than Custom and FitToWindow ends up as full screen
            // (screen mode id 2).
            default: // Vollbild
                Line("screen mode id", "i", 2);
                break;
        }
        Line("use multimon", "i", Flag(s.MultiMonitor));
        // Enum casts write the member's numeric value. These enums therefore have to use the
        // numbers the RDP file expects.
        Line("session bpp", "i", (int)s.ColorDepth);
        Line("smart sizing", "i", Flag(s.SmartSizing));
        Line("keyboardhook", "i", (int)s.KeyboardHook);
        Line("audiomode", "i", (int)s.Audio);
        Line("redirectclipboard", "i", Flag(s.RedirectClipboard));
        Line("redirectprinters", "i", Flag(s.RedirectPrinters));
        Line("redirectsmartcards", "i", Flag(s.RedirectSmartCards));
        Line("redirectcomports", "i", Flag(s.RedirectPorts));
        // "*" redirects all drives. When the option is off, the key is omitted instead of being
        // written empty.
        if (s.RedirectDrives) Line("drivestoredirect", "s", "*");
        Line("administrative session", "i", Flag(s.AdminSession));
        Line("authentication level", "i", (int)s.ServerAuthentication);
        Line("enablecredsspsupport", "i", Flag(s.EnableCredSsp));
        Line("autoreconnection enabled", "i", 1);
        // WorkDir is only written together with a start program and is ignored otherwise.
        if (!string.IsNullOrWhiteSpace(s.StartProgram))
        {
            Line("alternate shell", "s", s.StartProgram);
            if (!string.IsNullOrWhiteSpace(s.WorkDir)) Line("shell working directory", "s", s.WorkDir);
        }
        if (!string.IsNullOrWhiteSpace(s.LoadBalanceInfo)) Line("loadbalanceinfo", "s", s.LoadBalanceInfo);
        // Gateway lines need both a usage other than None and a host name. If either is missing,
        // no gateway key is written.
        if (s.GatewayUsage != GatewayUsage.None && !string.IsNullOrWhiteSpace(s.GatewayHost))
        {
            Line("gatewayhostname", "s", s.GatewayHost);
            Line("gatewayusagemethod", "i", (int)s.GatewayUsage);
            Line("gatewayprofileusagemethod", "i", 1);
            Line("gatewaycredentialssource", "i", 0);
            Line("promptcredentialonce", "i", Flag(s.GatewayUseSameCredentials));
            // A separate gateway user is written only when the session credentials are not reused.
            // The domain prefix is built the same way as for the session user.
            if (!s.GatewayUseSameCredentials && !string.IsNullOrWhiteSpace(s.GatewayUsername))
            {
                var guser = string.IsNullOrWhiteSpace(s.GatewayDomain) ? s.GatewayUsername : s.GatewayDomain + "\\" + s.GatewayUsername;
                Line("gatewayusername", "s", guser);
            }
        }
        return sb.ToString();
    }
}
