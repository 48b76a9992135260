using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>The schedule of a report: when it is sent, over which period, to whom and how.</summary>
public partial class ReportScheduleWindow : Window
{
    public ReportScheduleWindow(ReportScheduleViewModel model)
    {
        InitializeComponent();
        ViewBinding.Bind(this, model);
    }
}
