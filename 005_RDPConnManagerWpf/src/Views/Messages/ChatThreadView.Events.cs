/*
 * Handles the chat panel's input events and keeps the scroll position steady when older history is
 * inserted. Images come in four ways: clipboard paste, a dropped file, the file dialog, or a
 * screen snip. Each one ends in the view model's AttachImage or AttachFile, and file paths all go
 * through AttachPath. OnHistoryPrepending must run before the view model grows the item collection
 * and OnHistoryPrepended after it. The two share the _anchor field, and the second also clears
 * _stuck and moves the _scroll offset.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.Views.Messages;

// Chat-thread event code (clipboard/file paste, emoji popup, history-prepend scroll anchoring, image viewer)
// — split off the markup-owning ChatThreadView.cs partial.
public partial class ChatThreadView
{
  // 剪贴板被其他程序占着时 HasImage 偶尔也会抛 COMException —— 吞掉，按钮点不亮就点不亮。
  private void ComposeBox_PreviewCanExecute(object sender, CanExecuteRoutedEventArgs e)
  {
    // Only Paste is examined, and this handler can only switch the command on; when there is no
    // image, TextBox's own CanPaste result stands.
    if (e.Command != ApplicationCommands.Paste || _vm is null) return;
    try { if (ClipboardImages.HasImage()) { e.CanExecute = true; e.Handled = true; } }
    catch (COMException) { }
  }

  // —— 历史前插：记住第一条可见行及其位置，插入后把它放回原处 ——

  private void OnHistoryPrepending()
  {
    // Cleared first so that, if no visible row is found, OnHistoryPrepended sees no anchor and
    // leaves the offset alone.
    _anchor = null;
    if (_scroll is null) return;
    foreach (object item in ChatList.Items)
    {
      // Rows whose containers are virtualized away or hidden are skipped.
      if (ChatList.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement fe || !fe.IsVisible) continue;
      double top = fe.TranslatePoint(new Point(0, 0), _scroll).Y;
      // Top is relative to the viewport and is negative for a row scrolled partly above it; top
      // -20 with height 50 leaves 30 pixels showing, so that row becomes the anchor.
      if (top + fe.ActualHeight > 0) { _anchor = (item, top); return; } // first partially/fully visible row
    }
  }

  private void OnHistoryPrepended()
  {
    // Does nothing unless OnHistoryPrepending recorded an anchor.
    if (_scroll is null || _anchor is not { } anchor) return;
    _stuck = false;                                    // the offset is mid-expansion, not at the bottom
    int index = ChatList.Items.IndexOf(anchor.Item);   // by object — the collection has ALREADY grown
    if (index < 0) return;
    // Forces containers to be generated for the inserted items so the anchor row's new position
    // can be measured.
    ChatList.UpdateLayout();
    if (ChatList.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement)
    {
      // The anchor row's container was virtualized away — bring it into view so it gets realized.
      if (FindPanel(ChatList) is VirtualizingStackPanel panel) { panel.BringIndexIntoViewPublic(index); ChatList.UpdateLayout(); }
    }
    // Shifts the offset by how far the row moved: recorded Top 10, new top 610 means 600 pixels
    // were inserted above it, so the offset grows by 600 and the row is back at 10.
    if (ChatList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement fe)
      _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + fe.TranslatePoint(new Point(0, 0), _scroll).Y - anchor.Top);
    // Cleared so a later HistoryPrepended without a matching HistoryPrepending does nothing.
    _anchor = null;
  }

  /// <summary>
  /// Depth-first search of the visual tree that returns the first VirtualizingStackPanel found, or
  /// null if there is none.
  /// </summary>
  private static VirtualizingStackPanel? FindPanel(DependencyObject root)
  {
    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
    {
      var child = VisualTreeHelper.GetChild(root, i);
      if (child is VirtualizingStackPanel panel) return panel;
      if (FindPanel(child) is { } found) return found;
    }
    return null;
  }

  // Rows flagged for animation play their entrance once.
  private void BubbleRow_Loaded(object? sender, RoutedEventArgs e)
  {
    if (sender is FrameworkElement fe && fe.DataContext is BubbleRow row && row.Animate)
    {
      // Cleared before playing, so a container that is realized again after virtualization and
      // fires Loaded once more does not replay the entrance.
      row.Animate = false;
      Motion.PlayEntrance(fe, 10);
    }
  }

  // —— 「更多」下拉：面板里藏着一个 Popup，开关走它的父级 Border ——

  private void MoreButton_Click(object? sender, RoutedEventArgs e)
  {
    // The popup is the first Popup among the button's siblings in the same parent panel.
    if ((sender as FrameworkElement)?.Parent is Panel panel
      && panel.Children.OfType<Popup>().FirstOrDefault() is { } menu)
      menu.IsOpen = true;
  }

  private void MoreMenu_Click(object? sender, RoutedEventArgs e)
  {
    // Menu items sit directly in the Popup, so clicking any of them closes it.
    if ((sender as FrameworkElement)?.Parent is Popup menu) menu.IsOpen = false;
  }

  // —— 表情：点击插入撰写框（光标处、替换选中文本）——

  private void EmojiButton_Click(object? sender, RoutedEventArgs e) => EmojiPopup.IsOpen = !EmojiPopup.IsOpen;

  private void Emoji_Click(object? sender, RoutedEventArgs e)
  {
    // The emoji text comes from the clicked element's Tag.
    if ((sender as FrameworkElement)?.Tag is not string token || ComposeBox is null) return;
    int at = ComposeBox.SelectionStart;
    // Replaces the selection at the caret; "abcd" with start 1 and length 2 becomes "ad" and then
    // "aXd" for token "X", and the caret moves to 2.
    string text = ComposeBox.Text.Remove(at, ComposeBox.SelectionLength).Insert(at, token);
    // A MaxLength of 0 means no limit, so only a positive limit can reject the insert.
    if (text.Length > ComposeBox.MaxLength && ComposeBox.MaxLength > 0) return;  // no room — leave it alone
    ComposeBox.Text = text;
    ComposeBox.SelectionStart = at + token.Length;
    ComposeBox.SelectionLength = 0;
    ComposeBox.Focus();
  }

  // —— 截图与图片 ——

  private async void Snip_Click(object? sender, RoutedEventArgs e)
  {
    if (_vm is null) return;
    var owner = Window.GetWindow(this);
    var shot = await ScreenSnipWindow.SnipAsync(owner);   // null = cancelled
    if (shot is not null) _vm.AttachImage(shot, null);
    owner?.Activate();      // the window came back over us — hand it back
    FocusCompose();
  }

  // —— 附件文件：文件对话框 + 粘贴/拖放的逃生口 ——

  private void AttachFile_Click(object? sender, RoutedEventArgs e)
  {
    if (_vm is null) return;
    // The filter takes the form of a localized description, then a bar, then the extension
    // patterns.
    var dialog = new OpenFileDialog { Filter = L.T("main.chat.imageFilter") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff" };
    // ShowDialog returns bool?, so both cancel (false) and null stop here.
    if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
    AttachPath(dialog.FileName);
    FocusCompose();
  }

  private void AttachPath(string path)
  {
    // The whole file is read into memory. Only I/O and access errors are caught and shown as a
    // warning; other exceptions propagate.
    try { _vm?.AttachFile(File.ReadAllBytes(path), Path.GetFileName(path)); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      new DialogService(() => Window.GetWindow(this))
        .Warning(L.F("main.chat.imageFailed", ("error", ex.Message)), L.T("main.feature.messages"));
    }
  }

  // Reopens the editor over the pending image and keeps its file name.
  private void EditImage_Click(object? sender, RoutedEventArgs e)
  {
    if (_vm?.PendingImage is not { } draft) return;
    var editor = new ScreenshotEditorWindow(draft.Source) { Owner = WindowOwnership.Usable(Window.GetWindow(this)) };
    // Cancelling the editor leaves the pending draft unchanged.
    if (editor.ShowDialog() == true && editor.Result is not null)
      _vm.AttachImage(editor.Result, draft.FileName);
  }

  private void ComposeBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
  {
    if (e.Command != ApplicationCommands.Paste || _vm is null) return;
    try
    {
      // A bitmap wins over a file list. If neither is present the event stays unhandled and
      // TextBox pastes text as usual.
      if (ClipboardImages.GetImage() is { } image)
      {
        e.Handled = true;
        _vm.AttachImage(image, null);
        FocusCompose();
      }
      else if (Clipboard.ContainsFileDropList()
        && Clipboard.GetFileDropList().Cast<string>().FirstOrDefault(ChatImages.LooksLikeImage) is { } file)
      {
        e.Handled = true;
        AttachPath(file);
      }
    }
    catch (COMException ex)
    {
      // Marked handled so TextBox does not attempt its own paste on the busy clipboard.
      e.Handled = true;
      new DialogService(() => Window.GetWindow(this))
        .Warning(L.F("main.chat.clipboardBusy", ("error", ex.Message)), L.T("main.feature.messages"));
    }
  }

  /// <summary>
  /// Returns the first dropped path that LooksLikeImage accepts, or null when the drag carries no
  /// file list.
  /// </summary>
  private static string? DroppedImage(DragEventArgs e) =>
    e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] files
      ? files.FirstOrDefault(ChatImages.LooksLikeImage) : null;

  private void ListArea_DragOver(object? sender, DragEventArgs e)
  {
    bool image = DroppedImage(e) is not null;
    e.Effects = image ? DragDropEffects.Copy : DragDropEffects.None;
    DropHint.Visibility = image ? Visibility.Visible : Visibility.Collapsed;
    e.Handled = true;   // don't let a stray text/file drop ride to the host
  }

  private void ListArea_DragLeave(object? sender, DragEventArgs e) => DropHint.Visibility = Visibility.Collapsed;

  private void ListArea_Drop(object? sender, DragEventArgs e)
  {
    DropHint.Visibility = Visibility.Collapsed;
    // Non-image drops are still marked handled but attach nothing.
    if (DroppedImage(e) is { } path) { AttachPath(path); FocusCompose(); }
    e.Handled = true;   // don't let a stray text/file drop ride to the host
  }

  private void OnImageOpen(ChatImageItem item, string from)
  {
    if (_vm is null) return;
    // The viewer is modeless and receives the view model's loader so it can fetch the full-size
    // image itself.
    var viewer = new ChatImageWindow(item, from, _vm.LoadFullImageAsync) { Owner = WindowOwnership.Usable(Window.GetWindow(this)) };
    viewer.Show();
  }
}
