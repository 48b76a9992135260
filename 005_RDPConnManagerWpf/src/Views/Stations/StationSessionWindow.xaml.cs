/*
 * Connects one station session view model to its window. Mouse and keyboard input on ScreenImage
 * is passed to the view model as image-relative pixel coordinates, button codes, and
 * virtual-key/scan-code pairs. F11 or the buttons toggle a borderless full-screen mode with an
 * auto-hiding exit bar. Enter sends chat, new messages scroll the chat to the end, double-clicking
 * a file opens it, and dropped files or folders are uploaded. ScreenHost moves between FitHost and
 * RealHost whenever FitToWindow changes.
 */
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Localization;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Stations;
using InputKey = System.Windows.Input.Key;

namespace RDPConnManager.Wpf.Views.Stations;

/// <summary>与一个工作站 RemoteApp 连接要话、要屏幕、传文件的窗口。</summary>
public partial class StationSessionWindow : Window
{
    /// <summary>
    /// Assigned once in the constructor, and every handler below calls into it.
    /// </summary>
    private readonly StationSessionViewModel _vm;

    public StationSessionViewModel Model => _vm;

    /// <summary>
    /// Convenience overload that builds the view model from the API store, the station and the
    /// session kind.
    /// </summary>
    public StationSessionWindow(ApiConnectionStore api, StationInfo station, string kind)
        : this(new StationSessionViewModel(api, station, kind))
    {
    }

    public StationSessionWindow(StationSessionViewModel model)
    {
        InitializeComponent();
        // The handlers use the instance returned by Bind, not the argument.
        _vm = ViewBinding.Bind(this, model);

        // Puts the screen in its first host after load; later moves come from OnModelChanged.
        Loaded += (_, _) => PlaceScreen();
        _vm.PropertyChanged += OnModelChanged;

        // 鼠标
        ScreenImage.MouseMove += (_, e) => _vm.MouseMoved(X(e), Y(e));
        ScreenImage.MouseDown += (_, e) =>
        {
            // Focusing the image is what lets the window-level key handlers forward keys, because
            // they check ScreenImage.IsKeyboardFocused.
            ScreenImage.Focus();
            if (_vm.MouseButton(true, Button(e.ChangedButton), X(e), Y(e)))
            {
                // Mouse capture is taken only when the view model accepts the press, so a drag
                // that leaves the image still delivers its MouseUp here.
                ScreenImage.CaptureMouse();
                e.Handled = true;
            }
        };
        ScreenImage.MouseUp += (_, e) =>
        {
            // Capture is kept while any of the three main buttons is still down, so releasing one
            // button mid-drag does not lose the others.
            if (_vm.MouseButton(false, Button(e.ChangedButton), X(e), Y(e))) e.Handled = true;
            // 按住的键全部松开时才放开鼠标
            if (Mouse.LeftButton == MouseButtonState.Released
                && Mouse.RightButton == MouseButtonState.Released
                && Mouse.MiddleButton == MouseButtonState.Released) ScreenImage.ReleaseMouseCapture();
        };
        // Whether the wheel event is consumed depends on the view model's answer.
        ScreenImage.MouseWheel += (_, e) => e.Handled = _vm.MouseWheel(e.Delta, X(e), Y(e), false);

        // 键盘:画面有焦点时截走所有键,含 Tab / Alt / Win
        PreviewKeyDown += (_, e) =>
        {
            // F11 切换全屏
            if (e.Key == InputKey.F11)
            {
                // F11 is checked before the focus test, so it toggles full screen from anywhere
                // and is never sent to the station.
                ToggleFullScreen();
                e.Handled = true;
                return;
            }
            // If the key is not handled, WPF still processes it locally, for example Tab moving
            // focus when the screen is unfocused.
            e.Handled = ScreenImage.IsKeyboardFocused && Key(e, false);
        };
        PreviewKeyUp += (_, e) =>
        {
            e.Handled = ScreenImage.IsKeyboardFocused && Key(e, true);
        };

        // 全屏:标题栏/按钮隐藏,画面吃满整块显示器
        FullScreenButton.Click += (_, _) => ToggleFullScreen();
        ExitFullScreenButton.Click += (_, _) => { if (_fullScreen) ToggleFullScreen(); };
        // The timer runs once per start. Entering full screen sets it to 3 s; each tick restores
        // 1200 ms for later hides, and the bar stays up while the pointer is over it.
        _barTimer.Tick += (_, _) =>
        {
            _barTimer.Stop();
            _barTimer.Interval = TimeSpan.FromMilliseconds(1200);
            if (_fullScreen && !FullScreenBar.IsMouseOver) FullScreenBar.Visibility = Visibility.Collapsed;
        };

        // 全屏时鼠标碰顶才亮出退出条
        PreviewMouseMove += (_, e) =>
        {
            // The bar shows when the pointer is within 6 px of the top. The hide countdown starts
            // only after the pointer moves more than 24 px below the bar's bottom edge, for
            // example below y = 64 for a 40 px bar.
            if (!_fullScreen) return;
            var y = e.GetPosition(this).Y;
            if (y <= 6 && FullScreenBar.Visibility != Visibility.Visible)
            {
                FullScreenBar.Visibility = Visibility.Visible;
                _barTimer.Stop();
            }
            else if (FullScreenBar.Visibility == Visibility.Visible
                     && !FullScreenBar.IsMouseOver && !_barTimer.IsEnabled
                     && y > FullScreenBar.ActualHeight + 24)
                _barTimer.Start();
        };
        Activated += (_, _) => _vm.WindowActivated();

        // 聊天室:Enter 发送(Shift+Enter 不发送)
        ChatInput.KeyDown += (_, e) =>
        {
            // Shift+Enter is left unhandled so the input box receives it, and nothing is sent
            // while the command cannot execute.
            if (e.Key == InputKey.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                && _vm.SendChatCommand.CanExecute(null))
            {
                _vm.SendChatCommand.Execute(null);
                e.Handled = true;
            }
        };
        // 新消息来了滚到底
        _vm.ChatMessages.CollectionChanged += (_, _) =>
            Dispatcher.BeginInvoke((Action)ChatScroll.ScrollToEnd);

        // 文件:双击下载
        FileList.MouseDoubleClick += (_, _) =>
        {
            // Only a StationFileItem selection is opened; other selections or an empty one are
            // ignored.
            if (FileList.SelectedItem is StationFileItem item && _vm.OpenEntryCommand.CanExecute(item))
                _vm.OpenEntryCommand.Execute(item);
        };

        // 拖进窗口的文件/文件夹 → 上传到工作站
        DragOver += (_, e) =>
        {
            // Only file drops show the copy cursor; any other data is refused.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // The dropped paths can mix files and folders and are passed through as given.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths)
                _vm.UploadFiles(paths);
        };
    }

