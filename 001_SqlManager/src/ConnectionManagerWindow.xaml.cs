/*
 * A WPF dialog that lets the user create, edit, duplicate, delete, test, export and import SQL
 * Server connection profiles, then hand one back to its caller. Profiles come from
 * ConnectionStore.Load into one list that the list box shows directly, and the editor writes every
 * field change straight into the selected profile. Passwords that are not stored in a profile live
 * in a name-keyed dictionary owned by the caller, so renames, copies and deletes must keep those
 * keys in step. Saving goes through SaveAll, which runs when the user saves, exports, connects or
 * closes the window. On Connect the window sets SelectedProfile and SelectedPassword and closes
 * with DialogResult true.
 */
using System.Windows.Media;

using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Menedżer połączeń – zarządza wszystkimi połączeniami i zwraca wybrane do otwarcia.</summary>
public partial class ConnectionManagerWindow : Window
{
    /// <summary>
    /// Set only by ConnectButton_Click; OnClosing reads a non-null value as a finished connect and
    /// skips its own save.
    /// </summary>
    public ConnectionProfile? SelectedProfile { get; private set; }
    public string? SelectedPassword { get; private set; }

    /// <summary>
    /// The same list instance is the list box's ItemsSource, so every add or remove needs
    /// Items.Refresh before the view shows it.
    /// </summary>
    private readonly List<ConnectionProfile> _profiles;
    /// <summary>
    /// Owned by the caller and changed in place, keyed by profile name, so entries outlive this
    /// window for the rest of the session.
    /// </summary>
    private readonly Dictionary<string, string> _sessionPasswords;   // hasła „tylko na sesje"
    /// <summary>
    /// The profile being edited, or null when nothing is selected; ProfilesList_SelectionChanged is
    /// the only place that sets it.
    /// </summary>
    private ConnectionProfile? _current;
    /// <summary>
    /// True while ShowProfile or a database list load writes to controls, so change handlers do not
    /// copy half-loaded values back into _current.
    /// </summary>
    private bool _loading;

    public ConnectionManagerWindow(Dictionary<string, string> sessionPasswords, string? selectName = null)
    {
        InitializeComponent();

        // Items follow Enum.GetValues order, and ShowProfile selects by (int)p.Env, so position
        // and numeric value agree only while the enum runs 0, 1, 2 and so on.
        EnvCombo.ItemsSource = Enum.GetValues<ConnectionEnv>()
            .Select(e => new EnvItem(e, EnvInfo.Label(e), EnvInfo.Brush(e))).ToList();

        _sessionPasswords = sessionPasswords;
        _profiles = ConnectionStore.Load();
        ProfilesList.ItemsSource = _profiles;
        // The name match is exact and case-sensitive and falls back to the first profile; setting
        // SelectedItem raises SelectionChanged, which fills _current and the editor.
        ProfilesList.SelectedItem = _profiles.FirstOrDefault(p => p.Name == selectName) ?? _profiles.FirstOrDefault();

        // An empty store starts with one new profile so the editor is usable at once.
        if (_profiles.Count == 0) NewButton_Click(this, new RoutedEventArgs());
        UpdateEditorEnabled();
    }

    // ─── lista ───────────────────────────────────────────────────────────────

