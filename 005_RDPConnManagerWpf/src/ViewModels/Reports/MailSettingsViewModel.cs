/*
 * Loads the mail settings from one stored JSON setting into editable fields for a dialog, then
 * validates them and writes them back on save. The constructor copies the loaded MailSettings into
 * string and bool backing fields. Save checks port and day count, copies the fields back into that
 * same MailSettings instance, encrypts the password only when a new one was typed, and serializes
 * the result. Input errors appear in Info and re-trigger a focus flag. Storage errors open an
 * error dialog instead.
 */
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// ViewModel der Mail-Einstellungen: die Werte liegen als JSON unter dem Schlüssel
/// «mail.settings», das Passwort wird verschlüsselt gespeichert. Eingabefehler
/// werden in der InfoBar gemeldet.
/// </summary>
public sealed class MailSettingsViewModel : WindowViewModel
{
    public const string SettingKey = "mail.settings";

    private readonly DatabaseSession _db;
    private readonly MailSettings _settings;

    private bool _enabled;
    private string _server;
    private string _port;
    private bool _useSsl;
    private string _user;
    private string _password = "";
    private string _from;
    private string _to;
    private string _days;
    private bool _focusPort;
    private bool _focusDays;

    private static string WindowTitle => L.T("reports.mail.settingsTitle");

    public MailSettingsViewModel(DatabaseSession db)
    {
        _db = db;
        // Save changes and re-serializes this same instance, so any property it does not assign
        // keeps the value that was loaded.
        _settings = LoadSettings(db);
        _enabled = _settings.Enabled;
        _server = _settings.Server;
        // Port and DaysAhead are held as text so invalid input can be typed. They are parsed only
        // in Save.
        _port = _settings.Port.ToString();
        _useSsl = _settings.UseSsl;
        _user = _settings.User ?? "";
        _from = _settings.From;
        _to = _settings.To;
        _days = _settings.DaysAhead.ToString();
        SaveCommand = new RelayCommand(Save);
    }

    /// <summary>Geladene Einstellungen (defekte JSON wird wie ein Erstlauf behandelt).</summary>
    public static MailSettings LoadSettings(DatabaseSession db)
    {
        // Any failure while reading or deserializing, such as malformed JSON, yields default
        // settings instead of an exception. A stored JSON null also falls back to defaults through
        // the ?? operator.
        try
        {
            var raw = db.Store.GetSetting(SettingKey);
            return raw == null
                ? new MailSettings()
                : System.Text.Json.JsonSerializer.Deserialize<MailSettings>(raw) ?? new MailSettings();
        }
        catch (Exception) { return new MailSettings(); }
    }

    public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
    public string Server { get => _server; set => Set(ref _server, value); }
    public string Port { get => _port; set => Set(ref _port, value); }
    public bool UseSsl { get => _useSsl; set => Set(ref _useSsl, value); }
    public string User { get => _user; set => Set(ref _user, value); }

    /// <summary>
    /// Klartext nur auf dem Weg vom/zum Dialog; gespeichert wird er verschlüsselt,
    /// sobald er geändert wird (leeres Feld = unverändert).
    /// </summary>
    public string Password
    {
        get => _password;
        // Null becomes an empty string, so length checks stay valid. ShowPasswordHint is re-raised
        // because it depends on the password length.
        set { if (Set(ref _password, value ?? "")) OnPropertyChanged(nameof(ShowPasswordHint)); }
    }

    /// <summary>Hinweis, solange ein Passwort gespeichert ist und kein neues eingegeben wurde.</summary>
    public bool ShowPasswordHint => _settings.PasswordEnc != null && _password.Length == 0;
    public string From { get => _from; set => Set(ref _from, value); }
    public string To { get => _to; set => Set(ref _to, value); }
    public string Days { get => _days; set => Set(ref _days, value); }

    public bool FocusPort { get => _focusPort; private set => Set(ref _focusPort, value); }
    public bool FocusDays { get => _focusDays; private set => Set(ref _focusDays, value); }

    /// <summary>InfoBar für Eingabefehler.</summary>
    public InfoBarState Info { get; } = new();

    public ICommand SaveCommand { get; }

    private void Save()
    {
        // The text is trimmed before parsing. " 8080 " passes, while "0", "70000" or "abc" show
        // the port error.
        if (!int.TryParse(_port.Trim(), out var port) || port is < 1 or > 65535)
        {
            Info.Show(InfoBarSeverity.Error, L.T("reports.mail.badPort"), L.T("reports.mail.badPortText"));
            // Setting false before true makes the flag change even when it was already true. This
            // lets the view react again on each failed save.
            FocusPort = false; FocusPort = true;
            return;
        }
        if (!int.TryParse(_days.Trim(), out var days) || days is < 1 or > 365)
        {
            Info.Show(InfoBarSeverity.Error, L.T("reports.mail.badDays"), L.T("reports.mail.badDaysText"));
            FocusDays = false; FocusDays = true;
            return;
        }

        _settings.Enabled = _enabled;
        _settings.Server = _server.Trim();
        _settings.Port = port;
        _settings.UseSsl = _useSsl;
        _settings.User = string.IsNullOrWhiteSpace(_user) ? null : _user.Trim();
        // An empty field leaves the existing PasswordEnc untouched, so a stored password cannot be
        // cleared from this dialog.
        if (_password.Length > 0) _settings.PasswordEnc = _db.Crypto.Encrypt(_password);
        _settings.From = _from.Trim();
        _settings.To = _to.Trim();
        _settings.DaysAhead = days;

        try
        {
            _db.Store.SetSetting(SettingKey, System.Text.Json.JsonSerializer.Serialize(_settings));
            // The dialog closes only after the write succeeded. On an exception it stays open with
            // the edited values.
            RequestClose(true);
        }
        catch (Exception ex) { Dialogs.Error(ex.Message, WindowTitle); }
    }
}
