/*
 * Startup window that binds a StartupViewModel and exposes its Store and UpdateInstalled values.
 * It opens the tutorial on request or on load, and keeps at most one tutorial window open.
 */
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Login;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Views.Login;

public partial class StartupWindow : Window
{
    readonly StartupViewModel _vm;
    TutorialWindow? _tutorial;

    public IConnectionStore Store => _vm.Store;
    public bool UpdateInstalled => _vm.UpdateInstalled;

    public StartupWindow(AppConfig config)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new StartupViewModel(config));
        Brand.Headline = _vm.Headline;

        _vm.TutorialRequested += ShowTutorial;
        // On load, focus goes to SqlitePath for local mode and to ApiUrl otherwise. An automatic
        // tutorial is queued through the dispatcher so that it opens after loading completes.
        Loaded += (_, _) =>
        {
            (_vm.IsLocal ? SqlitePath : ApiUrl).Focus();
            if (_vm.StartTutorial) Dispatcher.BeginInvoke(ShowTutorial);
        };
        Closed += (_, _) => _tutorial?.Close();
    }

    void ShowTutorial()
    {
        // _tutorial is cleared when that window closes, so a second request only reactivates an
        // open tutorial.
        if (_tutorial is not null) { _tutorial.Activate(); return; }
        var window = Features.ShowStartupTutorial(this, _vm.Config,
            LocalRadio, ApiRadio, SkipCheck, OpenButton);
        _tutorial = window;
        window.Closed += (_, _) => _tutorial = null;
    }
}