    /// <summary>将显示区从当前容器摘出,插入到新容器。</summary>
    private void PlaceScreen()
    {
        // A WPF element can have only one parent panel, so it must be detached before Add.
        if (ScreenHost.Parent is System.Windows.Controls.Panel parent) parent.Children.Remove(ScreenHost);
        (_vm.FitToWindow ? FitHost : RealHost).Children.Add(ScreenHost);
    }

    private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored; only FitToWindow decides which host holds the
        // screen.
        if (e.PropertyName != nameof(StationSessionViewModel.FitToWindow)) return;
        PlaceScreen();
    }

    // ============================== 全屏 ==============================

    private WindowState _restoreState;
    /// <summary>
    /// The state and style are captured on entry and reapplied on exit.
    /// </summary>
    private WindowStyle _restoreStyle;
    /// <summary>
    /// Flipped only at the end of ToggleFullScreen, after the window has been changed.
    /// </summary>
    private bool _fullScreen;
    private readonly System.Windows.Threading.DispatcherTimer _barTimer
        = new() { Interval = TimeSpan.FromMilliseconds(1200) };

    /// <summary>
    /// 无边框铺满整块显示器,隐藏工具条与状态条,顶部亮出带退出按钮的浮动条;再按一次恢复原来的窗口。
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_fullScreen)
        {
            _restoreState = WindowState;
            _restoreStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            // 先回到 Normal 再最大化,让无边框窗口按整块显示器铺满
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            Toolbar.Visibility = StatusBar.Visibility = Visibility.Collapsed;
            FullScreenBar.Visibility = Visibility.Visible;
            _barTimer.Interval = TimeSpan.FromSeconds(3);
            _barTimer.Start();
        }
        else
        {
            WindowStyle = _restoreStyle;
            // Going through Normal before the saved state makes a saved Maximized state take
            // effect again with the restored border.
            WindowState = WindowState.Normal;
            WindowState = _restoreState;
            Toolbar.Visibility = StatusBar.Visibility = Visibility.Visible;
            _barTimer.Stop();
            FullScreenBar.Visibility = Visibility.Collapsed;
        }
        _fullScreen = !_fullScreen;
        // Focus goes back to the screen image so keys keep reaching the station after the toggle.
        ScreenImage.Focus();
    }

    /// <summary>
    /// Position relative to the image, truncated to int; while the mouse is captured it can be
    /// negative or larger than the image.
    /// </summary>
    private int X(System.Windows.Input.MouseEventArgs e) => (int)e.GetPosition(ScreenImage).X;
    private int Y(System.Windows.Input.MouseEventArgs e) => (int)e.GetPosition(ScreenImage).Y;

    /// <summary>
    /// Left and any unlisted button map to 1, so Right gives 2 and XButton2 gives 5.
    /// </summary>
    private static byte Button(MouseButton button) => button switch
    {
        MouseButton.Right => 2,
        MouseButton.Middle => 3,
        MouseButton.XButton1 => 4,
        MouseButton.XButton2 => 5,
        _ => 1,
    };

    /// <summary>
    /// Resolves the real key, for example Alt+F arrives as Key.System with SystemKey F. Returning
    /// false leaves the event unhandled.
    /// </summary>
    private bool Key(System.Windows.Input.KeyEventArgs e, bool up)
    {
        // 系统键(Alt + 字母)要从 SystemKey 取
        var key = e.Key == InputKey.System ? e.SystemKey : e.Key == InputKey.ImeProcessed ? e.ImeProcessedKey : e.Key;
        var virtualKey = System.Windows.Input.KeyInterop.VirtualKeyFromKey(key);
        // Keys with no virtual-key equivalent stay local instead of being sent with a zero code.
        if (virtualKey == 0) return false;
        var scan = (int)MapVirtualKey((uint)virtualKey, 0);
        // Marks navigation keys, Windows/menu keys, numpad divide, NumLock and the right Ctrl/Alt
        // as extended keys, so the station can tell them from their numpad or left-side twins.
        bool extended = key is InputKey.PageUp or InputKey.PageDown or InputKey.End or InputKey.Home
            or InputKey.Left or InputKey.Up or InputKey.Right or InputKey.Down
            or InputKey.PrintScreen or InputKey.Insert or InputKey.Delete
            or InputKey.LWin or InputKey.RWin or InputKey.Apps
            or InputKey.Divide or InputKey.NumLock or InputKey.RightCtrl or InputKey.RightAlt;
        return _vm.Key(virtualKey, scan, extended, up);
    }

    // 扫描码由操作系统按虚拟键映射得出。
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);
}
