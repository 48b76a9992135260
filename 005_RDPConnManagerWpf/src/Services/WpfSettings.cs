using System.IO;
using System.Text.Json;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.Services.Sounds;

namespace RDPConnManager.Wpf.Services;

/// <summary>UI-side memory kept inside WPF (Roaming) – visual parameters and
/// the positions below the tree, explicitly WITHOUT connection stuff (data,
/// conn.json and favorites are untouched).</summary>
public sealed class WpfSettings
{
    /// <summary>
    /// The file sits beside the connection data in the shared config directory but is a separate
    /// file, so a corrupt or deleted UI file never touches connections.
    /// </summary>
    private static string FilePath =>
        Path.Combine(AppConfig.ConfigDirectory, "wpf-ui.json");

    public string? Theme { get; set; }
    public string? Accent { get; set; }
    public double[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; }
    public double LeftPanelWidth { get; set; }
    public double LeftSplitRatio { get; set; }
    public int DetailTab { get; set; }
    public bool DetailsUnderTree { get; set; }
    public string? SidebarMode { get; set; }
    public bool FavoritesPanelCollapsed { get; set; }
    public double FavoritesPanelHeight { get; set; }
    /// <summary>Small computer/server icons in the detail header (default on).</summary>
    public bool TreeStatusIcons { get; set; } = true;
    /// <summary>"N session(s)" under the header (default on, togglable in Settings).</summary>
    public bool KnowledgeHints { get; set; } = true;
    public string? CalendarView { get; set; }
    public double[]? CalendarBounds { get; set; }
    public bool CalendarMaximized { get; set; }
    /// <summary>Group ids whose events are hidden in the calendar (default: all visible).</summary>
    public List<string>? CalendarHidden { get; set; }
    /// <summary>Audio reminders/notifications for due events (default on).</summary>
    public bool CalendarReminders { get; set; } = true;
    /// <summary>Desktop popups + sound for new incoming SMS (default on).</summary>
    public bool SmsPopups { get; set; } = true;
    /// <summary>Login alerts: who started a session in MY room – global switch and per
    /// user mute list (ids). They fire after admission, only on this device, play a sound.</summary>
    public bool LoginAlerts { get; set; } = true;
    /// <summary>
    /// Off turns the direct link off for every station viewer; StationClient then connects over the
    /// relay only.
    /// </summary>
    public bool StationDirect { get; set; } = true;
    public List<string>? LoginAlertsMuted { get; set; }
    /// <summary>Is a user's alert on (global switch on and not muted).</summary>
    public bool LoginAlertFor(string userId) => LoginAlerts && !(LoginAlertsMuted?.Contains(userId) ?? false);
    public void SetLoginAlert(string userId, bool on)
    {
        // Removing every copy first keeps the mute list free of duplicates however often the
        // switch is toggled.
        LoginAlertsMuted ??= new();
        LoginAlertsMuted.RemoveAll(id => id == userId);
        if (!on)
            LoginAlertsMuted.Add(userId);
        // Each toggle writes the whole settings file at once.
        Save();
    }
    public AudioSettings Audio { get; set; } = new();
    public SoundSettings Sounds { get; set; } = new();

    /// <summary>
    /// Replaced only by Load; before Load runs, readers see defaults, so LoginAlerts and
    /// StationDirect read true.
    /// </summary>
    public static WpfSettings Current { get; private set; } = new();

    public static WpfSettings Load()
    {
        try
        {
            var path = FilePath;
            // With no file present, Current keeps whatever it already holds, defaults on first
            // start.
            if (File.Exists(path))
                Current = JsonSerializer.Deserialize<WpfSettings>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            ErrorLog.Write(nameof(WpfSettings) + ".Load", ex, "wpf-settings-load");
            // An unreadable or malformed file falls back to defaults rather than stopping startup;
            // the next Save overwrites it.
            Current = new();
        }
        return Current;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppConfig.ConfigDirectory);
            // The whole object is serialized, including the Audio and Sounds sections and the null
            // lists.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write(nameof(WpfSettings) + ".Save", ex, "wpf-settings-save");
        }
    }
}
