using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.UI;

/// <summary>
/// The selectable accent colors from the <c>core.styles.*</c> palette. Each <see cref="Style"/> has its
/// display <see cref="Style.Name"/> in the active language, the <c>Light</c> shade used in light mode, the
/// <c>Dark</c> one used in dark mode, and the lowercase <c>Key</c> that settings store.
/// </summary>
internal static class AppStyles
{
    // The palette is language-neutral; only the display names are translated.
    public sealed record Style(string Key, string NameKey, Color Light, Color Dark)
    {
        /// <summary>
        /// The display name is looked up on each read, so it follows a change of language without
        /// rebuilding the palette.
        /// </summary>
        public string Name => L.T(NameKey);
    }

    /// <summary>The accent palette. Each entry pairs a darker variant for light mode with a lighter one for dark mode.</summary>
    public static readonly Style[] All =
    [
        new("blue",   "core.styles.blue",   Color.FromArgb(37, 99, 235),  Color.FromArgb(96, 165, 250)),
        new("indigo", "core.styles.indigo", Color.FromArgb(79, 70, 229),  Color.FromArgb(129, 140, 248)),
        new("teal",   "core.styles.teal",   Color.FromArgb(13, 148, 136), Color.FromArgb(45, 212, 191)),
        new("green",  "core.styles.green",  Color.FromArgb(22, 163, 74),  Color.FromArgb(74, 222, 128)),
        new("violet", "core.styles.violet", Color.FromArgb(147, 51, 234), Color.FromArgb(192, 132, 252)),
        new("rose",   "core.styles.rose",   Color.FromArgb(225, 29, 72),  Color.FromArgb(251, 113, 133)),
        new("amber",  "core.styles.amber",  Color.FromArgb(217, 119, 6),  Color.FromArgb(251, 191, 36)),
        new("slate",  "core.styles.slate",  Color.FromArgb(71, 85, 105),  Color.FromArgb(148, 163, 184)),
    ];

    /// <summary>
    /// An unknown or empty key falls back to the first entry, blue, so a stale stored setting still
    /// yields a valid accent.
    /// </summary>
    public static Style Find(string key) => All.FirstOrDefault(s => s.Key == key) ?? All[0];

    /// <summary>
    /// Dark mode takes the lighter shade and light mode the darker one, keeping the accent readable
    /// against either background.
    /// </summary>
    public static Color AccentFor(string key, bool dark) => dark ? Find(key).Dark : Find(key).Light;
}

/// <summary>
/// A node's visual marker: an icon <see cref="Icon.Glyph"/> drawn in one of the preset <see cref="Colors"/>.
/// </summary>
internal static class NodeIconCatalog
{
    public sealed record Icon(string Key, string NameKey, string Glyph)
    {
        public string Name => L.T(NameKey);
    }

    public sealed record Swatch(string Key, string NameKey, Color Color)
    {
        public string Name => L.T(NameKey);
    }

    // "Segoe MDL2 Assets" glyphs; the NameKeys give their display labels.
    public static readonly Icon[] Icons =
    [
        new("desktop",    "core.icons.desktop",     "\uE7F4"),
        new("laptop",     "core.icons.laptop",      "\uE7F8"),
        new("server",     "core.icons.server",      "\uEDA2"),
        new("cloud",      "core.icons.cloud",       "\uE753"),
        new("network",    "core.icons.network",     "\uE968"),
        new("wifi",       "core.icons.wifi",        "\uE701"),
        new("shield",     "core.icons.shield",      "\uEA18"),
        new("lock",       "core.icons.lock",        "\uE72E"),
        new("key",        "core.icons.key",         "\uE8D7"),
        new("globe",      "core.icons.globe",       "\uE774"),
        new("mail",       "core.icons.mail",        "\uE715"),
        new("print",      "core.icons.print",       "\uE749"),
        new("camera",     "core.icons.camera",      "\uE722"),
        new("phone",      "core.icons.phone",       "\uE717"),
        new("mobile",     "core.icons.mobile",      "\uE8EA"),
        new("code",       "core.icons.code",        "\uE943"),
        new("chart",      "core.icons.chart",       "\uE9D2"),
        new("calculator", "core.icons.calculator",  "\uE8EF"),
        new("bank",       "core.icons.bank",        "\uE825"),
        new("shop",       "core.icons.shop",        "\uE719"),
        new("home",       "core.icons.home",        "\uE80F"),
        new("building",   "core.icons.building",    "\uE731"),
        new("people",     "core.icons.people",      "\uE716"),
        new("repair",     "core.icons.repair",      "\uE90F"),
        new("settings",   "core.icons.settings",    "\uE713"),
        new("star",       "core.icons.star",        "\uE734"),
        new("heart",      "core.icons.heart",       "\uEB51"),
        new("warning",    "core.icons.warning",     "\uE7BA"),
        new("lightbulb",  "core.icons.lightbulb",   "\uEA80"),
        new("education",  "core.icons.education",   "\uE7BE"),
        new("car",        "core.icons.car",         "\uE804"),
        new("game",       "core.icons.game",        "\uE7FC"),
    ];

