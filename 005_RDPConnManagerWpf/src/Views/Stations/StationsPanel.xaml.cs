/*
 * Lists stations for one client, letting the user connect to, chat with, or manage the selected
 * station. While the panel is visible it refreshes every 15 s, and also on show or when Refresh is
 * clicked. Each refresh loads on a worker thread, rebuilds the rows, and keeps the previous
 * selection by Id, falling back to the first online row. Connect and Chat are enabled only for an
 * online selection.
 */
using System.Windows;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Stations;

namespace RDPConnManager.Wpf.Views.Stations;

/// <summary>
/// 工作站列表面板:选中在线的一条后连接桌面、打开聊天,或进入管理;可见时定时刷新。
/// </summary>
public partial class StationsPanel : System.Windows.Controls.UserControl
{
    private readonly ApiConnectionStore _api;
    private readonly string _clientId;
    private readonly System.Windows.Threading.DispatcherTimer _timer
        = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Stops the timer, the button and visibility changes from running overlapping refreshes.
    /// </summary>
    private bool _loading;

    public StationsPanel(ApiConnectionStore api, string clientId,
        Action<StationInfo, string> open, Action manage)
    {
        InitializeComponent();
        _api = api;
        _clientId = clientId;

        // 按钮
        ConnectButton.Click += (_, _) => Open("desktop");
        ChatButton.Click += (_, _) => Open("chat");
        ManageButton.Click += (_, _) => manage();
        // The returned task is discarded; errors inside the filter are shown by RefreshAsync
        // itself.
        RefreshButton.Click += (_, _) => _ = RefreshAsync();

        // 双击一条 → 连接桌面
        List.MouseDoubleClick += (_, _) => Open("desktop");
        this.List.SelectionChanged += (_, _) => UpdateButtons();

        _timer.Tick += (_, _) => _ = RefreshAsync();
        IsVisibleChanged += (_, e) =>
        {
            if (IsVisible) { _ = RefreshAsync(); _timer.Start(); }
            else _timer.Stop();
        };
        // Stops ticks after the panel leaves the tree, even without a visibility change.
        Unloaded += (_, _) => _timer.Stop();

        UpdateButtons();
        return;

        void Open(string kind)
        {
            // Nothing happens when no station is selected or the selected one is offline.
            if (SelectedStation() is { Online: true } station) open(station, kind);
        }
    }

    private StationInfo? SelectedStation()
        => List.SelectedItem is StationRow { Info: { } station } ? station : null;

    private void UpdateButtons()
    {
        // Manage is never disabled; only Connect and Chat follow the online state.
        var online = (List.SelectedItem as StationRow)?.Online == true;
        ConnectButton.IsEnabled = online;
        ChatButton.IsEnabled = online;
    }

    public async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            // 工作站数据从服务器取,放后台线程,免得卡主线程
            var stations = await System.Threading.Tasks.Task.Run(() => _api.GetStations(_clientId));
            // The Id is read before ItemsSource is replaced, because the new rows are new objects.
            var selected = (List.SelectedItem as StationRow)?.Info.Id;
            var rows = stations.Select(s => new StationRow(s)).ToList();
            List.ItemsSource = rows;
            // If the previously selected station is missing, the first online row is chosen, and
            // with none online the selection is cleared.
            List.SelectedItem = rows.FirstOrDefault(r => r.Info.Id == selected)
                                ?? rows.FirstOrDefault(r => r.Online);
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            // The old rows stay in the list and the error message replaces the empty-list text.
            EmptyText.Text = ex.Message;
            EmptyText.Visibility = Visibility.Visible;
        }
        finally { _loading = false; }
    }
}
