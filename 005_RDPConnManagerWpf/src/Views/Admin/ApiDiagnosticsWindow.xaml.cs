namespace RDPConnManager.Wpf.Views.Admin;

using RDPConnManager.Models;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Client-to-service endpoint reachability — a diagnostics page.</summary>
public partial class ApiDiagnosticsWindow
{
    private readonly ApiDiagnosticsViewModel _vm;

    public ApiDiagnosticsWindow(ApiConnectionStore api)
    {
        InitializeComponent();
        // The view model gets the connection store, and the window keeps the model for Preview
        // calls.
        _vm = ViewBinding.Bind(this, new ApiDiagnosticsViewModel(api));
    }

    /// <summary>Hands a diagnostics report to the view model.</summary>
    public void Preview(ApiDiagnostics data) => _vm.Preview(data);
}
