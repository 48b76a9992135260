/*
 * Holds the fixed catalogue of tunnel wizard presets and looks them up by key. Build creates every
 * preset, taking most names, hints and field labels from L.T. All caches one array per L.Language
 * value, so later reads reuse it. Each preset couples a key, a display name, a TunnelType, a
 * fourth string that may be null, the list of field keys the wizard offers, and a Location of
 * Gateway or Server. Script presets also carry PowerShell start and stop commands. Find,
 * DisplayName and KindName turn a tunnel's Preset key into a preset or a label, falling back to
 * the tunnel type.
 */
namespace RDPConnManager.Models;

/// <summary>
/// An option of the tunnel wizard: fixed settings for a known kind (for example "SonicWall NetExtender").
/// Contains no UI logic.
/// </summary>
public static class TunnelPresets
{
    /// <summary>
    /// Keyed by L.Language. If two threads miss the same key at once, GetOrAdd may run Build twice,
    /// but only one array is stored and both callers get it. Nothing is ever removed, so one array
    /// stays in memory for each language value that has been seen.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, TunnelPreset[]> Cache = new();

    /// <summary>
    /// A property, so L.T is called each time it is read, which happens while Build runs. It is
    /// appended to the hint of each server-located Script preset, and those are the presets whose
    /// commands read RCM_SERVER, RCM_USER, RCM_PASSWORD or RCM_EXTRA from the environment.
    /// </summary>
    private static string Env => L.T("core.tunnelPresets.env");
    /// <summary>
    /// The trailing space separates this shared prefix from the preset-specific hint text
    /// concatenated after it. Only gateway presets use it, and the gateway presets without a hint
    /// do without the prefix as well.
    /// </summary>
    private static string GatewayHint => L.T("core.tunnelPresets.gatewayHint") + " ";

    /// <summary>
    /// Each read looks up the current L.Language, so after a language switch the first read builds
    /// a fresh array with that language's strings. The returned array is shared between all callers
    /// of the same language, so a write into it would be seen by every later caller.
    /// </summary>
    public static TunnelPreset[] All => Cache.GetOrAdd(L.Language, _ => Build());

