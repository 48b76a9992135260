using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

// A single conversation's chat panel: message list, compose box, emoji picker, image attach/paste/drop.
public partial class ChatThreadView : UserControl
{
  // margin that only has to hide scroll-math rounding
  private const double StickDistance = 48;

  private ChatThreadViewModel? _vm;
  private Storyboard? _typing;
  private ScrollViewer? _scroll;

  private bool _stuck = true;      // the newest message is in view — keep it that way
  private int _newBelow;           // messages arrived while scrolled away
  private (object Item, double Top)? _anchor;   // first visible row before a history prepend

  public ChatThreadView()
  {
    InitializeComponent();
    EmojiGroups.ItemsSource = ChatThreadViewModel.EmojiGroups;
    DataContextChanged += (_, e) => Attach(e.NewValue as ChatThreadViewModel);
    Typing.IsVisibleChanged += (_, _) => UpdateTypingAnimation();
    Unloaded += (_, _) => _typing?.Stop(this);
    // _scroll doesn't exist until the template is applied, so the first pin waits for
    // ChatList.Loaded.
    ChatList.Loaded += (_, _) => { HookScroll(); if (_stuck) ScrollToEnd(); };
    // a view parked in a Hidden dock slot when messages arrive comes back stale — re-pin then
    IsVisibleChanged += (_, e) => { if (e.NewValue is true && (_stuck || _newBelow > 0)) ScrollToEnd(); };
    // Paste of an image with the box focused: take it here (Bitmap reading), before TextBox's
    // built-in handler sees only the bitmap-as-text rendering. File-copies fall through on purpose.
    CommandManager.AddPreviewExecutedHandler(ComposeBox, ComposeBox_PreviewExecuted);
    // Paste must be enabled while the clipboard holds a screenshot — TextBox's own CanPaste
    // doesn't see bitmaps. This handler can only turn the command ON (e.CanExecute = true);
    // leaving it false changes nothing. The paste itself lands through ComposeBox_PreviewExecuted.
    CommandManager.AddPreviewCanExecuteHandler(ComposeBox, ComposeBox_PreviewCanExecute);
  }

  public void FocusCompose() =>
    Dispatcher.BeginInvoke(() => ComposeBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);

  private void Attach(ChatThreadViewModel? vm)
  {
    // Unhook the previous view model first. Otherwise its events would keep driving this view
    // after a partner switch.
    if (_vm is not null)
    {
      _vm.ScrollToEndRequested -= ScrollToEnd;
      _vm.FocusComposeRequested -= FocusCompose;
      _vm.MessagesArrived -= OnMessagesArrived;
      _vm.HistoryPrepending -= OnHistoryPrepending;
      _vm.HistoryPrepended -= OnHistoryPrepended;
      _vm.ImageOpenRequested -= OnImageOpen;
    }
    _vm = vm;
    if (vm is null) return;
    vm.ScrollToEndRequested += ScrollToEnd;
    vm.FocusComposeRequested += FocusCompose;
    vm.MessagesArrived += OnMessagesArrived;
    vm.HistoryPrepending += OnHistoryPrepending;
    vm.HistoryPrepended += OnHistoryPrepended;
    vm.ImageOpenRequested += OnImageOpen;
    ScrollToEnd();                 // switch to another partner = jump to the newest
    if (IsVisible) FocusCompose(); // the window path already ran it (nothing to focus before Loaded); dock path catches up here
  }

  // The ScrollViewer lives inside ItemsControl's template; hook it on realization.
  private void HookScroll()
  {
    if (_scroll is not null) return;
    ChatList.ApplyTemplate();
    _scroll = (ChatList.Template?.FindName("ChatScroll", ChatList)) as ScrollViewer;
    if (_scroll is not null) _scroll.ScrollChanged += Scroll_Changed;
  }

  /// <summary>
  /// Without a ScrollViewer yet, the view counts as at the bottom, so new content stays pinned.
  /// </summary>
  private bool AtBottom => _scroll is null
    || _scroll.ScrollableHeight - _scroll.VerticalOffset <= StickDistance;

  // Content grew/shrank under a stuck viewport (first paint, image loads): chase the new end.
  // (hiding a message collapses its bubble and doesn't yank a user who scrolled away back down).
  private void Scroll_Changed(object? sender, ScrollChangedEventArgs e)
  {
    if (_scroll is null) return;
    // A change in extent or viewport comes from layout, not from the user. The stick state is
    // kept, and the view chases the end if it is stuck.
    if (e.ExtentHeightChange != 0 || e.ViewportHeightChange != 0)
    {
      if (_stuck) _scroll.ScrollToEnd();
    }
    else _stuck = AtBottom;      // pure user scroll → re-derive the stick state
    // This clears the counter once the user scrolls back down by hand.
    if (_stuck) _newBelow = 0;
    UpdateNewBelow();
    // Scrolling up within 120 of the top fetches the older page.
    if (e.VerticalChange < 0 && _scroll.VerticalOffset < 120
      && _vm is { HasMoreHistory: true, IsLoadingOlder: false })
      _ = _vm.LoadOlderAsync();
  }

  private void ScrollToEnd()
  {
    _stuck = true;
    _newBelow = 0;
    UpdateNewBelow();
    HookScroll();
    // Deferred so layout (and any content still growing) is done first.
    Dispatcher.BeginInvoke(() => _scroll?.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
  }

  private void OnMessagesArrived(int count)
  {
    if (_stuck) ScrollToEnd();
    else { _newBelow += count; UpdateNewBelow(); }   // back to the bottom via stick or "jump"
  }

  private void UpdateNewBelow()
  {
    // The arrow appears only when more than half a viewport is hidden below, or when unread
    // messages are pending.
    bool shown = !_stuck && _scroll is not null
      && _scroll.ScrollableHeight - _scroll.VerticalOffset > _scroll.ViewportHeight / 2; // read up, not "one message away"
    NewBelowText.Text = _newBelow > 0 ? L.N("main.chat.newBelow", _newBelow) : "";
    NewBelowText.Visibility = _newBelow > 0 ? Visibility.Visible : Visibility.Collapsed;
    Visibility wanted = shown || _newBelow > 0 ? Visibility.Visible : Visibility.Collapsed;
    // Return early so the entrance animation plays only on a real change in visibility.
    if (NewBelowButton.Visibility == wanted) return;
    NewBelowButton.Visibility = wanted;
    if (wanted == Visibility.Visible) Motion.PlayEntrance(NewBelowButton, 8);
  }

  private void NewBelow_Click(object sender, RoutedEventArgs e) => ScrollToEnd();
}
