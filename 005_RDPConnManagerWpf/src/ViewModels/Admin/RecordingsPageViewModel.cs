using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>The console's session recordings section.</summary>
public sealed class RecordingsPageViewModel(DatabaseSession db, NodeTree tree) : ManagerPageViewModel
{
    public override object CreateView() => new RecordingsWindow(Host);
}