    /// <summary>
    /// Keys are matched exactly and in this order, and the first entry doubles as the default, so
    /// reordering changes the fallback colour.
    /// </summary>
    public static readonly Swatch[] Colors =
    [
        new("blue",   "core.colors.blue",   Color.FromArgb(37, 99, 235)),
        new("indigo", "core.colors.indigo", Color.FromArgb(79, 70, 229)),
        new("violet", "core.colors.violet", Color.FromArgb(147, 51, 234)),
        new("pink",   "core.colors.pink",   Color.FromArgb(219, 39, 119)),
        new("red",    "core.colors.red",    Color.FromArgb(220, 38, 38)),
        new("orange", "core.colors.orange", Color.FromArgb(234, 88, 12)),
        new("amber",  "core.colors.amber",  Color.FromArgb(217, 119, 6)),
        new("green",  "core.colors.green",  Color.FromArgb(22, 163, 74)),
        new("teal",   "core.colors.teal",   Color.FromArgb(13, 148, 136)),
        new("cyan",   "core.colors.cyan",   Color.FromArgb(8, 145, 178)),
        new("slate",  "core.colors.slate",  Color.FromArgb(71, 85, 105)),
        new("brown",  "core.colors.brown",  Color.FromArgb(146, 64, 14)),
    ];

    /// <summary>
    /// Unlike the colour lookup this has no fallback: an unknown or null key gives null, and
    /// callers must handle a node with no icon.
    /// </summary>
    public static Icon? FindIcon(string? key) => Icons.FirstOrDefault(i => i.Key == key);

    /// <summary>
    /// An unknown or null key falls back to the first swatch, blue, so a node always gets a colour.
    /// </summary>
    public static Color ColorFor(string? key) => Colors.FirstOrDefault(c => c.Key == key)?.Color ?? Colors[0].Color;
}

/// <summary>
/// Shared editor for the folder and connection node properties: both edit one <see cref="ConnectionNode"/>
/// and share their name, credentials and information blocks — this is that shared part, with each
/// node type adding its own remaining properties on top.
/// </summary>
/// <remarks>
/// <see cref="PropertyGrid"/> sorts categories alphabetically, so the leading tabs order them: more tabs
/// sort first, giving general, credentials, gateway and then information.
/// </remarks>
public abstract class NodePropertiesBase
{
    /// <summary>The fixed mask the password property shows; typing anything else into it changes the password.</summary>
    protected const string PasswordMask = "••••••••";

    protected NodePropertiesBase(ConnectionNode node, CryptoService crypto, NodeTree tree)
    {
        Node = node;
        Crypto = crypto;
        Tree = tree;
    }

    protected ConnectionNode Node { get; }

    protected CryptoService Crypto { get; }

    /// <summary>The tree, used to show a node's path and to walk its subtree (e.g. the folder's connection count).</summary>
    protected NodeTree Tree { get; }

