using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Chooses which of the main window&apos;s actions a quick-launcher tile carries.</summary>
public sealed class QuickActionsViewModel : WindowViewModel
{
    public QuickActionsViewModel(IReadOnlyList<DashAction> actions, List<string> chosen)
    {
        // An id in chosen that no action carries is simply dropped, so Chosen afterwards holds
        // only ids that exist among the actions.
        Options = actions.Select(a => new Option(a, chosen.Contains(a.Id))).ToList();
    }

    /// <summary>One of them.</summary>
    public sealed class Option : ObservableObject
    {
        private bool _isChecked;

        /// <summary>
        /// The checked state is read once from the chosen list; after that only the checkbox
        /// changes it.
        /// </summary>
        public Option(DashAction action, bool isChecked) { _isChecked = isChecked; Action = action; }

        /// <summary>What it does.</summary>
        public DashAction Action { get; }
        /// <summary>Whether the tile will carry it.</summary>
        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }
    }

    /// <summary>Every action the window offers.</summary>
    public IReadOnlyList<Option> Options { get; }

    /// <summary>The ids that are switched on.</summary>
    public List<string> Chosen => Options.Where(o => o.IsChecked).Select(o => o.Action.Id).ToList();
}
