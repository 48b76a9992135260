/*
 * Keeps a fixed, in-code table of the app's features and the logical package each belongs to, so
 * callers can look a feature up, show its translated name and group it. Each FeatureInfo pairs a
 * stable Id with a title language key, a free-text note of the code that implements it, and one of
 * seven package language keys declared as constants on FeatureCatalog. Title and Package are
 * expression-bodied, so they call L.T on every read instead of storing text, and a translated
 * value is fetched at the moment it is shown. Find walks All in declaration order with
 * FirstOrDefault, which this using brings in, and compares Ids with ordinal, case-sensitive string
 * equality. It returns null when nothing matches, including for a null id, since every Id is a
 * non-null literal; if two entries ever shared an Id, the earlier one would always be returned.
 */
using System.Linq;

namespace RDPConnManager.Wpf.Services;

/// <summary>Una función de la app (para perfiles de cliente y análisis de dependencias).</summary>
public sealed record FeatureInfo(string Id, string TitleKey, string WinFormsSource, string PackageKey)
{
    /// <summary>Título ya traducido (para mostrar al usuario).</summary>
    public string Title => L.T(TitleKey);

    /// <summary>Paquete ya traducido (para mostrar al usuario).</summary>
    public string Package => L.T(PackageKey);
}

/// <summary>
/// Catálogo centralizado de las funciones de la app (análogo a features.js del panel): único lugar
/// donde se mapean Id ↔ paquete lógico (A–R) y donde se conoce qué pieza de código implementa cada una.
/// Usado por el asistente de perfiles de cliente y por el análisis de dependencias del installer.
/// </summary>
public static class FeatureCatalog
{
    /// <summary>Nombres de los paquetes lógicos convencionales (claves de idioma, se traducen con L.T).</summary>
    public const string PackageA = "main.feature.package.a";
    /// <summary>
    /// Package B groups every vpn.* entry plus wizards.tunnel, so the guided tunnel wizard sits
    /// with the tunnel screens rather than with the other wizards, most of which use A. The Id
    /// prefix therefore does not decide the package: code that needs the package must read
    /// PackageKey and never parse the Id. Like the other constants these are const strings, so the
    /// value is copied into any assembly compiled against it, and such an assembly keeps the old
    /// value until it is rebuilt.
    /// </summary>
    public const string PackageB = "main.feature.package.b";
    /// <summary>
    /// Package C covers the security.* entries and rotation.policy, while rotation.overview goes to
    /// A, so two features sharing the rotation prefix land in different packages. Example:
    /// Find("rotation.policy") returns the entry whose PackageKey equals PackageC, and reading its
    /// Package property calls L.T with "main.feature.package.c" at that moment, so the text follows
    /// whatever language L.T resolves when it is read.
    /// </summary>
    public const string PackageC = "main.feature.package.c";
    /// <summary>
    /// Package D holds every reports.* entry, including reports.sql, reports.ssh and
    /// reports.shadow, whose title keys name sessions and terminals rather than reports, so the
    /// prefix groups them here even though their titles differ from the other report screens. The
    /// value is the key FeatureInfo.Package passes to L.T, so editing this string changes which
    /// translated text is looked up for all D entries at once.
    /// </summary>
    public const string PackageD = "main.feature.package.d";
    /// <summary>
    /// Package E takes the help.* entries other than help.messages, help.profile and help.team,
    /// plus knowledge.base, knowledge.hint and calendar.window. No per-package list is kept, so any
    /// count or listing of a package's features has to be computed over All; grouping All by
    /// PackageKey yields one group for each constant that at least one entry uses, in the order the
    /// groups first appear in the array.
    /// </summary>
    public const string PackageE = "main.feature.package.e";
    /// <summary>
    /// Package K collects messaging and people features drawn from several Id prefixes:
    /// admin.positions, help.messages, help.profile, help.team and sms.window. Example:
    /// Find("help.team") returns the entry with PackageKey equal to PackageK even though its Id
    /// starts with help like the E entries, and Find("admin.positions") likewise yields K while the
    /// rest of the admin entries in the catalog use A.
    /// </summary>
    public const string PackageK = "main.feature.package.k";
    /// <summary>
    /// Package R covers the remote.* entries, import.servers, both stations.* entries and
    /// wizards.station. Every entry in All uses one of these seven constants as its PackageKey; an
    /// entry given some other string would still compile and its Package would simply translate
    /// that string through L.T, so keeping the set of packages closed relies on each new entry
    /// referencing one of these constants.
    /// </summary>
    public const string PackageR = "main.feature.package.r";