    /// <summary>
    /// Six leading tabs sort this category ahead of the credentials (five), gateway (one) and
    /// information (none) categories.
    /// </summary>
    [Category("\t\t\t\t\t\tOgólne")]
    [LocalizedDisplayName("core.props.name")]
    [LocalizedDescription("core.props.nameDesc")]
    public string Name
    {
        get => Node.Name;
        // A blank or whitespace-only entry keeps the current name, so a node can never be left
        // unnamed; other entries are stored trimmed, e.g. "  srv01 " becomes "srv01".
        set => Node.Name = string.IsNullOrWhiteSpace(value) ? Node.Name : value.Trim();
    }

    [Category("\t\t\t\t\tPoświadczenia")]
    [LocalizedDisplayName("core.props.username")]
    public string Username
    {
        get => Node.Username;
        set => Node.Username = Clean(value);
    }

    [Category("\t\t\t\t\tPoświadczenia")]
    [LocalizedDisplayName("core.props.domain")]
    public string Domain
    {
        get => Node.Domain;
        set => Node.Domain = Clean(value);
    }

    /// <summary>"A password is saved" indicator — the secret itself is stored encrypted and is not re-shown.</summary>
    [Category("\t\t\t\t\tPoświadczenia")]
    [LocalizedDisplayName("core.props.password")]
    [PasswordPropertyText(true)]
    [LocalizedDescription("core.props.passwordDesc")]
    public string Password
    {
        // Anything non-empty shows the mask.
        get => string.IsNullOrEmpty(Node.PasswordEnc) ? "" : PasswordMask;
        set
        {
            // The grid hands the mask back unchanged when the user leaves the field untouched;
            // re-encrypting it would overwrite the real password with the mask text. A password
            // that is literally the mask therefore cannot be set.
            if (value == PasswordMask)
            {
                return;
            }

            // Invisible characters are stripped before encrypting, so a pasted password carrying
            // such characters stores only its visible text. The stored value comes from
            // EncryptOrNull.
            Node.PasswordEnc = Crypto.EncryptOrNull(CredentialText.StripInvisible(value));
        }
    }

    /// <summary>
    /// The path is computed from the tree on every read and never stored, so it follows moves of
    /// the node.
    /// </summary>
    [Category("Informacje")]
    [LocalizedDisplayName("core.props.path")]
    [ReadOnly(true)]
    public string PathText => Tree.PathOf(Node);

    [Category("Informacje")]
    [LocalizedDisplayName("core.props.lastModified")]
    [ReadOnly(true)]
    public string LastModified
    {
        get
        {
            // An empty or unparsable timestamp shows an empty string instead of failing.
            // RoundtripKind keeps a UTC marker, so ToLocalTime converts it; e.g.
            // "2024-03-01T10:00:00Z" viewed at UTC+1 shows "2024-03-01 11:00" followed by the
            // author in parentheses.
            var at = string.IsNullOrEmpty(Node.ModifiedAt)
                || !DateTime.TryParse(Node.ModifiedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? ""
                    : $"{parsed.ToLocalTime():yyyy-MM-dd HH:mm} ({Node.ModifiedBy})";

            return at;
        }
    }

    /// <summary>
    /// Username, domain and the gateway host, user and domain all pass through the same credential
    /// cleaning, so they stay consistent with one another.
    /// </summary>
    protected static string? Clean(string? value) => CredentialText.Clean(value);
}

/// <summary>
/// The gateway settings shared by the folder and connection editors — whether a <see cref="ConnectionNode"/>
/// goes through the remote desktop gateway, on what host and with which credentials. They are stored in the
/// node's <see cref="RdpSettings"/>.
/// </summary>
public abstract class GatewayPropertiesBase : NodePropertiesBase
{
    protected GatewayPropertiesBase(ConnectionNode node, CryptoService crypto, NodeTree tree)
        : base(node, crypto, tree)
    {
    }

    /// <summary>The node's settings, which hold the gateway values.</summary>
    private RdpSettings GatewaySettings => Node.Settings;