    private void ProfilesList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing TestResult stops a test or export message from one profile appearing beside
        // another.
        _current = ProfilesList.SelectedItem as ConnectionProfile;
        TestResult.Text = "";
        ShowProfile();
        UpdateEditorEnabled();
    }

    private void ProfilesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    { if (ProfilesList.SelectedItem != null) ConnectButton_Click(this, new RoutedEventArgs()); }

    private void UpdateEditorEnabled() => EditorGrid.IsEnabled = _current != null;

    private void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var p = new ConnectionProfile();
        AddProfile(p);
        NameBox.Focus(); NameBox.SelectAll();
    }

    private void DuplicateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        var copy = _current.Clone();
        // The " (kopia)" suffix goes through UniqueName, so copying "Prod" twice gives "Prod
        // (kopia)" and then "Prod (kopia) 2".
        copy.Name = UniqueName(_current.Name + " (kopia)");
        copy.LastUsed = null;
        // Session passwords are keyed by name, so the copy needs its own entry under the new name
        // to keep a password that was never saved.
        if (_sessionPasswords.TryGetValue(_current.Name, out var pwd)) _sessionPasswords[copy.Name] = pwd;
        AddProfile(copy);
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        if (MessageBox.Show(this, $"Usunąć połączenie „{_current.Name}”?", "Usuń połączenie",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        var idx = _profiles.IndexOf(_current);
        _profiles.Remove(_current);
        _sessionPasswords.Remove(_current.Name);
        ProfilesList.Items.Refresh();
        // Keeps the same position where it can: deleting item 2 of 3 leaves two items, Math.Min(2,
        // 1) picks index 1, the new last item.
        ProfilesList.SelectedItem = _profiles.Count == 0 ? null : _profiles[Math.Min(idx, _profiles.Count - 1)];
        ConnectionStore.Save(_profiles);
    }

    private void AddProfile(ConnectionProfile p)
    {
        _profiles.Add(p);
        ProfilesList.Items.Refresh();
        ProfilesList.SelectedItem = p;
        ProfilesList.ScrollIntoView(p);
    }

    /// <summary>
    /// Adds " 2", " 3" and so on to the base name until no profile matches it, ignoring case, and
    /// returns the base name unchanged if it is free.
    /// </summary>
    private string UniqueName(string baseName)
    {
        var name = baseName;
        var n = 2;
        while (_profiles.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) { name = $"{baseName} {n}"; n++; }
        return name;
    }

    // ─── edytor ──────────────────────────────────────────────────────────────

    private void ShowProfile()
    {
        _loading = true;
        // With no selection a blank placeholder fills the controls; it is never stored, and the
        // editor stays disabled.
        var p = _current ?? new ConnectionProfile { Name = "" };
        NameBox.Text = p.Name;
        ServerBox.Text = p.Server;
        AuthCombo.SelectedIndex = p.Auth;
        LoginBox.Text = p.Login;
        // A password stored in the profile wins, then a session password under the same name, and
        // otherwise the box is cleared.
        PasswordBox.Password = p.GetPassword() ?? (_sessionPasswords.TryGetValue(p.Name, out var sp) ? sp : "");
        SavePasswordCheck.IsChecked = p.SavePassword;
        TrustCertCheck.IsChecked = p.TrustCert;
        // Drops the database list loaded for the previous profile so its names are not offered for
        // this one.
        DatabaseCombo.ItemsSource = null;
        DatabaseCombo.Text = p.Database ?? "";
        AllDbCheck.IsChecked = p.AllDatabases;
        DatabaseCombo.IsEnabled = !p.AllDatabases;
        AutoConnectCheck.IsChecked = p.AutoConnect;
        // 15 is the default that Field_Changed writes when the box is empty or not a positive
        // number, so 15 and 0 both show as blank and round-trip back to 15.
        TimeoutBox.Text = p.ConnectTimeout is > 0 and not 15 ? p.ConnectTimeout.ToString() : "";
        EnvCombo.SelectedIndex = (int)p.Env;
        _loading = false;
        UpdateAuthFields();
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        // IsLoaded blocks change events raised while InitializeComponent builds the controls,
        // before the window has loaded.
        if (_loading || _current == null || !IsLoaded) return;

        // hasło jest przechowywane pod nazwą połączenia – przy zmianie nazwy je przenieś
        var oldName = _current.Name;
        _current.Name = NameBox.Text.Trim();
        _current.Server = ServerBox.Text.Trim();
        _current.Auth = AuthCombo.SelectedIndex < 0 ? 0 : AuthCombo.SelectedIndex;
        _current.Login = LoginBox.Text.Trim();
        _current.SavePassword = SavePasswordCheck.IsChecked == true;
        _current.TrustCert = TrustCertCheck.IsChecked == true;
        _current.Database = AllDbCheck.IsChecked == true || string.IsNullOrWhiteSpace(DatabaseCombo.Text)
            ? null : DatabaseCombo.Text.Trim();
        // Text such as "abc", "0" or "-5" falls back to 15.
        _current.ConnectTimeout = int.TryParse(TimeoutBox.Text, out var t) && t > 0 ? t : 15;
        _current.AutoConnect = AutoConnectCheck.IsChecked == true;
        _current.Env = EnvCombo.SelectedItem is EnvItem ei ? ei.Value : default;

        var pwd = PasswordBox.Password;
        // The old name's entry is always removed first, so a rename moves the password and
        // switching to another auth index drops it.
        _sessionPasswords.Remove(oldName);
        if (_current.Auth == 1 && pwd.Length > 0) _sessionPasswords[_current.Name] = pwd;
        // The profile keeps a password only when auth index 1 and SavePassword are both set; a
        // null argument clears any stored one.
        _current.SetPassword(_current.Auth == 1 && _current.SavePassword ? pwd : null);

        // Only fields the list items appear to display trigger a refresh, which avoids redrawing
        // the list on every keystroke in other fields.
        if (sender == NameBox || sender == ServerBox || sender == LoginBox || sender == AuthCombo || sender == EnvCombo)
            ProfilesList.Items.Refresh();
        UpdateAuthFields();
    }

    /// <summary>
    /// Enabling the combo comes before the _loading check, because ShowProfile also sets this box
    /// and the combo state must follow it.
    /// </summary>
    private void AllDbCheck_Changed(object sender, RoutedEventArgs e)
    {
        var all = AllDbCheck.IsChecked == true;
        DatabaseCombo.IsEnabled = !all;
        if (_loading) return;
        if (all) DatabaseCombo.Text = "";
        else DatabaseCombo.Focus();
        Field_Changed(sender, e);
    }

    /// <summary>
    /// Index 1 is the only auth choice that enables the login, password and save-password controls;
    /// Validate and Field_Changed key off the same index.
    /// </summary>
    private void UpdateAuthFields()
    {
        var sql = AuthCombo.SelectedIndex == 1;
        LoginBox.IsEnabled = PasswordBox.IsEnabled = SavePasswordCheck.IsEnabled = sql;
    }

    // ─── akcje ───────────────────────────────────────────────────────────────

    private bool Validate()
    {
        if (_current == null) return false;
        string? err = null;
        // Checks run in order and only the first failure is shown; the duplicate check needs a
        // count above 1 because _current is itself in _profiles.
        if (_current.Name.Length == 0) err = "Podaj nazwę połączenia.";
        else if (_profiles.Count(p => p.Name.Equals(_current.Name, StringComparison.OrdinalIgnoreCase)) > 1)
            err = "Połączenie o tej nazwie już istnieje.";
        else if (_current.Server.Length == 0) err = "Podaj nazwę serwera.";
        else if (_current.Auth == 1 && _current.Login.Length == 0) err = "Podaj login.";
        else if (AllDbCheck.IsChecked != true && string.IsNullOrWhiteSpace(DatabaseCombo.Text))
            err = "Wskaż bazę domyślną albo zaznacz „Wszystkie bazy na serwerze”.";

        if (err == null) return true;
        MessageBox.Show(this, err, "Menedżer połączeń", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private bool SaveAll()
    {
        foreach (var p in _profiles)
            if (p.Name.Length == 0 || p.Server.Length == 0) { ProfilesList.SelectedItem = p; return Validate(); }
        // Apart from that scan, only the currently selected profile gets the full set of checks.
        if (_current != null && !Validate()) return false;
        try
        {
            ConnectionStore.Save(_profiles);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd zapisu", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Read before the await, since the user may pick another profile while the connection
        // attempt runs and Describe should name the server that was tested.
        var server = _current.Server;
        TestButton.IsEnabled = false;
        TestResult.Foreground = ThemeManager.Brush("MutedBrush");
        TestResult.Text = "Łączenie...";
        try
        {

            // Uses the password box text rather than the stored password, so a typed but unsaved
            // password can be tested.
            await using var conn = new SqlConnection(_current.BuildConnectionString(PasswordBox.Password, _current.Database));
            await SqlConnect.OpenAsync(conn, _current.ConnectTimeout);
            TestResult.Foreground = ThemeManager.Brush("SuccessBrush");
            TestResult.Text = $"OK – SQL Server {conn.ServerVersion}";
            TestResult.ToolTip = TestResult.Text;
        }
        catch (Exception ex)
        {
            TestResult.Foreground = ThemeManager.Brush("DangerBrush");
            var desc = SqlConnect.Describe(ex, server);
            // The label shows only the first line of the description, and the full text goes in
            // the tooltip.
            TestResult.Text = "Błąd: " + desc.Split(Environment.NewLine)[0];
            TestResult.ToolTip = desc;
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private async void LoadDatabasesButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        var profile = _current;
        var old = DatabaseCombo.Text;
        try
        {
            Cursor = Cursors.Wait;
            // Builds the string with a null database so the listing works even when the profile's
            // default database cannot be opened.
            await using var conn = new SqlConnection(_current.BuildConnectionString(PasswordBox.Password, null));
            await SqlConnect.OpenAsync(conn, _current.ConnectTimeout);
            var dbs = new List<string>();
            await using var cmd = new SqlCommand(
                "SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 AND state = 0 ORDER BY name", conn);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) dbs.Add(r.GetString(0));
            // If the selection changed during the awaits, the list belongs to another profile and
            // is thrown away.
            if (!ReferenceEquals(_current, profile)) return;

            _loading = true;
            DatabaseCombo.ItemsSource = dbs;
            // Restores the text the user had after ItemsSource is replaced, and _loading keeps
            // that write from reaching Field_Changed.
            DatabaseCombo.Text = old;
            _loading = false;
            DatabaseCombo.IsDropDownOpen = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, SqlConnect.Describe(ex, profile.Server), "Błąd połączenia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Resets the flag again in case an exception left it set between the two assignments.
            _loading = false;
            Cursor = null;
        }
    }

    // ─── eksport / import ────────────────────────────────────────────────────

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Runs SaveAll first, so an invalid profile stops the export and the file matches what was
        // just stored.
        if (!SaveAll()) return;
        if (_profiles.Count == 0)
        { MessageBox.Show(this, "Brak połączeń do eksportu.", "Eksport połączeń", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Eksport połączeń",
            Filter = "Połączenia SQLens (*.sqlens)|*.sqlens|Wszystkie pliki (*.*)|*.*",
            DefaultExt = ".sqlens",
            FileName = $"SQLens-polaczenia-{DateTime.Now:yyyy-MM-dd}.sqlens"
        };
        if (dlg.ShowDialog(this) != true) return;

        var pwd = new FilePasswordDialog(this, confirm: true, fileName: Path.GetFileName(dlg.FileName));
        if (pwd.ShowDialog() != true) return;

        try
        {
            Cursor = Cursors.Wait;
            ConnectionTransfer.Export(dlg.FileName, _profiles, pwd.Password, pwd.IncludePasswords);
            var withPwd = pwd.IncludePasswords
                ? _profiles.Count(p => p.Auth == 1 && p.GetPassword() != null) : 0;
            TestResult.Foreground = ThemeManager.Brush("SuccessBrush");
            TestResult.Text = $"Wyeksportowano {_profiles.Count} połącz. (z hasłem: {withPwd})";
            TestResult.ToolTip = dlg.FileName;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Błąd eksportu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            Cursor = null;
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import połączeń",
            Filter = "Połączenia SQLens (*.sqlens)|*.sqlens|Wszystkie pliki (*.*)|*.*"
        };
        if (dlg.ShowDialog(this) != true) return;

        List<ConnectionProfile>? imported = null;
        // A wrong password or an altered file ends in CryptographicException, which asks for the
        // password again; any other failure, or cancelling the password dialog, ends the import.
        while (imported == null)
        {
            var pwd = new FilePasswordDialog(this, confirm: false, fileName: Path.GetFileName(dlg.FileName));
            if (pwd.ShowDialog() != true) return;
            try
            {
                Cursor = Cursors.Wait;
                imported = ConnectionTransfer.Import(dlg.FileName, pwd.Password);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                MessageBox.Show(this, "Nieprawidłowe hasło albo plik został zmieniony.", "Import połączeń",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Błąd importu", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                Cursor = null;
            }
        }
        if (imported.Count == 0)
        { MessageBox.Show(this, "Plik nie zawiera połączeń.", "Import połączeń", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        // Compares without case against profiles already in the list before anything from the file
        // is added.
        var dupNames = imported.Where(i => _profiles.Any(p => p.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        var replace = false;
        if (dupNames.Count > 0)
        {
            // At most ten names are listed; with 13 duplicates the message ends with a line for
            // the other 3.
            var names = string.Join(Environment.NewLine, dupNames.Take(10).Select(c => "  • " + c.Name))
                        + (dupNames.Count > 10 ? $"{Environment.NewLine}  … i {dupNames.Count - 10} innych" : "");
            var why = MessageBox.Show(this,
                $"Te połączenia już istnieją:{Environment.NewLine}{names}{Environment.NewLine}{Environment.NewLine}" +
                "Tak – zastąp istniejące\nNie – dodaj jako kopie\nAnuluj – przerwij import",
                "Import połączeń", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (why == MessageBoxResult.Cancel) return;
            replace = why == MessageBoxResult.Yes;
        }

        // Each imported profile joins _profiles before the next is checked, so later entries are
        // also compared with earlier ones from the same file.
        foreach (var p in imported)
        {
            var existing = _profiles.FirstOrDefault(x => x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Replacing also drops the old profile's session password, because the imported
                // profile may carry its own.
                if (replace) { _profiles.Remove(existing); _sessionPasswords.Remove(existing.Name); }
                else p.Name = UniqueName(p.Name + " (import)");
            }
            _profiles.Add(p);
        }
        ProfilesList.Items.Refresh();
        ProfilesList.SelectedItem = imported[0];
        ProfilesList.ScrollIntoView(imported[0]);
        ConnectionStore.Save(_profiles);
        // Counts imported profiles that came with an encrypted password; passwords held only for
        // the session are not included.
        var withPwd = imported.Count(p => p.EncryptedPassword != null);
        TestResult.Foreground = ThemeManager.Brush("SuccessBrush");
        TestResult.Text = $"Zaimportowano {imported.Count} połącz. (z hasłem: {withPwd})";
        TestResult.ToolTip = dlg.FileName;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    { if (SaveAll()) TestResult.Text = "Zapisano."; }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Saves before returning, so the caller receives a profile that is already stored.
        if (!SaveAll()) return;
        SelectedProfile = _current;
        // Taken from the box, so a password that is typed but not saved still reaches the caller.
        SelectedPassword = PasswordBox.Password;
        // Setting DialogResult closes the window, and OnClosing then sees SelectedProfile and
        // skips its save.
        DialogResult = true;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (SelectedProfile != null) return;
        // Closing by any route except Connect saves first; if that fails, the user must confirm
        // closing without saving or the close is cancelled.
        if (SaveAll())
            return;
        e.Cancel = MessageBox.Show(this,
            "Nie udało się zapisać zmian. Zamknąć bez zapisywania?",
            "Menedżer połączeń",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes;
    }

    /// <summary>
    /// Item shown in the environment combo; Field_Changed reads Value back from the selected item,
    /// and Label and Brush are available to its display.
    /// </summary>
    public sealed record EnvItem(ConnectionEnv Value, string Label, System.Windows.Media.Brush Brush);
}
