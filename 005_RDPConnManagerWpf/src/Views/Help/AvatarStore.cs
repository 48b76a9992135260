using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using RDPConnManager.Data.Api;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>The team's avatars, loaded from the server in one call and kept by login (case-insensitive).</summary>
public static class AvatarStore
{
    private static Dictionary<string, BitmapSource> _avatars = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Raised on the UI thread after a load replaced the avatars.</summary>
    public static event Action? Changed;

    /// <summary>The person's avatar, or <see langword="null"/> when none is known.</summary>
    public static BitmapSource? Of(string login) => _avatars.GetValueOrDefault(login);

    /// <summary>Fetches every avatar off the UI thread and swaps them in on the owner's dispatcher.
    /// A failed fetch keeps the avatars already loaded; a picture that does not decode is left out.</summary>
    public static async void Load(ApiConnectionStore api, Window owner)
    {
        Dictionary<string, byte[]> raw;
        try
        {
            raw = await Task.Run(api.GetAvatars);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException)
        {
            ErrorLog.Write("AvatarStore.Load", ex);
            return;
        }
        await owner.Dispatcher.InvokeAsync(() =>
        {
            var loaded = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
            foreach (var (login, data) in raw)
            {
                try
                {
                    if (data.Length > 0 && FeedbackFiles.Decode(data) is { } image) loaded[login] = AvatarImages.Crop(image);
                }
                catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException
                    or InvalidOperationException or COMException or OverflowException)
                {
                    // An unreadable picture shows as initials, like no picture.
                }
            }
            _avatars = loaded;
            Changed?.Invoke();
        });
    }
}