    /// <summary>
    /// One leading tab places the gateway category after general and credentials and before
    /// information.
    /// </summary>
    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewayUsage")]
    [LocalizedDescription("core.props.gatewayUsageDesc")]
    public GatewayUsage GatewayUsage
    {
        get => GatewaySettings.GatewayUsage;
        set => GatewaySettings.GatewayUsage = value;
    }

    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewayHost")]
    [LocalizedDescription("core.props.gatewayHostDesc")]
    public string GatewayHost
    {
        get => GatewaySettings.GatewayHost;
        set => GatewaySettings.GatewayHost = Clean(value);
    }

    /// <remarks>
    /// Typed as <see cref="bool"/> yet shown with a yes/no dropdown through <see cref="YesNoConverter"/>.
    /// </remarks>
    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewaySame")]
    [TypeConverter(typeof(YesNoConverter))]
    [LocalizedDescription("core.props.gatewaySameDesc")]
    public bool GatewayUseSameCredentials
    {
        get => GatewaySettings.GatewayUseSameCredentials;
        set => GatewaySettings.GatewayUseSameCredentials = value;
    }

    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewayUser")]
    public string GatewayUsername
    {
        get => GatewaySettings.GatewayUsername;
        set => GatewaySettings.GatewayUsername = Clean(value);
    }

    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewayDomain")]
    public string GatewayDomain
    {
        get => GatewaySettings.GatewayDomain;
        set => GatewaySettings.GatewayDomain = Clean(value);
    }

    /// <summary>"A password is saved" indicator — the secret itself is stored encrypted and is not re-shown.</summary>
    [Category("\tBrama usług pulpitu zdalnego")]
    [LocalizedDisplayName("core.props.gatewayPassword")]
    [PasswordPropertyText(true)]
    [LocalizedDescription("core.props.gatewayPasswordDesc")]
    public string GatewayPassword
    {
        get => string.IsNullOrEmpty(GatewaySettings.GatewayPasswordEnc) ? "" : PasswordMask;
        set
        {
            // As with the node password, the mask coming back means the gateway secret was left as
            // is and must not be replaced by the mask text.
            if (value == PasswordMask)
            {
                return;
            }

            // The gateway password is stored in the node's settings, apart from the node's own
            // PasswordEnc, so the two secrets are set and cleared independently.
            GatewaySettings.GatewayPasswordEnc = Crypto.EncryptOrNull(CredentialText.StripInvisible(value));
        }
    }
}

/// <summary>
/// Shown in the property grid when a folder node is selected: the shared name, credential and gateway
/// properties plus the folder's connection count and a hint on credential inheritance.
/// </summary>
[DefaultProperty(nameof(Name))]
public sealed class FolderProperties : GatewayPropertiesBase
{
    public FolderProperties(ConnectionNode node, CryptoService crypto, NodeTree tree)
        : base(node, crypto, tree)
    {
    }

    [Category("Informacje")]
    [LocalizedDisplayName("core.props.connectionCount")]
    [ReadOnly(true)]
    [LocalizedDescription("core.props.connectionCountDesc")]
    public int ConnectionCount => Tree.DescendantsAndSelf(Node).Count(n => !n.IsFolder);

    /// <remarks>
    /// A read-only hint in the credentials block on how the folder's credentials are inherited.
    /// </remarks>
    [Category("\t\t\t\t\tPoświadczenia")]
    [LocalizedDisplayName("core.props.notes")]
    [ReadOnly(true)]
    public string CredentialsHint => L.T("core.props.inheritHint");
}

/// <summary>
/// Source for the credential share dropdown: offers the edited instance's choices when it is an
/// <see cref="ICredentialChoices"/>, otherwise only the own-credentials choice.
/// </summary>
public sealed class SharedCredentialChoiceConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    /// <summary>
    /// Exclusive values make the grid accept only listed entries, so free text cannot be typed into
    /// the dropdown.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;

    /// <summary>
    /// With no context, or when the edited object does not offer choices, the dropdown still has a
    /// single own-credentials entry, so it is never empty.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context) =>
        new(context?.Instance is ICredentialChoices choices
            ? choices.CredentialChoices.ToArray()
            : [ConnectionProperties.OwnCredentialsChoice]);
}
