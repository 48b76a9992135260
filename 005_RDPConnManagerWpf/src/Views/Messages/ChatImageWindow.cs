/*
 * Shows one chat image in its own window. The window first displays the item's thumbnail and swaps
 * in the full image once the caller's load delegate returns its bytes. The constructor builds the
 * whole layout in code: a scrolling image area above a bottom bar with a status caption and the
 * copy and save buttons. The Loaded handler fills _data and the status line. Save writes those raw
 * bytes. Copy takes whatever bitmap is on screen, so it may copy the thumbnail before loading
 * ends, while Save does nothing until then. Failures while loading, saving or copying are shown in
 * the caption.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages
{
    /// <summary>
    /// One image, full size: loaded the moment the window opens &#x2014; until then the
    /// thumbnail is shown &#x2014; with "save as &#x2026;" and copy.
    /// </summary>
    public sealed class ChatImageWindow : Window
    {
        private readonly ChatImageItem _item;
        private readonly Image _image;
        private readonly TextBlock _status;
        /// <summary>
        /// Stays null until the load succeeds, which is what Save checks before offering a file
        /// dialog.
        /// </summary>
        private byte[]? _data;

        public ChatImageWindow(ChatImageItem item, string from, Func<ChatImageItem, System.Threading.Tasks.Task<byte[]>> load)
        {
            _item = item;
            // Uniform with DownOnly keeps the aspect ratio and never scales the image up past its
            // natural size.
            _image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
            _status = new TextBlock { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

            Title = L.F("main.chat.imageWindow.title", ("name", from));
            // The image width plus 40 is clamped between 420 and 85% of the work area; for
            // example, a 1000-pixel image on a 1920 work area gives 1040, and a 200-pixel one
            // gives 420.
            Width = Math.Clamp(item.Meta.Width + 40, 420, SystemParameters.WorkArea.Width * 0.85);
            // Same rule for height, with 110 extra beyond the image height and a floor of 320.
            Height = Math.Clamp(item.Meta.Height + 110, 320, SystemParameters.WorkArea.Height * 0.85);
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "Rcm.Surface.Pane");

            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.HighQuality);
            _image.Source = item.Thumbnail;

            _status.SetResourceReference(StyleProperty, "Rcm.Caption");
            _status.Text = L.T("main.chat.imageWindow.loading");

            var save = Button(L.T("main.chat.imageWindow.saveAs"), "\uE74E", Save);
            var copy = Button(L.T("main.chat.imageWindow.copy"), "\uE8C8", Copy);

            var bar = new DockPanel { Margin = new Thickness(12, 8, 12, 8), LastChildFill = true };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { copy, save } };
            DockPanel.SetDock(actions, Dock.Right);
            bar.Children.Add(actions);
            // Added after the docked actions so LastChildFill gives the caption the remaining
            // width, where long text is trimmed with an ellipsis.
            bar.Children.Add(_status);

            var root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Bottom);
            // The bar must be added first and docked to the bottom so the scroll viewer, added
            // last, fills the space left over.
            root.Children.Add(bar);
            root.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(12), Content = _image });
            Content = root;

            KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
            Loaded += async (_, _) =>
            {
                Motion.PlayEntrance(root, 8);
                try
                {
                    // Only errors that IsServerError accepts are caught below; any other exception
                    // is not handled in this handler.
                    _data = await load(item);
                    var bitmap = ChatImages.Decode(_data);
                    // If decoding yields null, the thumbnail stays on screen, but the status line
                    // still reports the size.
                    if (bitmap is not null) _image.Source = bitmap;
                    // The dimensions come from the item's metadata, not the decoded bitmap, and
                    // the size is the downloaded byte count.
                    _status.Text = L.F("main.chat.imageInfo",
                        ("width", item.Meta.Width), ("height", item.Meta.Height), ("size", Attachment.FormatSize(_data.Length)));
                }
                catch (Exception e) when (ChatThreadViewModel.IsServerError(e))
                {
                    _status.Text = L.F("main.chat.imageFailed", ("error", e.Message));
                }
            };
        }

        private static Button Button(string text, string glyph, Action click)
        {
            var icon = new TextBlock { Text = glyph, FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
            var button = new Button { Margin = new Thickness(8, 0, 0, 0), Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, new TextBlock { Text = text } } } };
            // Adapts the routed Click event to a parameterless action.
            button.Click += (_, _) => click();
            return button;
        }

        private void Save()
        {
            if (_data is null) return;
            // The type detected from the bytes takes precedence; the metadata content type is used
            // only when detection returns null.
            string ext = MessageImage.Extension(MessageImage.Detect(_data) ?? _item.Meta.ContentType);
            // Without a usable file name, the stem is "rcm-" plus the local time formatted
            // yyyyMMdd-HHmmss.
            string stem = string.IsNullOrWhiteSpace(_item.Meta.FileName)
                ? "rcm-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
                : System.IO.Path.GetFileNameWithoutExtension(_item.Meta.FileName);

            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = stem + ext };
            // ShowDialog returns a nullable bool, so a cancelled or dismissed dialog (false or
            // null) both stop here.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                System.IO.File.WriteAllBytes(dialog.FileName, _data);
                _status.Text = L.F("main.chat.imageWindow.saved", ("file", dialog.FileName));
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are reported; the message goes to the caption and the
                // window stays open.
                _status.Text = L.F("main.chat.imageFailed", ("error", e.Message));
            }
        }

        private void Copy()
        {
            // Stops when no image is shown or the source is not a bitmap.
            if (_image.Source is not BitmapSource source) return;
            try
            {
                System.Windows.Clipboard.SetImage(source);
                _status.Text = L.T("main.chat.imageWindow.copied");
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // A COM error here is reported as the clipboard being busy instead of ending the
                // window.
                _status.Text = L.F("main.chat.clipboardBusy", ("error", e.Message));
            }
        }
    }
}
