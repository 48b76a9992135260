/*
 * Copies a connection description onto an RDP ActiveX control through late-bound dynamic calls.
 * Apply sets the server and user, picks and clamps the desktop size, and then fills the advanced,
 * secured and transport settings objects. Most optional properties are set through Try, so a
 * property the control lacks or rejects is skipped and the remaining settings still get applied.
 * GetAdvancedSettings uses the newest advanced-settings interface it can read, and
 * SetGatewayCredentials splits a domain-qualified gateway user name.
 */
using System;
using System.Drawing;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

internal static class RdpConfigurator
{
    public static void Apply(dynamic ocx, RdpConnectInfo info, Size clientSize, Rectangle screenBounds)
    {
        var s = info.Settings;

        // ── Server / credentials ───────────────────────────────────────────────
        ocx.Server = info.Host;
        if (!string.IsNullOrWhiteSpace(info.Username)) ocx.UserName = info.Username;
        if (!string.IsNullOrWhiteSpace(info.EffectiveDomain)) ocx.Domain = info.EffectiveDomain;

        // ── Resolution ─────────────────────────────────────────────────────────
        var (w, h) = s.ScreenSize switch
        {
            ScreenSize.FullScreen => (screenBounds.Width, screenBounds.Height),
            ScreenSize.Custom => (s.Width, s.Height),
            _ => (clientSize.Width, clientSize.Height),
        };
        // Both sizes are clamped to 200..8192, so a 100-pixel client width is sent as 200 and a
        // custom width of 10000 as 8192.
        ocx.DesktopWidth = ClampDimension(w);
        ocx.DesktopHeight = ClampDimension(h);
        ocx.ColorDepth = (int)s.ColorDepth;

        // ── UI text ────────────────────────────────────────────────────────────
        Try(() => ocx.ConnectingText = L.F("core.rdpSession.connecting", ("name", info.Name)));
        Try(() => ocx.FullScreenTitle = info.Name);

        // ── Advanced settings ──────────────────────────────────────────────────
        var adv = GetAdvancedSettings(ocx);

        // The port and password are set without Try, so a failure here reaches the caller, unlike
        // the optional settings below.
        adv.RDPPort = info.Port;

        if (!string.IsNullOrEmpty(info.Password))
        {
            adv.ClearTextPassword = info.Password;
        }

        Try(() => adv.EnableCredSspSupport = s.EnableCredSsp);
        Try(() => adv.AuthenticationLevel = (uint)s.ServerAuthentication);
        Try(() => adv.SmartSizing = s.SmartSizing);
        Try(() => adv.RedirectClipboard = s.RedirectClipboard);
        Try(() => adv.RedirectDrives = s.RedirectDrives);
        Try(() => adv.RedirectPrinters = s.RedirectPrinters);
        Try(() => adv.RedirectSmartCards = s.RedirectSmartCards);
        Try(() => adv.RedirectPorts = s.RedirectPorts);
        Try(() => adv.ConnectToAdministerServer = s.AdminSession);
        Try(() => adv.EnableAutoReconnect = true);
        Try(() => adv.MaxReconnectAttempts = 5);
        Try(() => adv.DisplayConnectionBar = true);
        Try(() => adv.GrabFocusOnConnect = true);
        Try(() => adv.BitmapPersistence = 1);
        if (!string.IsNullOrWhiteSpace(s.LoadBalanceInfo))
            Try(() => adv.LoadBalanceInfo = s.LoadBalanceInfo);

        // ── SecuredSettings2: Audio + Keyboard ────────────────────────────────
        Try(() =>
        {
            // The whole block shares one Try, so if SecuredSettings2 cannot be read or one
            // assignment throws, the rest of this block is skipped. WorkDir is written only when a
            // StartProgram is also set.
            dynamic secured = ocx.SecuredSettings2;
            secured.AudioRedirectionMode = (int)s.Audio;
            secured.KeyboardHookMode = (int)s.KeyboardHook;
            if (!string.IsNullOrWhiteSpace(s.StartProgram))
            {
                secured.StartProgram = s.StartProgram;
                if (!string.IsNullOrWhiteSpace(s.WorkDir))
                    secured.WorkDir = s.WorkDir;
            }
        });

        // ── Gateway / TransportSettings2 ───────────────────────────────────────
        if (s.GatewayUsage != GatewayUsage.None && !string.IsNullOrWhiteSpace(s.GatewayHost))
        {
            Try(() =>
            {
                dynamic t = ocx.TransportSettings2;
                t.GatewayHostname = s.GatewayHost;
                t.GatewayUsageMethod = (uint)s.GatewayUsage;
                t.GatewayProfileUsageMethod = 1u;    // ExplicitSettings
                t.GatewayCredsSource = 0u;    // UserAndPassword
                // Sharing is 1 when the session credentials are reused and 0 otherwise.
                t.GatewayCredSharing = (uint)(s.GatewayUseSameCredentials ? 1 : 0);
                if (!s.GatewayUseSameCredentials && !string.IsNullOrWhiteSpace(s.GatewayUsername))
                {
                    // With sharing off, only an explicit gateway user is written. With sharing on,
                    // the session user, domain and password are reused. If the chosen user name is
                    // blank, no gateway credentials are set.
                    SetGatewayCredentials(t, s.GatewayUsername, s.GatewayDomain, info.GatewayPassword);
                }
                else if (s.GatewayUseSameCredentials && !string.IsNullOrWhiteSpace(info.Username))
                {
                    SetGatewayCredentials(t, info.Username, info.EffectiveDomain, info.Password);
                }
            });
        }

        // ── Fullscreen launch mode ─────────────────────────────────────────────
        if (s.ScreenSize == ScreenSize.FullScreen)
            Try(() => ocx.FullScreen = true);
    }

    private static void SetGatewayCredentials(dynamic transport, string username, string domain, string password)
    {
        var slashIdx = username.IndexOf('\\');
        if (slashIdx > 0 && slashIdx < username.Length - 1)
        {
            domain = username[..slashIdx];
            username = username[(slashIdx + 1)..];
        }

        transport.GatewayUsername = username;
        if (!string.IsNullOrWhiteSpace(domain))
            transport.GatewayDomain = domain;
        if (!string.IsNullOrEmpty(password))
            transport.GatewayPassword = password;
    }

    private static dynamic GetAdvancedSettings(dynamic ocx)
    {
        // Tries versions 9, 8 and 7 in turn and returns the first one that reads without throwing.
        // AdvancedSettings2 is the last fallback, and its exception, if any, reaches the caller.
        try { return ocx.AdvancedSettings9; } catch (Exception) { }
        try { return ocx.AdvancedSettings8; } catch (Exception) { }
        try { return ocx.AdvancedSettings7; } catch (Exception) { }
        return ocx.AdvancedSettings2;
    }

    private static int ClampDimension(int value) =>
        Math.Clamp(value, 200, 8192);

    private static void Try(Action action)
    {
        // Any exception from the action is discarded, so a failed setting leaves that property at
        // whatever value the control already holds.
        try { action(); } catch (Exception) { }
    }
}
