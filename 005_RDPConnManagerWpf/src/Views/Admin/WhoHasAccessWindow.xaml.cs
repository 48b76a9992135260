using System.Windows;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Who can reach a node and through what; it closes towards the users or groups page.</summary>
public partial class WhoHasAccessWindow : Window
{
    private readonly WhoHasAccessViewModel _vm;

    public WhoHasAccessWindow(string nodeName, IReadOnlyList<(AppUser User, IReadOnlyList<(AccessVia Via, string Name)> Via)> rows)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new WhoHasAccessViewModel(nodeName, rows));
    }

    /// <summary>The page to open once the dialog closed ("users" or "groups"), or null.</summary>
    public string? Next => _vm.Next;
}
