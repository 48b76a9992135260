using System.Collections.ObjectModel;
using System.Windows.Input;

using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.ViewModels.Citrix;

/// <summary>
/// Eine Form-Zeile im Dialog: Label als Text, der neue Wert als Passwortfeld. Ein gespeicherter Wert bleibt
/// als verschlüsselte Rohform im <see cref="SavedEnc"/>, solange das Feld leer ist – so muss kein Passwort
/// entschlüsselt oder zurück ins Klartextfeld geholt werden.
/// </summary>
public sealed class CitrixFieldEditRow : ObservableObject
{
    private string _label;
    private string _value = "";

    public CitrixFieldEditRow(string label, string? savedEnc)
    {
        _label = label;
        SavedEnc = savedEnc;
    }

    public string Label
    {
        get => _label;
        // Null becomes "", so Build can trim and test the label without null checks.
        set => Set(ref _label, value ?? "");
    }

    public string Value
    {
        get => _value;
        set => Set(ref _value, value ?? "");
    }

    /// <summary>Verschlüsselte Bestandswert-Rohform; null bei einer neu angelegten Zeile.</summary>
    public string? SavedEnc { get; }

    /// <summary>
    /// An empty string counts as no stored value, like null.
    /// </summary>
    public bool HasSaved => !string.IsNullOrEmpty(SavedEnc);

    /// <summary>Platzhalter im leeren Feld: weist auf einen vorhandenen, nicht angezeigten Wert hin.</summary>
    public string ValueHint => HasSaved ? L.T("ui.citrix.settings.valueSaved") : "";
}

/// <summary>
/// ViewModel des Citrix-Einstellungsdialogs: Ressourcenname, MFA, Store-Pfad, Hinweistext und die
/// Form-Labels/-Values. «Save» prüft und übernimmt das Ergebnis in den Knoten; schlägt das Sichern fehl,
/// bleibt der vorherige Stand erhalten.
/// </summary>
public sealed class CitrixSettingsViewModel : WindowViewModel
{
    private readonly ConnectionNode _node;
    private readonly CryptoService _crypto;
    private readonly Func<ConnectionNode, bool> _save;
    private string _resource;
    private CitrixMfaMode _mfa;
    private string _storePath;
    private string _instructions;
    private string? _storePathError;
    private string? _fieldsError;

    public InfoBarState Info { get; } = new();

    /// <summary>Die Form-Labels/-Values; bearbeitet der Dialog direkt, <see cref="Build"/> liest sie aus.</summary>
    public ObservableCollection<CitrixFieldEditRow> Fields { get; } = new();

    public CitrixSettingsViewModel(ConnectionNode node, CryptoService crypto, Func<ConnectionNode, bool> save,
        bool canEdit = true)
    {
        _node = node;
        _crypto = crypto;
        _save = save;
        CanEdit = canEdit;

        // Without Citrix settings the dialog starts from defaults. Nothing is written to the node
        // until Save.
        var cx = node.Settings.Citrix ?? new CitrixSettings();
        _resource = cx.ResourceName ?? "";
        _mfa = cx.Mfa;
        _storePath = cx.StorePath ?? "";
        _instructions = cx.Instructions ?? "";
        foreach (var f in cx.CopyFields ?? new List<CitrixCopyField>())
            Fields.Add(new CitrixFieldEditRow(f.Label, f.ValueEnc));

        // One converter per enum value; if it yields no text, the enum name is shown.
        MfaOptions = Enum.GetValues<CitrixMfaMode>()
            .Select(m => new MfaOption(m,
                new EnumDescriptionConverter(typeof(CitrixMfaMode)).ConvertToString(m) ?? m.ToString()))
            .ToList();

        AddFieldCommand = new RelayCommand(() => Fields.Add(new CitrixFieldEditRow("", null)), () => CanEdit);
        // A null row is passed to Remove unchanged.
        RemoveFieldCommand = new RelayCommand<CitrixFieldEditRow>(row => Fields.Remove(row!), _ => CanEdit);
        SaveCommand = new RelayCommand(Save, () => CanEdit);
        CancelCommand = new RelayCommand(() => RequestClose(false));
    }

    public string WindowTitle => L.F("ui.citrix.settings.title", ("name", _node.Name));

