using System.Windows;
using System.Windows.Media.Imaging;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.ViewModels.Messages;

/// <summary>One image in a chat bubble. The thumbnail is fetched on first render, because the
/// bytes behind it are megabytes and most chats scroll past without showing every picture.</summary>
public sealed class ChatImageItem : ObservableObject
{
    private readonly Func<ChatImageItem, Task>? _loader;
    private BitmapSource? _thumbnail;
    private int _state;
    private bool _failed;

    public ChatImageItem(MessageImage meta, Func<ChatImageItem, Task>? loader, BitmapSource? thumbnail = null,
        byte[]? localData = null)
    {
        Meta = meta;
        _loader = loader;
        _thumbnail = thumbnail;
        // State 0 means not yet fetched, 1 means fetch in flight, 2 means settled; a thumbnail
        // passed in starts settled, so no fetch ever runs for it.
        _state = thumbnail is null ? 0 : 2;

        LocalData = localData;

        // Size comes from metadata only, capped by 220, so the bubble's layout is fixed before any
        // bytes load.
        var size = ChatImages.DisplaySize(meta.Width, meta.Height, 220);
        DisplayWidth = size.Width;
        DisplayHeight = size.Height;
    }

    public MessageImage Meta { get; }

    /// <summary>Decoded image for files this client just sent: rendered before the first bytes leave
    /// the socket. Null for received images.</summary>
    public byte[]? LocalData { get; }

    /// <summary>Fit-to-bubble size, decided from metadata: fixes the layout before the bytes arrive.</summary>
    public double DisplayWidth { get; }

    public double DisplayHeight { get; }

    public string ToolTip => $"{L.T("main.chat.imageOpenTip")}\n" + L.F("main.chat.imageInfo",
        new (string, object)[]
        {
            ("width", Meta.Width),
            ("height", Meta.Height),
            ("size", Attachment.FormatSize(Meta.Size)),
        });

    /// <summary>Null while the fetch is in flight (the placeholder shows instead). Reading it triggers
    /// the fetch, once.</summary>
    public BitmapSource? Thumbnail
    {
        get
        {
            // Without a loader the state stays 0 forever, IsLoading stays false and the getter
            // simply returns whatever thumbnail exists.
            if (_state is 0 && _loader is not null)
            {
                // Set before calling the loader so a re-entrant or repeated binding read cannot
                // start a second fetch.
                _state = 1;

                OnPropertyChanged(nameof(IsLoading));

                // The task is discarded; the loader must report back through SetThumbnail,
                // including on failure, or the item stays loading.
                _ = _loader(this);
            }

            return _thumbnail;
        }
    }

    public bool IsLoading => _state is 1;

    /// <summary>The fetch gave up: deleted file, dead node, corrupt payload.</summary>
    public bool Failed
    {
        get => _failed;
        private set => Set(ref _failed, value);
    }

    internal void SetThumbnail(BitmapSource? image)
    {
        _thumbnail = image;
        _state = 2;
        // A null image counts as a failed fetch, and the state still moves to 2 so the fetch is
        // never retried.
        Failed = image is null;

        OnPropertyChanged(nameof(Thumbnail));
        OnPropertyChanged(nameof(IsLoading));
    }
}
