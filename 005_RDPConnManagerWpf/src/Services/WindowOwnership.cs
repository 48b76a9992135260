using System.Windows;
using System.Windows.Input;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Picks owners for dialogs and windows: only a window that is shown and not yet closed can own
/// another, so a closed or never-shown owner gives way to the window the user last worked in.
/// </summary>
public static class WindowOwnership
{
    private static WeakReference<Window>? _lastActive;

    /// <summary>Remembers the window that last took keyboard focus, the fallback owner while the app is in the background.</summary>
    public static void Install() =>
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((sender, _) => _lastActive = new WeakReference<Window>((Window)sender)));

    /// <summary>The window itself when it can own others, else the main window when that can, else null.</summary>
    public static Window? Usable(Window? window)
    {
        if (window is not null && CanOwn(window))
        {
            return window;
        }

        var main = Application.Current?.MainWindow;
        return main is not null && CanOwn(main) ? main : null;
    }

    /// <summary>The active window of the program (not <paramref name="exclude"/>), else the one last used, else <paramref name="fallback"/> when usable.</summary>
    public static Window? ActiveWindow(Window? fallback, Window? exclude = null)
    {
        var active = Application.Current?.Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, exclude) && CanOwn(w));
        if (active is not null)
        {
            return active;
        }

        if (_lastActive is not null && _lastActive.TryGetTarget(out var last) && !ReferenceEquals(last, exclude) && CanOwn(last))
        {
            return last;
        }

        return Usable(fallback);
    }

    /// <summary>The owner for a dialog asked for with <paramref name="owner"/>.</summary>
    public static Window? OwnerFor(Window? owner) =>
        owner is not null && CanOwn(owner) ? owner : ActiveWindow(owner);

    // A window has a presentation source from Show until Closed; WPF refuses any other as owner.
    private static bool CanOwn(Window window) => PresentationSource.FromVisual(window) is not null;
}