    /// <summary>
    /// Lista cerrada de las funciones conocidas de la app. El `Id` es estable (se persiste en los
    /// perfiles de cliente serializados a JSON). Las que solo existen en la app AUTÓNOMA (WPF 5.x+,
    /// no la WinForms clásica) llevan su versión en `WinFormsSource`.
    /// </summary>
    public static readonly FeatureInfo[] All =
    [
        // ── administración / gestión ─────────────────────────────
        new("admin.manager",     "main.feature.manager",         @"UI\ManagerForm.cs, MainForm.Manager.cs",      PackageA),
        new("admin.users",       "main.feature.users",           @"UI\UsersForm.cs, AccessTreeControl.cs",        PackageA),
        new("admin.groups",      "main.feature.groups",          @"UI\GroupsForm.cs, MainForm.Groups.cs",         PackageA),
        new("admin.groups.new-with", "main.feature.groupsNewWith", @"UI\MainForm.Groups.cs (NewGroupWith)",      PackageA),
        new("admin.who-has-access",  "main.feature.whoHasAccess",  @"UI\MainForm.Groups.cs (ShowWhoHasAccess)",  PackageA),
        new("admin.positions",   "main.feature.positions",       @"UI\MessagesForm.cs (PositionsForm)",           PackageK),
        new("admin.audit",       "main.feature.audit",           @"UI\AuditForm.cs",                              PackageA),
        new("admin.access-grants",   "main.feature.accessGrants", @"UI\AccessGrantForm.cs, MainForm.AccessGrants.cs", PackageA),
        new("admin.gateways",    "main.feature.gateways",        @"UI\GatewaysForm.cs",                           PackageA),
        new("admin.alerts",      "main.feature.alerts",          @"UI\AlertSettingsForm.cs",                      PackageA),
        new("admin.backups",     "main.feature.backups",         @"UI\SecurityForms.cs (BackupsForm)",            PackageA),
        new("admin.backup-offsite", "main.feature.backupOffsite", @"UI\BackupOffsiteForm.cs",                     PackageA),
        new("admin.password-audit", "main.feature.passwordAudit", @"UI\SecurityForms.cs (PasswordAuditForm)",    PackageA),
        new("admin.feedback-list", "main.feature.feedbackList", @"UI\FeedbackForms.cs (FeedbackListForm)",        PackageA),
        new("admin.client-errors",   "main.feature.clientErrors",   "(WPF only)",                               PackageA),
        new("admin.api-diagnostics", "main.feature.apiDiagnostics", "(WPF only)",                               PackageA),
        new("admin.diagnostics",     "main.feature.diagnostics",    "(WPF only)",                               PackageA),

        // ── VPN / túneles ────────────────────────────────────────
        new("vpn.panel",         "main.feature.vpnPanel",        @"UI\VpnPanelForm.cs",                           PackageB),
        new("vpn.tunnel",        "main.feature.tunnelEdit",      @"UI\TunnelForm.cs",                             PackageB),
        new("vpn.clientnet",     "main.feature.clientNetworks",  "(WPF only)",                                    PackageB),
        new("vpn.clientnet.connect",    "main.feature.clientNetConnect",    "(WPF only)",                         PackageB),
        new("vpn.clientnet.disconnect", "main.feature.clientNetDisconnect", "(WPF only)",                         PackageB),
        new("vpn.tunnel.connect", "main.feature.tunnelConnect", @"UI\MainForm.TunnelActions.cs (ConnectTunnelOf)",    PackageB),
        new("vpn.tunnel.disconnect", "main.feature.tunnelDisconnect", @"UI\MainForm.TunnelActions.cs (DisconnectTunnelOf)", PackageB),
        new("vpn.tunnel.log",    "main.feature.tunnelLog",       @"UI\TunnelLogForm.cs",                          PackageB),
        new("vpn.tunnel.check", "main.feature.tunnelCheck", "(WPF only)", PackageB),
        new("vpn.tunnel.history", "main.feature.tunnelHistory", @"UI\TunnelHistoryForm.cs", PackageB),
        new("vpn.tunnel.import", "main.feature.tunnelImport", @"UI\TunnelImportForm.cs", PackageB),
        new("vpn.import.forti",  "main.feature.fortiImport",     @"UI\FortiClientImport.cs",                      PackageB),
        new("vpn.import.stormshield", "main.feature.stormshieldImport", @"UI\StormshieldImport.cs",               PackageB),
        new("vpn.agent",         "main.feature.agentInstall",    @"UI\GatewaysForm.cs (AgentInstallForm), MainForm.Tunnels.cs (ShowAgentFor)", PackageB),

        // ── seguridad (autenticador / 2FA / llaves) ──────────────
        new("security.authenticator",       "main.feature.authenticator",       @"UI\AuthenticatorForms.cs, MainForm.Authenticator.cs",  PackageC),
        new("security.authenticator.entry", "main.feature.authenticatorEntry",  @"UI\AuthenticatorForms.cs (AuthenticatorEntryForm)",    PackageC),
        new("security.totp",     "main.feature.totp",            @"UI\SecurityForms.cs (TotpForm)",                PackageC),
        new("security.keys",     "main.feature.securityKeys",    "WPF 5.4 (SecurityKeysWindow)",                   PackageC),
        new("security.qr",       "main.feature.qrReader",        @"UI\QrSecretReader.cs",                          PackageC),

        // ── informes y conexión (recordings / grabación / historial / sql) ─
        new("reports.monitor",   "main.feature.monitor",         @"UI\MonitorForm.cs",                             PackageD),
        new("reports.work",      "main.feature.workReport",      @"UI\ReportForms.cs (WorkReportForm)",            PackageD),
        new("reports.center",    "main.feature.reports",         "(WPF 4.2+, no WinForms equivalent)",             PackageD),
        new("reports.billing",   "main.feature.billing",         "(WPF 4.3+, no WinForms equivalent)",             PackageD),
        new("reports.expiring",  "main.feature.expiring",        @"UI\ReportForms.cs (ExpiringForm)",              PackageD),
        new("reports.mail",      "main.feature.mailSettings",    @"UI\ReportForms.cs (MailSettingsForm, ReminderMailer)", PackageD),
        new("reports.recordings", "main.feature.recordings",     @"UI\RecordingsForm.cs",                          PackageD),
        new("reports.recording",  "main.feature.recording",      @"UI\RecordingForm.cs",                           PackageD),
        new("reports.history",   "main.feature.history",         @"UI\HistoryForm.cs",                             PackageD),
        new("reports.sql",       "main.feature.sqlSession",      @"UI\MainForm.Sql.cs",                            PackageD),
        new("reports.ssh",       "main.feature.sshTerminal",     @"Rdp\ProtocolLauncher.cs",                       PackageD),
        new("reports.citrix",        "main.feature.citrixPortal",   "(WPF only)",                                   PackageD),
        new("reports.citrix-settings", "main.feature.citrixSettings", "(WPF only)",                                PackageD),
        new("reports.shadow",    "main.feature.shadow",          @"UI\SmallForms.cs (ShadowForm), MainForm.Features.cs", PackageD),
        new("reports.apply-settings", "main.feature.applySettings", @"UI\MainForm.Features.cs (ApplySettingsToSiblings)", PackageD),
        new("reports.import",    "main.feature.import",          @"UI\MainForm.Features.cs (Import)",              PackageD),

        // ── ayuda / mensajería / perfil / apariencia / ajustes / página de descargas ─
        new("help.about",        "main.feature.about",           @"UI\AboutForm.cs",                               PackageE),
        new("help.tutorial",     "main.feature.tutorial",        @"UI\TutorialForm.cs, Tutorials.cs, MainForm.Tutorial.cs", PackageE),
        new("help.sydanor",         "main.feature.sydanor",            @"UI\SydanorHelpForm.cs, MainForm.Sydanor.cs, GecosArt.cs", PackageE),
        new("help.feedback",     "main.feature.feedback",        @"UI\FeedbackForms.cs (FeedbackSubmitForm, ScreenshotEditorForm)", PackageE),
        new("help.messages",     "main.feature.messages",        @"UI\MessagesForm.cs, MainForm.Messages.cs",      PackageK),
        new("help.profile",      "main.feature.myProfile",       @"UI\MessagesForm.cs (MyProfileForm)",            PackageK),
        new("help.avatar",       "main.feature.avatar",          @"UI\AvatarForm.cs, MainForm.Avatars.cs",         PackageE),
        new("help.appearance",   "main.feature.appearance",      @"UI\AppearanceForms.cs (AppearanceForm)",        PackageE),
        new("help.icon-picker",  "main.feature.iconPicker",      @"UI\AppearanceForms.cs (IconPickerForm)",        PackageE),
        new("help.settings",     "main.feature.settings",        @"UI\SmallForms.cs (SettingsForm)",               PackageE),
        new("help.download-page", "main.feature.downloadPage", "(WPF 5.2+, no WinForms equivalent)",              PackageE),
        new("help.dashboard",    "main.feature.dashboard",       @"UI\Dashboard\*.cs",                             PackageE),
        new("help.team",         "main.feature.team",           "(WPF only, like the web panel #/team)",           PackageK),

        // ── remoto / inventario / wol / import ───────────────────
        new("remote.tools",      "main.feature.remoteTools",     "(WPF 5.0+)",                                    PackageR),
        new("remote.inventory.refresh", "main.feature.remoteInventoryRefresh", "(WPF 5.0+)",                      PackageR),
        new("remote.inventory",  "main.feature.remoteInventory", "(WPF 5.0+)",                                    PackageR),
        new("remote.wol",        "main.feature.remoteWake",      "(WPF 5.0+)",                                    PackageR),
        new("remote.inventory.auto", "main.feature.remoteInventoryAuto", "(WPF 5.0+)",                               PackageR),
        new("import.servers",    "main.feature.serverImport",    "(WPF 5.0+)",                                    PackageR),
        new("stations.manager",  "stations.feature.manager",     "(WPF 5.2+)",                                    PackageR),
        new("stations.session",  "stations.feature.session",     "(WPF 5.2+)",                                    PackageR),

        // ── conocimiento / documentación (5.4+) ──────────────────
        new("knowledge.base",    "knowledge.feature.base",       "(WPF 5.4+)",                                    PackageE),
        new("knowledge.hint",    "knowledge.feature.hint",       "(WPF 5.4+)",                                    PackageE),

        // ── asistentes guiados (5.4+) ────────────────────────────
        new("wizards.hub",       "wizards.feature.hub",          "(WPF 5.4+)",                                    PackageA),
        new("wizards.client",    "wizards.feature.client",       "(WPF 5.4+)",                                    PackageA),
        new("wizards.connection","wizards.feature.connection",   "(WPF 5.4+)",                                    PackageA),
        new("wizards.user",      "wizards.feature.user",         "(WPF 5.4+)",                                    PackageA),
        new("wizards.offboard",  "wizards.feature.offboard",     "(WPF 5.9.6+)",                                   PackageA),
        new("wizards.tunnel",    "wizards.feature.tunnel",       "(WPF 5.4+)",                                    PackageB),
        new("wizards.station",   "wizards.feature.station",      "(WPF 5.4+)",                                    PackageR),
        new("wizards.gateway",   "wizards.feature.gateway",      "(WPF 5.4+)",                                    PackageA),

        // ── calendario / SMS (5.8+, 6.1+) ────────────────────────
        new("calendar.window",   "calendar.feature.window",      "(WPF 5.8+)",                                    PackageE),
        new("sms.window",        "smsui.feature.window",         "(WPF 6.1+)",                                    PackageK),

        // ── Microsoft Entra ID (6.2+) ────────────────────────────
        new("admin.entra",       "entraui.feature.window",       "(WPF 6.2+)",                                    PackageA),

        // ── rotación / registros (6.2+) ──────────────────────────
        new("rotation.policy", "rotation.ui.menu", "(WPF 6.2+)", PackageC),
        new("rotation.overview", "rotation.ui.overview.title", "(WPF 6.2+)", PackageA),
        new("registers.certificates", "certs.feature.certificates", "(WPF 6.2+)", PackageA),
        new("registers.reviews", "certs.feature.reviews", "(WPF 6.2+)", PackageA),
    ];

    /// <summary>Busca una función por su Id persistido; null si ya no existe.</summary>
    public static FeatureInfo? Find(string id) => All.FirstOrDefault(f => f.Id == id);
}
