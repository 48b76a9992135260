using System.IO;
using System.Windows;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.ViewModels.Messages;
using RDPConnManager.Wpf.Views.Messages;
using Point = System.Windows.Point;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Owns the messaging UI: the contacts rail and panel plus the stack of
/// independent chat popups, each owned by the main window so moving,
/// resizing or minimizing the main window carries them along. The popups
/// stack to the LEFT of the panel.
/// </summary>
public sealed class ChatDock
{
    /// <summary>
    /// Hovering the rail waits this long before opening the panel as a preview.
    /// </summary>
    static readonly TimeSpan HoverOpenDelay = TimeSpan.FromMilliseconds(380);
    /// <summary>
    /// Leaving rail and panel waits this long before an unpinned panel hides.
    /// </summary>
    static readonly TimeSpan HoverCloseDelay = TimeSpan.FromMilliseconds(450);
    /// <summary>
    /// OpenChat closes the oldest popups so that at most this many are ever open.
    /// </summary>
    public const int MaxPopups = 3;
    /// <summary>
    /// Horizontal step between neighbouring popups; Layout adds it back to each left edge, so
    /// adjacent popups overlap by this much.
    /// </summary>
    const double Gap = 4;
    readonly Window _owner;
    readonly IMessagingApi _api;
    readonly string _myId;
    readonly Action _changed;
    readonly Action<string> _openFull;
    readonly Action _openMessages;
    readonly Action _openTeam;
    readonly ContactsViewModel _contacts;
    readonly List<ChatPopupWindow> _popups = new();
    readonly DispatcherTimer _hover = new();
    /// <summary>Refreshes the contacts every 60 s while the panel is
    /// closed.</summary>
    readonly DispatcherTimer _railRefresh = new() { Interval = TimeSpan.FromSeconds(60) };
    readonly AppConfig _config;
    ContactsPanelWindow? _panel;

    const double DockOverlap = 12;

    /// <summary>
    /// True when the panel was opened by click or gained activation; a pinned panel ignores
    /// hover-out.
    /// </summary>
    bool _pinned;
    /// <summary>
    /// The latest hover state; the hover timer's tick opens or closes the panel from it.
    /// </summary>
    bool _hoverOpen;