    /// <summary>
    /// Array order is the order All yields and the order Find searches: gateway presets first, then
    /// agent, then server presets, ending with the generic script preset. Names given as literal
    /// strings stay the same in every language. The script commands look for the client in one or
    /// two install paths using Test-Path and take the first path that exists. Some start the client
    /// hidden and then sleep 15 seconds, so the command returns after a fixed wait rather than on a
    /// confirmed connection. One pipes the answers into the client and exits with its exit code
    /// when that is non-zero.
    /// </summary>
    private static TunnelPreset[] Build() => new[]
    {
        new TunnelPreset("gw-ipsec-xauth", L.T("core.tunnelPresets.name.gwIpsecXauth"), TunnelType.Ipsec, "ikev1-xauth",
            new[] { "gateway", "server", "user", "password", "psk", "extra", "proposals", "forticlient", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.localId"), null, null,
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwIpsecXauth"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-ipsec-xauth-main", L.T("core.tunnelPresets.name.gwIpsecXauthMain"), TunnelType.Ipsec, "ikev1-xauth-main",
            new[] { "gateway", "server", "user", "password", "psk", "extra", "proposals", "forticlient", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.localId"), null, null,
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwIpsecXauthMain"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-l2tp", L.T("core.tunnelPresets.name.gwL2tp"), TunnelType.Ipsec, "l2tp-psk",
            new[] { "gateway", "server", "user", "password", "psk", "proposals", "otp", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwL2tp"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-pptp", L.T("core.tunnelPresets.name.gwPptp"), TunnelType.Pptp, null,
            new[] { "gateway", "server", "user", "password", "otp", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwPptp"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-ipsec-ikev2-psk", L.T("core.tunnelPresets.name.gwIkev2Psk"), TunnelType.Ipsec, "ikev2-psk",
            new[] { "gateway", "server", "psk", "extra", "proposals", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.localId"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.strongSwan"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-ipsec-ikev2-eap", L.T("core.tunnelPresets.name.gwIkev2Eap"), TunnelType.Ipsec, "ikev2-eap",
            new[] { "gateway", "server", "user", "password", "config", "proposals", "otp", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwIkev2Eap"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-ipsec-ikev2-forti", L.T("core.tunnelPresets.name.gwIkev2Forti"), TunnelType.Ipsec, "ikev2-psk-eap",
            new[] { "gateway", "server", "user", "password", "psk", "extra", "proposals", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.networkId"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwIkev2Forti"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-gp", L.T("core.tunnelPresets.name.gwGp"), TunnelType.OpenConnect, "gp",
            new[] { "gateway", "server", "user", "password", "extra", "cert", "servercert", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.gpGateway"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwGp"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-anyconnect", L.T("core.tunnelPresets.name.gwAnyconnect"), TunnelType.OpenConnect, "anyconnect",
            new[] { "gateway", "server", "user", "password", "extra", "cert", "servercert", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.group"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.openConnect"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-fortissl", L.T("core.tunnelPresets.name.gwFortiSsl"), TunnelType.FortiSsl, null,
            new[] { "gateway", "server", "user", "password", "extra", "cert", "servercert", "forticlient", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.realmOptional"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwFortiSsl"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-pulse", L.T("core.tunnelPresets.name.gwPulse"), TunnelType.OpenConnect, "pulse",
            new[] { "gateway", "server", "user", "password", "extra", "cert", "servercert", "otp", "routes", "dns", "mapping" },
            "Realm (authgroup)", location: TunnelLocation.Gateway),
        new TunnelPreset("gw-f5", L.T("core.tunnelPresets.name.gwF5"), TunnelType.OpenConnect, "f5",
            new[] { "gateway", "server", "user", "password", "cert", "servercert", "otp", "routes", "dns", "mapping" },
            location: TunnelLocation.Gateway),
        new TunnelPreset("gw-wireguard", L.T("core.tunnelPresets.name.gwWireguard"), TunnelType.WireGuard, null,
            new[] { "gateway", "config", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.pasteConf"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-stormshield", L.T("core.tunnelPresets.name.gwStormshield"), TunnelType.OpenVpn, null,
            new[] { "gateway", "config", "user", "password", "otp", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwStormshield"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-openvpn", L.T("core.tunnelPresets.name.gwOpenvpn"), TunnelType.OpenVpn, null,
            new[] { "gateway", "config", "user", "password", "otp", "routes", "dns", "mapping" },
            hint: GatewayHint + L.T("core.tunnelPresets.hint.pasteOvpn"), location: TunnelLocation.Gateway),
        new TunnelPreset("gw-script", L.T("core.tunnelPresets.name.gwScript"), TunnelType.Script, null,
            new[] { "gateway", "server", "user", "password", "extra", "psk", "commands", "otp", "routes", "dns", "mapping" },
            L.T("core.tunnelPresets.extra.parameter"),
            hint: GatewayHint + L.T("core.tunnelPresets.hint.gwScript"), location: TunnelLocation.Gateway),
        new TunnelPreset("agent", L.T("core.tunnelPresets.name.agent"), TunnelType.Agent, null,
            new[] { "agent", "routes", "mapping" },
            hint: L.T("core.tunnelPresets.hint.agent"), location: TunnelLocation.Server),
        new TunnelPreset("win-sstp", L.T("core.tunnelPresets.name.winSstp"), TunnelType.WindowsVpnAuto, "Sstp",
            new[] { "server", "user", "password", "otp", "routes" },
            hint: L.T("core.tunnelPresets.hint.winSstp"), location: TunnelLocation.Server),
        new TunnelPreset("win-ikev2", L.T("core.tunnelPresets.name.winIkev2"), TunnelType.WindowsVpnAuto, "Ikev2",
            new[] { "server", "user", "password", "otp", "routes" }, location: TunnelLocation.Server),
        new TunnelPreset("win-l2tp", L.T("core.tunnelPresets.name.winL2tp"), TunnelType.WindowsVpnAuto, "L2tp",
            new[] { "server", "user", "password", "psk", "otp", "routes" }, location: TunnelLocation.Server),
        new TunnelPreset("win-pptp", L.T("core.tunnelPresets.name.winPptp"), TunnelType.WindowsVpnAuto, "Pptp",
            new[] { "server", "user", "password", "otp", "routes" }, location: TunnelLocation.Server),
        new TunnelPreset("win-auto", L.T("core.tunnelPresets.name.winAuto"), TunnelType.WindowsVpnAuto, "Automatic",
            new[] { "server", "user", "password", "psk", "otp", "routes" }, location: TunnelLocation.Server),
        new TunnelPreset("win-entry", L.T("core.tunnelPresets.name.winEntry"), TunnelType.WindowsVpn, null,
            new[] { "entry", "user", "password", "otp", "routes" },
            hint: L.T("core.tunnelPresets.hint.winEntry"), location: TunnelLocation.Server),
        new TunnelPreset("wireguard", "WireGuard", TunnelType.WireGuard, null,
            new[] { "config", "exe", "routes" },
            hint: L.T("core.tunnelPresets.hint.wireguard"), location: TunnelLocation.Server),
        new TunnelPreset("openvpn", L.T("core.tunnelPresets.name.openvpn"), TunnelType.OpenVpn, null,
            new[] { "config", "user", "password", "exe", "otp", "routes" },
            hint: L.T("core.tunnelPresets.hint.openvpn"), location: TunnelLocation.Server),
        new TunnelPreset("oc-anyconnect", "Cisco AnyConnect / Secure Client (OpenConnect)", TunnelType.OpenConnect, "anyconnect",
            new[] { "server", "user", "password", "extra", "cert", "servercert", "exe", "otp", "routes" },
            L.T("core.tunnelPresets.extra.group"), location: TunnelLocation.Server),
        new TunnelPreset("oc-gp", "Palo Alto GlobalProtect (OpenConnect)", TunnelType.OpenConnect, "gp",
            new[] { "server", "user", "password", "extra", "cert", "servercert", "exe", "otp", "routes" },
            L.T("core.tunnelPresets.extra.gpGateway"),
            hint: L.T("core.tunnelPresets.hint.ocGp"), location: TunnelLocation.Server),
        new TunnelPreset("oc-gp-cert", L.T("core.tunnelPresets.name.ocGpCert"), TunnelType.OpenConnect, "gp",
            new[] { "server", "user", "cert", "servercert", "extra", "exe", "otp", "routes" },
            L.T("core.tunnelPresets.extra.gpGateway"),
            hint: L.T("core.tunnelPresets.hint.ocGpCert"), location: TunnelLocation.Server),
        new TunnelPreset("oc-pulse", "Ivanti / Pulse Secure (OpenConnect)", TunnelType.OpenConnect, "pulse",
            new[] { "server", "user", "password", "extra", "cert", "servercert", "exe", "otp", "routes" },
            "Realm (authgroup)", location: TunnelLocation.Server),
        new TunnelPreset("oc-fortinet", "Fortinet SSL VPN (OpenConnect)", TunnelType.OpenConnect, "fortinet",
            new[] { "server", "user", "password", "extra", "cert", "servercert", "exe", "otp", "routes" },
            "Realm (authgroup)", location: TunnelLocation.Server),
        new TunnelPreset("oc-f5", "F5 BIG-IP (OpenConnect)", TunnelType.OpenConnect, "f5",
            new[] { "server", "user", "password", "cert", "servercert", "exe", "otp", "routes" },
            location: TunnelLocation.Server),
        new TunnelPreset("oc-nc", "Juniper Network Connect (OpenConnect)", TunnelType.OpenConnect, "nc",
            new[] { "server", "user", "password", "extra", "exe", "otp", "routes" },
            "Realm (authgroup)", location: TunnelLocation.Server),
        new TunnelPreset("oc-array", "Array Networks (OpenConnect)", TunnelType.OpenConnect, "array",
            new[] { "server", "user", "password", "exe", "otp", "routes" }, location: TunnelLocation.Server),
        new TunnelPreset("fortissl", "FortiClient SSL VPN", TunnelType.Script, null,
            new[] { "server", "user", "password", "commands", "otp", "routes" },
            startCommand: "$exe = 'C:\\Program Files\\Fortinet\\FortiClient\\FortiSSLVPNclient.exe'\r\nStart-Process $exe -ArgumentList 'connect','-h',$env:RCM_SERVER,'-u',\"$($env:RCM_USER):$($env:RCM_PASSWORD)\",'-i','-q','-m' -WindowStyle Hidden\r\nStart-Sleep 15",
            stopCommand: "& 'C:\\Program Files\\Fortinet\\FortiClient\\FortiSSLVPNclient.exe' disconnect",
            hint: L.T("core.tunnelPresets.hint.hostPort") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("cisco-vpncli", "Cisco Secure Client / AnyConnect (vpncli)", TunnelType.Script, null,
            new[] { "server", "user", "password", "commands", "otp", "routes" },
            startCommand: "$exe = @('C:\\Program Files (x86)\\Cisco\\Cisco Secure Client\\vpncli.exe', 'C:\\Program Files (x86)\\Cisco\\Cisco AnyConnect Secure Mobility Client\\vpncli.exe') | Where-Object { Test-Path $_ } | Select-Object -First 1\r\n\"connect $env:RCM_SERVER`n$env:RCM_USER`n$env:RCM_PASSWORD`ny`n\" | & $exe -s\r\nif ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }",
            stopCommand: "$exe = @('C:\\Program Files (x86)\\Cisco\\Cisco Secure Client\\vpncli.exe', 'C:\\Program Files (x86)\\Cisco\\Cisco AnyConnect Secure Mobility Client\\vpncli.exe') | Where-Object { Test-Path $_ } | Select-Object -First 1\r\n& $exe disconnect",
            hint: L.T("core.tunnelPresets.hint.ciscoOneTunnel") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("sonicwall", "SonicWall NetExtender", TunnelType.Script, null,
            new[] { "server", "user", "password", "extra", "commands", "otp", "routes" },
            L.T("core.tunnelPresets.extra.domain"),
            startCommand: "$exe = @('C:\\Program Files (x86)\\SonicWall\\SSL-VPN\\NetExtender\\NECLI.exe', 'C:\\Program Files\\SonicWall\\SSL-VPN\\NetExtender\\NECLI.exe') | Where-Object { Test-Path $_ } | Select-Object -First 1\r\n& $exe connect -s $env:RCM_SERVER -u $env:RCM_USER -p $env:RCM_PASSWORD -d $env:RCM_EXTRA",
            stopCommand: "$exe = @('C:\\Program Files (x86)\\SonicWall\\SSL-VPN\\NetExtender\\NECLI.exe', 'C:\\Program Files\\SonicWall\\SSL-VPN\\NetExtender\\NECLI.exe') | Where-Object { Test-Path $_ } | Select-Object -First 1\r\n& $exe disconnect",
            hint: Env, location: TunnelLocation.Server),
        new TunnelPreset("checkpoint", "Check Point Endpoint Security VPN (trac)", TunnelType.Script, null,
            new[] { "server", "user", "password", "commands", "otp", "routes" },
            startCommand: "& 'C:\\Program Files (x86)\\CheckPoint\\Endpoint Connect\\trac.exe' connect -s $env:RCM_SERVER -u $env:RCM_USER -p $env:RCM_PASSWORD",
            stopCommand: "& 'C:\\Program Files (x86)\\CheckPoint\\Endpoint Connect\\trac.exe' disconnect",
            hint: L.T("core.tunnelPresets.hint.checkpointSite") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("pulselauncher", "Ivanti Secure Access / Pulse (pulselauncher)", TunnelType.Script, null,
            new[] { "server", "user", "password", "extra", "commands", "otp", "routes" }, "Realm",
            startCommand: "& 'C:\\Program Files (x86)\\Common Files\\Pulse Secure\\Integration\\pulselauncher.exe' -url $env:RCM_SERVER -u $env:RCM_USER -p $env:RCM_PASSWORD -r $env:RCM_EXTRA",
            stopCommand: "& 'C:\\Program Files (x86)\\Common Files\\Pulse Secure\\Integration\\pulselauncher.exe' -stop",
            hint: L.T("core.tunnelPresets.hint.pulseUrl") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("sophos", "Sophos Connect (sccli)", TunnelType.Script, null,
            new[] { "extra", "user", "password", "commands", "otp", "routes" }, L.T("core.tunnelPresets.extra.importedConnection"),
            startCommand: "& 'C:\\Program Files (x86)\\Sophos\\Connect\\sccli.exe' enable -n $env:RCM_EXTRA -u $env:RCM_USER -p $env:RCM_PASSWORD",
            stopCommand: "& 'C:\\Program Files (x86)\\Sophos\\Connect\\sccli.exe' disable -n $env:RCM_EXTRA",
            hint: L.T("core.tunnelPresets.hint.sophos") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("watchguard", "WatchGuard Mobile VPN with SSL", TunnelType.Script, null,
            new[] { "server", "user", "password", "commands", "otp", "routes" },
            startCommand: "Start-Process 'C:\\Program Files (x86)\\WatchGuard\\WatchGuard Mobile VPN with SSL\\wgsslvpnc.exe' -ArgumentList '/connection',$env:RCM_SERVER,'/username',$env:RCM_USER,'/password',$env:RCM_PASSWORD -WindowStyle Hidden\r\nStart-Sleep 15",
            stopCommand: "Stop-Process -Name wgsslvpnc -Force -ErrorAction SilentlyContinue",
            hint: Env, location: TunnelLocation.Server),
        new TunnelPreset("softether", "SoftEther VPN Client (vpncmd)", TunnelType.Script, null,
            new[] { "extra", "commands", "routes" }, L.T("core.tunnelPresets.extra.configuredAccount"),
            startCommand: "& 'C:\\Program Files\\SoftEther VPN Client\\vpncmd_x64.exe' localhost /CLIENT /CMD AccountConnect $env:RCM_EXTRA",
            stopCommand: "& 'C:\\Program Files\\SoftEther VPN Client\\vpncmd_x64.exe' localhost /CLIENT /CMD AccountDisconnect $env:RCM_EXTRA",
            hint: L.T("core.tunnelPresets.hint.softether") + " " + Env, location: TunnelLocation.Server),
        new TunnelPreset("script", L.T("core.tunnelPresets.name.script"), TunnelType.Script, null,
            new[] { "server", "user", "password", "extra", "commands", "otp", "routes", "mapping" },
            L.T("core.tunnelPresets.extra.parameter"),
            hint: L.T("core.tunnelPresets.hint.script") + " " + Env, location: TunnelLocation.Server),
    };

    /// <summary>
    /// Searches All in array order and returns the first preset whose Key equals key by ordinal,
    /// case-sensitive comparison. A null key, or any key not in the list, gives null.
    /// </summary>
    public static TunnelPreset? Find(string? key) => All.FirstOrDefault(p => p.Key == key);

    /// <summary>
    /// Kind information: the preset name, or the tunnel type when no preset matches.
    /// For gateway presets KindName strips the prefix before " – ".
    /// </summary>
    public static string DisplayName(TunnelDefinition tunnel) =>
        Find(tunnel.Preset)?.Name ?? tunnel.Type.ToString();

    /// <summary>
    /// Short kind label: for a gateway preset whose name contains " – " after its first character,
    /// the text after that separator; otherwise the DisplayName. Example: a gateway preset named
    /// "Gateway – IPsec" gives "IPsec", while a server preset with the same name keeps the whole
    /// name.
    /// </summary>
    public static string KindName(TunnelDefinition tunnel)
    {
        // DisplayName returns the preset's name, or tunnel.Type.ToString() when Find returns null,
        // so a tunnel without a known preset gets the enum member name.
        var full = DisplayName(tunnel);
        // Ordinal search for space, en dash, space. The result is -1 when the separator is absent
        // and 0 when the name starts with it; the cut > 0 test below leaves the name whole in both
        // cases.
        var cut = full.IndexOf(" – ", StringComparison.Ordinal);
        // Adding 3 skips the three separator characters. Find runs a second time here. For a null
        // preset the Location comparison is false, so a fallback type name is returned unchanged
        // even if it happened to contain the separator.
        return Find(tunnel.Preset)?.Location == TunnelLocation.Gateway && cut > 0
            ? full[(cut + 3)..]
            : full;
    }
}
