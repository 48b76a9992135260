using System.Windows;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>
/// Kontrolka drzewka nadań: spina widok (TreeView/filtr) z AccessTreeViewModel podanym jako DataContext
/// i wystawia jego API: Build, SetExplicit, SetCovered, Explicit, GroupMode, Changed, SetEditable.
/// </summary>
public partial class AccessTreeView
{
    public AccessTreeView()
    {
        InitializeComponent();
        // Spacja przełącza zaznaczenie wybranego elementu drzewka.
        Tree.KeyDown += (_, e) =>
        {
            // Only AccessItem nodes toggle; Space on any other selection is left to the tree's
            // default handling.
            if (e.Key == Key.Space && Tree.SelectedItem is AccessItem n)
            {
                n.IsChecked = !n.IsChecked;
                e.Handled = true;
            }
        };
        // Esc czyści filtr.
        FilterBox.KeyDown += (_, e) =>
        {
            // The key is marked handled only when ClearFilter reports that it cleared something,
            // so Escape with an empty filter still reaches the window, for example to close it.
            if (e.Key == Key.Escape && Model.ClearFilter()) e.Handled = true;
        };
    }

    /// <summary>Model drzewka podpięty jako DataContext. Brak modelu to błąd integracji.</summary>
    public AccessTreeViewModel Model =>
        DataContext as AccessTreeViewModel ?? throw new InvalidOperationException("AccessTreeView: brak modelu drzewa (DataContext).");

    public HashSet<string> Explicit => Model.Explicit;

    /// <summary>
    /// Handlers attach to whichever model is current at subscription time; replacing DataContext
    /// later leaves them on the old model.
    /// </summary>
    public event EventHandler? Changed { add => Model.Changed += value; remove => Model.Changed -= value; }

    public bool GroupMode { get => Model.GroupMode; set => Model.GroupMode = value; }

    public void Build(NodeTree tree) => Model.Build(tree);
    public void SetExplicit(IEnumerable<string> ids) => Model.SetExplicit(ids);
    public void SetCovered(IEnumerable<AccessGroup> groups) => Model.SetCovered(groups);

    public void SetEditable(bool editable) => Model.IsEditable = editable;
}

/// <summary>Wiersz ze statusem (ton), pogrubieniem i podpowiedzią.</summary>
public class ToneRow : ViewModels.ObservableObject
{
    private Tone _tone;
    private bool _bold;

    public Tone Tone { get => _tone; set => Set(ref _tone, value); }

    public bool Bold { get => _bold; set => Set(ref _bold, value); }

    public string? ToolTip { get; set; }
}
