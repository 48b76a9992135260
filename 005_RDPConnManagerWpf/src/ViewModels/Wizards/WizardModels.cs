using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

// WizardModels.cs — tipos del desplegable del shell y del panel "Resumen y qué sucede al confirmar".

/// <summary>Visible du shell <c>Wizard</c> — un élément du dépliant.</summary>
public sealed class WizardStep : ObservableObject
{
    private Func<bool>? _condition;
    private int _number;
    private bool _isCurrent;
    private bool _isDone;
    private bool _isLast;

    /// <param name="condition">
    /// Visibilité conditionnelle, évaluée à chaque lecture de <see cref="IsIncluded"/>.
    /// </param>
    public WizardStep(string id, string title, string subtitle, string glyph, Func<bool>? condition = null)
    {
        _condition = condition;
        Id = id;
        // TemplateKey starts equal to Id, and an object initializer can override it.
        TemplateKey = id;
        Title = title;
        Subtitle = subtitle;
        Glyph = glyph;
    }

    public string Id { get; }

    /// <summary>Clé du modèle de données de la vue.</summary>
    public string TemplateKey { get; init; }
    public string Title { get; }
    public string Subtitle { get; }
    public string Glyph { get; }

    /// <summary>Élément du canevas courant (vrai sans condition).</summary>
    public bool IsIncluded => _condition?.Invoke() ?? true;

    /// <summary>N° affiché de l'étape.</summary>
    public int Number
    {
        get => _number;
        internal set
        {
            // AutomationName is derived from Number, IsCurrent and IsDone, so each of those
            // setters raises it too.
            if (Set(ref _number, value)) OnPropertyChanged(nameof(AutomationName));
        }
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        internal set
        {
            if (Set(ref _isCurrent, value)) OnPropertyChanged(nameof(AutomationName));
        }
    }

    public bool IsDone
    {
        get => _isDone;
        internal set
        {
            if (Set(ref _isDone, value)) OnPropertyChanged(nameof(AutomationName));
        }
    }

    /// <summary>Dernier élément de la liste — n'a pas de connecteur vers l'étape suivante.</summary>
    public bool IsLast
    {
        get => _isLast;
        internal set => Set(ref _isLast, value);
    }

    /// <summary>Nom accessible de l'élément. Les états se lisent « courant » (IsCurrent) / « fait » (IsDone)
    /// / « à faire ».</summary>
    public string AutomationName => L.F("wizards.shell.stepAutomation", ("number", Number), ("title", Title),
        ("state", IsCurrent ? L.T("wizards.shell.stateCurrent") : IsDone ? L.T("wizards.shell.stateDone") : L.T("wizards.shell.stateTodo")));
}

/// <summary>
/// Fehlernachricht je Feld, in XAML an ein TextBlock gebunden.
/// Wird bei <c>PropertyChanged("Item[]")</c> neu ausgewertet — ein <see cref="Dictionary{TKey,TValue}"/>
/// reicht dafür.
/// </summary>
public sealed class FieldErrors : ObservableObject
{
    private readonly Dictionary<string, string?> _errors = new(StringComparer.Ordinal);

    /// <summary>
    /// A field with no entry reads as null, so a bound TextBlock shows nothing.
    /// </summary>
    public string? this[string field] => _errors.GetValueOrDefault(field);

    public bool Any => _errors.Count > 0;

    /// <summary>Alle gemeldeten Felder.</summary>
    public IReadOnlyCollection<string> Fields => _errors.Keys;

    public bool Has(string field) => _errors.ContainsKey(field);

    /// <summary>Setzt (<paramref name="message"/> nicht null) oder löscht die Fehlernachricht.
    /// Meldet nur, wenn sich Feld oder Inhalt geändert haben. Gibt zurück, ob gelöscht wurde.</summary>
    public bool Set(string field, string? message)
    {
        // A null message removes the entry; otherwise it counts as a change only when the field is
        // new or its text differs, so rewriting the same message raises no notifications.
        var changed = message is null
            ? _errors.Remove(field)
            : !_errors.TryGetValue(field, out var current) || current != message;
        if (message is not null) _errors[field] = message;
        if (changed) Changed();
        // Returns whether the call cleared the field, even when no entry existed, not whether
        // anything changed.
        return message is null;
    }

