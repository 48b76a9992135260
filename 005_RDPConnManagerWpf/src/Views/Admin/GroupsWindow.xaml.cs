using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Access groups: the list, and the selected group's nodes and members.</summary>
public partial class GroupsWindow : AdminWindow
{
    private readonly GroupsViewModel _vm;

    public GroupsWindow(DatabaseSession db, NodeTree tree, string? groupId = null)
    {
        InitializeComponent();
        _vm = AdminUi.Bind(this, Root, new GroupsViewModel(db, tree, groupId));
        _vm.GroupShown += () => Motion.PlayEntrance(Editor, 8);
    }

    public override void PageActivated() => _vm.PageActivated();

    public override bool CanLeave() => _vm.CanLeave();
}
