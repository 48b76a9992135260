using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Session shadowing: lists the sessions on a host (qwinsta) and opens the chosen one in
/// <c>mstsc /shadow</c>, logging on to the host first when credentials are given.
/// </summary>
public sealed class ShadowViewModel : WindowViewModel
{
    private readonly string _host;
    private readonly string? _username, _domain, _password;
    private ShadowHelper.RemoteSession? _selected;
    private bool _control = true, _noConsent, _isBusy;

    public ShadowViewModel(string name, string host, string? username, string? domain, string? password)
    {
        _host = host;
        _username = username;
        _domain = domain;
        _password = password;
        Title = L.F("reports.shadow.windowTitle", ("name", name));
        RefreshCommand = new AsyncRelayCommand(LoadAsync);
        ShadowCommand = new RelayCommand(Shadow, () => _selected is not null);
    }

    public InfoBarState Info { get; } = new();
    public ObservableCollection<ShadowHelper.RemoteSession> Sessions { get; } = [];

    public ShadowHelper.RemoteSession? SelectedSession
    {
        get => _selected;
        set { if (Set(ref _selected, value)) RelayCommand.Refresh(); }
    }

    public bool Control { get => _control; set => Set(ref _control, value); }
    public bool NoConsent { get => _noConsent; set => Set(ref _noConsent, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    public ICommand RefreshCommand { get; }
    public ICommand ShadowCommand { get; }

    public override void OnLoaded() => RefreshCommand.Execute(null);

    private async Task LoadAsync()
    {
        IsBusy = true;
        Info.Close();
        try
        {
            var list = await Task.Run(() =>
            {
                // The IPC$ logon lasts only for the query.
                using var logon = ShadowHelper.Authenticate(_host, _username, _domain, _password);
                return ShadowHelper.QuerySessions(_host);
            });
            Sessions.Clear();
            foreach (var session in list) Sessions.Add(session);
            SelectedSession = Sessions.FirstOrDefault(s => s.State.Equals("Active", StringComparison.OrdinalIgnoreCase)) ?? Sessions.FirstOrDefault();
            if (Sessions.Count == 0) Info.Show(InfoBarSeverity.Informational, L.T("reports.shadow.noSessions"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("reports.shadow.queryFailed"), ShadowHelper.Explain(ex.Message));
        }
        finally { IsBusy = false; }
    }

    private void Shadow()
    {
        if (_selected is null) return;
        try
        {
            ShadowHelper.Start(_host, _selected.Id, _control, _noConsent);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Info.Show(InfoBarSeverity.Error, L.T("reports.shadow.startFailed"), ShadowHelper.Explain(ex.Message));
        }
    }
}
