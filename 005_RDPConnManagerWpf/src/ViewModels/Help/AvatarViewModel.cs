using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Views.Help;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>The "change avatar" dialog: preview of the current photo, picking a file or pasting from the clipboard.
/// The picture gets cropped on selection; on OK the result goes to the server.</summary>
public sealed class AvatarViewModel : WindowViewModel
{
    private readonly ApiConnectionStore? _api;
    private BitmapSource? _image;
    /// <summary>
    /// Kept apart from _image so Photo can report "no picture" after removal. SetImage clears it,
    /// so picking or pasting a new image undoes a removal.
    /// </summary>
    private bool _removed;
    private string _statusText = "";

    public AvatarViewModel(ApiConnectionStore? api, string login, string name, BitmapSource? current)
    {
        _api = api;
        _image = current;
        Login = login;
        Name = name;
        ChooseCommand = new RelayCommand(Choose);
        PasteCommand = new RelayCommand(Paste);
        RemoveCommand = new RelayCommand(() => { _image = null; _removed = true; OnPropertyChanged(nameof(Photo)); });
        SaveCommand = new AsyncRelayCommand(SaveAsync);
    }

    public string Login { get; }
    public string Name { get; }

    /// <summary>The current picture (already cropped), or <see langword="null"/> if there is none. After removal — null so the
    /// preview shows the default silhouette instead of the old photo.</summary>
    public BitmapSource? Photo => _removed ? null : _image;

    /// <summary>Status / error message (bottom line).</summary>
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public ICommand ChooseCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand RemoveCommand { get; }
    public AsyncRelayCommand SaveCommand { get; }

    private void SetImage(BitmapSource source)
    {
        // Cropping happens only here, so Photo and the PNG sent on save are always the cropped
        // version.
        _image = AvatarImages.Crop(source);
        _removed = false;
        StatusText = "";
        OnPropertyChanged(nameof(Photo));
    }

    private void Choose()
    {
        var dialog = new OpenFileDialog { Title = L.T("help.avatar.pickTitle"), Filter = L.T("help.avatar.pickFilter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        var owner = Dialogs.Owner;
        // With no owner window, the file dialog opens unowned instead of failing.
        if (!(owner is null ? dialog.ShowDialog() == true : dialog.ShowDialog(owner) == true))
        {
            return;
        }
        try
        {
            // Decode returns null for content it cannot read. That case and read errors show the
            // same message.
            var decoded = FeedbackFiles.Decode(File.ReadAllBytes(dialog.FileName));
            if (decoded is not null)
            {
                SetImage(decoded);
            }
            else
            {
                StatusText = L.T("help.avatar.unsupported");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = L.T("help.avatar.unsupported");
        }
    }

    private void Paste()
    {
        try
        {
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } raw)
            {
                // Pasted bitmaps are brought to 96 DPI before cropping, matching what Decode
                // produces for files.
                SetImage(FeedbackFiles.To96Dpi(raw));
            }
            else
            {
                StatusText = L.T("help.avatar.noClipboardImage");
            }
        }
        catch (COMException)
        {
            StatusText = L.T("help.avatar.noClipboardImage");
        }
    }

    private async Task SaveAsync()
    {
        // Encode the picture to PNG on the UI thread, do the HTTP save off it.
        var data = _image is not null && !_removed ? AvatarImages.ToPng(_image) : null;
        // Without an API connection, the dialog closes as accepted and nothing is sent.
        if (_api is null)
        {
            RequestClose(true);
            return;
        }
        try
        {
            var api = _api;
            await Task.Run(() => api.SetMyAvatar(data));
            RequestClose(true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            // On a listed failure the dialog stays open and shows the error, so the user can
            // retry. Other exception types propagate.
            StatusText = L.F("help.avatar.saveFailed", ("error", ex.Message));
        }
    }
}