    public void Clear(string field)
    {
        if (_errors.Remove(field)) Changed();
    }

    public void ClearAll()
    {
        // Returns early when the dictionary is already empty, so no notification fires.
        if (_errors.Count == 0) return;
        _errors.Clear();
        Changed();
    }

    private void Changed()
    {
        // "Item[]" is the name WPF listens for to refresh every indexer binding, so each field's
        // TextBlock re-reads its message.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(Any));
    }
}

/// <summary>Une ligne du panel « Résumé et ce qui se passe à la confirmation » :
/// <paramref name="Label"/> et <paramref name="Value"/>. <paramref name="Mono"/> marque les
/// jetons techniques (noms de variable, chemins).</summary>
public sealed record SummaryRow(string Label, string Value, bool Mono = false, bool Copyable = false);

/// <summary>Une section du panel résumé, rattachée à son étape ; les lignes sont des
/// éléments <see cref="SummaryRow"/>.</summary>
public sealed record SummarySection(WizardStep Step, IReadOnlyList<SummaryRow> Rows)
{
    public string Title => Step.Title;

    public string Glyph => Step.Glyph;

    public string EditToolTip => L.F("wizards.shell.editTip", ("step", Step.Title));
}

/// <summary>Un bouton à icône de l'en-tête (Sauvegarder/Charger/Effacer) : fournit le titre, la
/// description, l'icône et la commande.</summary>
public sealed record WizardAction(
    string Title, string Description, string Glyph, ICommand? Command, bool IsPrimary = false)
{
    /// <summary>Identifiant stable du bouton (« save »/« load »/« clear »). Vide par défaut.</summary>
    public string Id { get; init; } = "";
}

/// <summary>
/// Un élément d'une liste à cocher. <see cref="IsChecked"/> et <see cref="IsVisible"/> notifient
/// leurs changements ; <see cref="IsVisible"/> résulte du filtre texte local.
/// </summary>
public sealed class PickItem : ObservableObject
{
    private bool _isChecked;
    private bool _isVisible = true;

    public PickItem(string id, string title, string detail, string glyph, object? tag = null)
    {
        Id = id;
        Title = title;
        Detail = detail;
        Glyph = glyph;
        Tag = tag;
    }

    public string Id { get; }
    public string Title { get; }
    public string Detail { get; }
    public string Glyph { get; }
    public object? Tag { get; }

    public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

    /// <summary>Visibilité selon le filtre local.</summary>
    public bool IsVisible { get => _isVisible; private set => Set(ref _isVisible, value); }

    /// <summary>Applique la requête comme filtre local : découpage sur les espaces, visible si
    /// tous les mots figurent dans Nom + Description (après repli).</summary>
    public void ApplyFilter(string query)
    {
        // Query and text are folded the same way, so matching ignores case and accents. An empty
        // or all-space query gives no words, and All over no words is true, so every item shows.
        var words = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The space keeps the last word of Title and the first word of Detail from running
        // together into one searchable word.
        var text = Fold(Title + " " + Detail);
        IsVisible = words.All(w => text.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>Minuscules, repli des diacritiques + ł→l : « Mezö » devient « mezo ».</summary>
    internal static string Fold(string text)
    {
        // Lower-casing comes before FormD decomposition so each accent splits off as a separate
        // NonSpacingMark, e.g. "Mezö" becomes "mezo" plus a combining diaeresis that the loop
        // drops.
        var decomposed = text.ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) ==
                System.Globalization.UnicodeCategory.NonSpacingMark)
                continue;
            // 'ł' has no decomposition in FormD, so it is mapped to 'l' by hand.
            sb.Append(ch == 'ł' ? 'l' : ch);
        }

        return sb.ToString();
    }
}