    /// <summary>
    /// SetWindowPos flags: keep the z-order, do not activate, do not reorder the owner.
    /// </summary>
    const int NoZOrder = 0x0004, NoActivate = 0x0010, NoOwnerZOrder = 0x200;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, int flags);

    public ChatDock(
        Window owner,
        IMessagingApi api,
        string myId,
        Action changed,
        Action<string> openFull,
        Action openMessages,
        Action openTeam,
        AppConfig config)
    {
        _owner = owner;
        _config = config;
        _api = api;
        _myId = myId;
        _changed = changed;
        _openFull = openFull;
        _openMessages = openMessages;
        _openTeam = openTeam;

        // Picking a contact opens its chat popup.
        _contacts = new ContactsViewModel(_api, _myId, id => OpenChat(id), _openMessages, _openTeam);
        Rail = new ContactsRail(_contacts);
        Rail.HoverChanged += over => Hover(over);
        Rail.HeadClicked += () =>
        {
            // A docked panel never toggles closed; a click only makes sure it is open and pinned.
            if (IsDocked)
                Open(true);
            else switch ((_panel?.JustHidden, _panel?.IsOpen, _pinned))
            {
                case (true, _, _):      // A click already dismissed the pinned
                    break;              // panel by stealing its focus.
                case (_, true, true):   // Pinned and open: the toggle closes
                    _panel!.HidePanel();
                    break;
                default:                // Hover preview (or closed): pin it open
                    Open(true);
                    break;
            }
        };
        // One-shot timer: it stops itself and then acts on the hover state current at the tick.
        _hover.Tick += (_, _) =>
        {
            _hover.Stop();
            if (_hoverOpen)
                Open(pin: false);
            else if (!_pinned)
                _panel?.HidePanel();
        };
        // An open panel is assumed to keep its own list fresh, so the rail only refreshes while
        // the panel is closed.
        _railRefresh.Tick += (_, _) =>
        {
            if (_panel?.IsOpen != true)
                _ = _contacts.RefreshAsync();
        };
        _railRefresh.Start();
        _ = _contacts.RefreshAsync();
        owner.Closed += (_, _) => _railRefresh.Stop();

        owner.LocationChanged += (_, _) => Layout();
        owner.SizeChanged += (_, _) => Layout();
        owner.StateChanged += (_, _) => Layout();
        // Clicking into the main window dismisses a floating panel, but never a docked one.
        owner.Activated += (_, _) =>
        {
            if (!IsDocked)
                _panel?.HidePanel();
        };

        // Docking is applied after the window has loaded, because placement needs a laid-out
        // window with a presentation source.
        if (IsDocked)
            owner.Dispatcher.BeginInvoke(() =>
            {
                if (IsDocked && owner.IsVisible)
                    ApplyDock();
            }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Switches between docked and floating modes; the rail shifts right by the panel width (324)
    /// while docked.
    /// </summary>
    void ApplyDock()
    {
        bool docked = IsDocked;
        Rail.Margin = docked ? new Thickness(324, 0, 0, 0) : new Thickness();
        if (_panel is not null)
            _panel.Docked = docked;
        // A docked panel is reopened unpinned once layout has run; a floating one only has the
        // popups re-placed.
        if (docked)
            _owner.Dispatcher.BeginInvoke(() => { if (IsDocked) Open(pin: false); }, DispatcherPriority.Loaded);
        else
            _owner.Dispatcher.BeginInvoke(Layout, DispatcherPriority.Loaded);
    }

    public bool IsDocked => _config.ContactsDocked;

    public void SetDocked(bool docked)
    {
        if (_config.ContactsDocked == docked)
            return;
        // The new mode takes effect even when saving the config fails; it only would not persist.
        _config.ContactsDocked = docked;
        try { _config.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        ApplyDock();
    }

    public bool IsPanelOpen => _panel?.IsOpen == true;
    public ContactsRail Rail { get; }
    public IReadOnlyList<ChatPopupWindow> Popups => _popups;

    public ChatPopupWindow? Popup(string userId) => _popups.FirstOrDefault(p => p.UserId == userId);

    public void TogglePanel()
    {
        if (IsDocked)
            Open(pin: true);
        else if (_panel?.IsOpen == true)
            _panel.HidePanel();
        else if (_panel?.JustHidden == true)
            return;                 // A click already dismissed the pinned
        else                        // panel by stealing its focus.
            Open(pin: true);
    }

    /// <summary>
    /// Creates the panel on first use and hooks its events once; pin only ever sets _pinned, never
    /// clears it.
    /// </summary>
    void Open(bool pin)
    {
        _hover.Stop();
        if (_panel is null)
        {
            _panel = new ContactsPanelWindow(_contacts)
            {
                Owner = _owner,
                Docked = IsDocked,
            };
            _panel.DockToggled += SetDocked;
            // Hiding the panel clears the pin and frees its space for the popups.
            _panel.PanelHidden += () =>
            {
                _pinned = false;
                _contacts.IsPanelOpen = false;
                Layout();
            };
            _panel.HoverChanged += over => Hover(over);
            // Any activation of the panel, such as a click inside it, pins it.
            _panel.Activated += (_, _) => _pinned = true;
        }
        _pinned |= pin;
        _panel.ShowPanel(PanelArea(), _owner, pin);
        _contacts.IsPanelOpen = true;
        Layout();
    }

    void Hover(bool over)
    {
        if (IsDocked)
            return;
        _hoverOpen = over;
        _hover.Stop();
        // Hover over an open panel needs no timer, and hover-out of a pinned or closed panel needs
        // none either.
        if (over && _panel?.IsOpen == true) return;
        if (!over && (_pinned || _panel?.IsOpen != true)) return;
        // Opening waits a beat so you can pass over the rail without the
        // panel popping under the pointer. Closing is short, but still
        // gives a glide into the panel (which holds the pointer open).
        _hover.Interval = over ? HoverOpenDelay : HoverCloseDelay;
        _hover.Start();
    }

    /// <summary>Hides the panel unless it is docked.</summary>
    public void HidePanel()
    {
        if (!IsDocked)
            _panel?.HidePanel();
    }

    /// <summary>Refreshes the contacts, whether the panel is open or not.</summary>
    public void RefreshPanel() => _ = _contacts.RefreshAsync();

    public void OpenChat(string userId, bool activate = true)
    {
        var existing = Popup(userId);
        if (existing is not null)
        {
            existing.ViewModel.IsMinimized = false;
            if (activate)
                existing.Activate();
            return;
        }
        // Closing removes the popup from _popups through its Closed handler, which is what ends
        // this loop.
        while (_popups.Count >= MaxPopups)
            _popups[0].Close();                 // evict the oldest stack window
        // A new popup is added at the end of the list, so index 0 is always the oldest.
        var popup = new ChatPopupWindow(_api, _myId, userId, _contacts.Person(userId), _changed, _openFull)
        {
            Owner = _owner,
            ShowActivated = activate,
            // Off-screen until Layout() places it.
            Left = -32_000,
            Top = -32_000,
        };
        // A popup always shows its contact's current name and photo: when
        // the contact rows change, the popup's person is updated.
        void onContactsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ContactsViewModel.Rows))
                popup.ViewModel.UpdatePerson(_contacts.Person(userId));
        }
        _contacts.PropertyChanged += onContactsChanged;
        popup.LayoutChanged += Layout;
        // An active popup closing hands activation back to the panel or
        // the main window instead of letting another window take it.
        popup.Closing += (_, e) =>
        {
            // Only a close that actually proceeds, from the active popup, moves activation
            // elsewhere.
            if (!e.Cancel && popup.IsActive)
            {
                if (_panel?.IsOpen == true) _panel.Activate();
                else if (_owner.IsVisible) _owner.Activate();
            }
        };
        popup.Closed += (_, _) =>
        {
            // Unhooks from the long-lived contacts view model so the closed popup is not kept
            // alive or updated.
            _contacts.PropertyChanged -= onContactsChanged;
            _popups.Remove(popup);
            Layout();
        };
        _popups.Add(popup);
        Layout();
        popup.Show();
    }

    public void CloseAll()
    {
        // Close() removes each popup from `_popups` (its Closed handler), so
        // close a snapshot rather than enumerating the live list.
        foreach (var popup in _popups.ToList())
            popup.Close();
        _panel?.Close();
        _panel = null;
    }

    Rect ContentArea() => ContentAreaOf(_owner);

    /// <summary>
    /// Screen rectangle in DIPs of the owner's content, minus the header and status rows when the
    /// content is a three-row grid. For example, a 600-tall grid with a 40 header and 24 status bar
    /// gives an area 536 tall that starts 40 lower.
    /// </summary>
    public static Rect ContentAreaOf(Window owner)
    {
        // The content grid (title header, body, status bar), not the window:
        // the popups dock above the status bar and start below the title
        // header.
        var content = owner.FindName("RootGrid") as FrameworkElement
            ?? owner.Content as FrameworkElement;
        // PointToScreen gives physical pixels, so both corners map through
        // the CompositionTarget's TransformFromDevice into DIPs.
        var target = content is null ? null : PresentationSource.FromVisual(content)?.CompositionTarget;
        // With no presentation source yet (not shown), this falls back to the window's own DIP
        // bounds.
        if (target is null)
            return new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
        var inverted = target.TransformFromDevice;
        var screenLeft = inverted.Transform(content!.PointToScreen(new Point(0, 0)));
        var screenRight = inverted.Transform(
            content.PointToScreen(new Point(content.ActualWidth, content.ActualHeight)));
        // Rect(Point, Point) normalises the corners, so the result has a non-negative size.
        var area = new Rect(screenLeft, screenRight);
        if (content is System.Windows.Controls.Grid { RowDefinitions.Count: 3 } grid)
        {
            double top = grid.RowDefinitions[0].ActualHeight;
            double bottom = grid.RowDefinitions[2].ActualHeight;
            area = new Rect(area.Left, area.Top + top, area.Width,
                            Math.Max(0, area.Height - top - bottom));
        }
        return area;
    }

    /// <summary>
    /// The content area, cut off at the rail's left edge when the rail lies within it.
    /// </summary>
    Rect PanelArea()
    {
        var area = ContentArea();
        // The area stops at the rail's left edge when the rail lies
        // inside the content area.
        if (!Rail.IsVisible || PresentationSource.FromVisual(Rail)?.CompositionTarget is not { } target)
            return area;
        double contentLeft = target.TransformFromDevice
            .Transform(Rail.PointToScreen(new Point(0, 0))).X;
        return contentLeft > area.Left && contentLeft < area.Right
            ? new Rect(area.Left, area.Top, contentLeft - area.Left, area.Height)
            : area;
    }

    /// <summary>
    /// Right to left: the panel (324 wide) sits at the right edge minus 8, and the popups, 352 wide
    /// and bottom-aligned, sit to its left. For example, with area.Right 1000 and the panel open,
    /// the first popup spans 316 to 668 and the next ends at 320.
    /// </summary>
    void Layout()
    {
        // No placement while the main window is minimized: the taskbar's
        // minimize animation would otherwise sweep the popups into it.
        // Restoring runs another Layout (StateChanged), so they come back.
        if (_owner.WindowState == WindowState.Minimized || !_owner.IsLoaded)
            return;
        var area = PanelArea();
        if (_panel?.IsOpen == true)
            _panel.Place(area, _owner);
        double right = area.Right - 8;
        if (_panel?.IsOpen == true)
            right -= 324;
        for (int i = _popups.Count - 1; i >= 0; i--)   // stack-0 popup sits rightmost
        {
            var popup = _popups[i];
            double height = popup.DockHeight;
            double left = right - 352;
            PlaceOnScreen(popup, new Rect(left, area.Bottom - height, 352, height), _owner);
            right = left + Gap;
        }
    }

    /// <summary>Places a window by a DIP rectangle: the size is set in
    /// DIPs, the position is converted to device pixels through the
    /// CompositionTarget of <paramref name="reference"/>. Applied twice:
    /// the DPI can lag one move event.</summary>
    public static void PlaceOnScreen(Window window, Rect dip, Window reference)
    {
        // Without a presentation source the DIP values are assigned directly.
        if (PresentationSource.FromVisual(reference)?.CompositionTarget is not { } target)
        {
            window.Left = dip.Left;
            window.Top = dip.Top;
            window.Width = dip.Width;
            window.Height = dip.Height;
            return;
        }
        // The size is set in DIPs first, so WPF's own size agrees with the device-pixel size
        // applied next.
        window.Width = dip.Width;
        window.Height = dip.Height;
        var transform = target.TransformToDevice;
        var topLeft = transform.Transform(dip.TopLeft);
        var bottomRight = transform.Transform(dip.BottomRight);
        nint hwnd = new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle();
        // Placed twice because the DPI can lag one move event; the second pass settles the
        // position once the DPI has caught up.
        for (int pass = 0; pass < 2; pass++)
            SetWindowPos(hwnd, 0,
                (int)Math.Round(topLeft.X), (int)Math.Round(topLeft.Y),
                (int)Math.Round(bottomRight.X - topLeft.X),
                (int)Math.Round(bottomRight.Y - topLeft.Y),
                NoZOrder | NoActivate | NoOwnerZOrder);
    }
}
