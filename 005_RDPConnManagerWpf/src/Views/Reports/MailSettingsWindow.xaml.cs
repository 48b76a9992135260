using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// Email Reports — the outgoing mail settings used to send reports.
/// </summary>
public partial class MailSettingsWindow : Window
{
    /// <summary>
    /// Key under which the mail settings are stored; public so other code can read or write the
    /// same entry.
    /// </summary>
    public const string SettingKey = "mail.settings";

    public MailSettingsWindow(DatabaseSession db)
    {
        InitializeComponent();

        // The fields and commands live in MailSettingsViewModel — this
        // partial keeps InitializeComponent and the public LoadSettings
        // entry point for external callers.
        ViewBinding.Bind(this, new MailSettingsViewModel(db));
    }

    /// <summary>
    /// Static so callers can read saved settings without opening the window.
    /// </summary>
    public static MailSettings LoadSettings(DatabaseSession db)
        => MailSettingsViewModel.LoadSettings(db);
}
