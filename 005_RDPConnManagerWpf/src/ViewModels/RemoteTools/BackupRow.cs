using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Wpf.ViewModels.RemoteTools;

/// <summary>
/// Zeile fuer die Anzeige des Backup-Status.
/// </summary>
public sealed record BackupRow(
    string Source,
    string Name,
    string LastSuccess,
    string Result,
    string Age,
    string StateText,
    BackupState State,
    string Details);
