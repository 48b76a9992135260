using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Feedback reports: the list, the selected report's details, files and conversation.</summary>
public partial class FeedbackListWindow : Window
{
    /// <summary>The open window, so a second request focuses it.</summary>
    public static FeedbackListWindow? Current { get; private set; }

    public FeedbackListWindow(ApiConnectionStore api, bool isAdmin, Func<Window, bool> newReport)
    {
        InitializeComponent();
        ViewBinding.Bind(this, new FeedbackListViewModel(api, isAdmin, newReport));
        Current = this;
        Closed += (_, _) => { if (ReferenceEquals(Current, this)) Current = null; };
    }
}