    public bool CanEdit { get; }

    /// <summary>Name des Ressourcendesktops; leer wird als nicht gesetzt gespeichert.</summary>
    public string ResourceName { get => _resource; set => Set(ref _resource, value ?? ""); }

    public IReadOnlyList<MfaOption> MfaOptions { get; }
    public CitrixMfaMode Mfa { get => _mfa; set => Set(ref _mfa, value); }

    public string StorePath
    {
        get => _storePath;
        // Clear the error only on a real change, so an earlier check's message disappears as soon
        // as the user edits the path.
        set { if (Set(ref _storePath, value ?? "")) StorePathError = null; }
    }

    public string? StorePathError { get => _storePathError; private set => Set(ref _storePathError, value); }

    /// <summary>Hinweistext zur Verbindung.</summary>
    public string Instructions { get => _instructions; set => Set(ref _instructions, value ?? ""); }

    public string? FieldsError { get => _fieldsError; private set => Set(ref _fieldsError, value); }

    public ICommand AddFieldCommand { get; }
    public ICommand RemoveFieldCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>Ein Store-Pfad ist leer oder beginnt mit '/' und enthält weder '..', '//', '?', '#', '\' noch Leerzeichen.</summary>
    public static bool IsValidStorePath(string? path)
    {
        var p = path?.Trim() ?? "";
        // `&&` binds tighter than `||`, so an empty or whitespace-only path is valid on its own.
        // Example: "/Citrix/Store" passes, while "/a/../b", "/a//b" and "Citrix/Store" fail.
        return p.Length == 0 || p.StartsWith('/') && !p.Contains("..", StringComparison.Ordinal)
            && !p.Contains("//", StringComparison.Ordinal) && p.IndexOfAny(new[] { '?', '#', '\\', ' ' }) < 0;
    }

    /// <summary>Übernimmt alle Felder ins Modell; null, wenn etwas (noch) ungültig ist.</summary>
    public CitrixSettings? Build()
    {
        var valid = true;
        if (!IsValidStorePath(_storePath))
        {
            StorePathError = L.T("ui.citrix.settings.storePathInvalid");
            valid = false;
        }
        // Eine Zeile mit neuem oder gespeichertem Wert braucht ein Label.
        FieldsError = Fields.Any(f => string.IsNullOrWhiteSpace(f.Label) && (f.Value.Length > 0 || f.HasSaved))
            ? L.T("ui.citrix.settings.labelRequired") : null;

        if (FieldsError is not null || !valid) return null;

        // Zeilen ohne Label fallen weg; ein neu eingegebener Wert hat Vorrang vor dem gespeicherten.
        var fields = Fields.Where(f => !string.IsNullOrWhiteSpace(f.Label))
            .Select(f => new CitrixCopyField
            {
                Label = f.Label.Trim(),
                ValueEnc = f.Value.Length > 0 ? _crypto.Encrypt(f.Value) : f.SavedEnc,
            }).ToList();

        return new CitrixSettings
        {
            ResourceName = string.IsNullOrWhiteSpace(_resource) ? null : _resource.Trim(),
            Mfa = _mfa,
            StorePath = string.IsNullOrWhiteSpace(_storePath) ? null : _storePath.Trim(),
            Instructions = string.IsNullOrWhiteSpace(_instructions) ? null : _instructions.TrimEnd(),
            CopyFields = fields.Count == 0 ? null : fields,
        };
    }

    private void Save()
    {
        var cx = Build();
        if (cx is null) return;

        // Keep the previous settings so a failed save through the caller restores the node exactly
        // as it was. The dialog then stays open with its input.
        var previous = _node.Settings.Citrix;
        _node.Settings.Citrix = cx;
        if (!_save(_node))
        {
            _node.Settings.Citrix = previous;
            return;
        }

        // Frisch eingegebene Zugangsdaten aus dem im Speicher gehaltenen Dialog entfernen.
        foreach (var f in Fields) f.Value = "";
        RequestClose(true);
    }

    /// <summary>Ein MFA-Eintrag der Auswahlliste (Anzeigetext separat gehalten).</summary>
    public sealed record MfaOption(CitrixMfaMode Mode, string Text);
}
