/*
 * Builds the ordered step lists for two guided tours, one for startup and one over the main
 * window, and provides the screen-geometry helpers they rely on. Each step's target is a deferred
 * Func<Rect?> built by Of, so ScreenRect measures the element only when the step is shown.
 * MainWindowSteps looks up named elements through FindName and adds optional steps only when their
 * element exists and is visible. WorkArea and WindowRect return rectangles in the same
 * device-independent screen space, so they can be compared with step targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Keys for the Sydanor menu entries and the element-locating rules of the guided tour.
/// Targets are resolved when the step appears.</summary>
public static class Tutorials
{
    /// <summary>
    /// SydanorItem compares the Tag of each top-level RightMenu item against this string.
    /// </summary>
    public const string SydanorTag = "sydanor";

    /// <summary>A step target resolved when the step is shown: the element's screen rect in device-independent
    /// units, or null if it is not present.</summary>
    public static Func<Rect?> Of(FrameworkElement element) => () => ScreenRect(element);

    /// <summary>Screen rect of an element in device-independent units, or null if it is not on screen.</summary>
    public static Rect? ScreenRect(FrameworkElement? element)
    {
        // Returns null for elements that are hidden, collapsed, have a collapsed ancestor, or have
        // not been laid out yet, which leaves ActualWidth below 1.
        if (element == null || !element.IsVisible || element.ActualWidth < 1) return null;
        var source = PresentationSource.FromVisual(element);
        var comp = source?.CompositionTarget;
        // An element that is not attached to a shown window has no presentation source, so there
        // is no transform to use.
        if (comp == null) return null;
        // PointToScreen returns device pixels, and this matrix converts them to device-independent
        // units; at 150% scaling, device point (300,150) becomes (200,100).
        var inv = comp.TransformFromDevice;
        var topLeft = inv.Transform(element.PointToScreen(new Point(0, 0)));
        // Each corner is converted on its own, and Rect(Point, Point) builds the smallest
        // rectangle that holds both.
        var bottomRight = inv.Transform(element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight)));
        return new Rect(topLeft, bottomRight);
    }

    /// <summary>
    /// The first step has no target, and the other four point at the four passed elements in order;
    /// their rectangles are read only when each step is shown.
    /// </summary>
    public static IReadOnlyList<TutorialStep> Startup(
        FrameworkElement local, FrameworkElement api,
        FrameworkElement skip, FrameworkElement open)
    {
        return
        [
            new TutorialStep(
                L.F("tutorial.startup.hello.title", ("name", "Sydanor Ping")),
                L.T("tutorial.startup.hello.text"),
                null,
                DogMood.Wave),
            new TutorialStep(
                L.T("tutorial.startup.local.title"),
                L.T("tutorial.startup.local.text"),
                Of(local), DogMood.Point),
            new TutorialStep(
                L.T("tutorial.startup.api.title"),
                L.T("tutorial.startup.api.text"),
                Of(api), DogMood.Happy),
            new TutorialStep(
                L.T("tutorial.startup.skip.title"),
                L.T("tutorial.startup.skip.text"),
                Of(skip), DogMood.Curious),
            new TutorialStep(
                L.T("tutorial.startup.open.title"),
                L.T("tutorial.startup.open.text"),
                Of(open), DogMood.Proud),
        ];
    }

    /// <summary>The tour over the main window.</summary>
    public static List<TutorialStep> MainWindowSteps(IMainHost host)
    {
        var window = host.Owner;
        // The admin step needs both conditions: a shared store and an admin user.
        var isEnterprise = host.Db.Store.IsShared && host.IsAdmin;

        var tools = window.FindName("TreeTools") as Panel;
        // Returns the button only if it is a direct child of the TreeTools panel; if that panel is
        // missing, the `== true` check fails and the result is null.
        Button? Tool(string name)
        {
            var b = window.FindName(name) as Button;
            return b != null && tools?.Children.Contains(b) == true ? b : null;
        }
        // Only Visibility.Visible counts, so Hidden and Collapsed both give null; the visibility
        // of ancestors is not checked here.
        FrameworkElement? Stat(string name)
        {
            var e = window.FindName(name) as FrameworkElement;
            return e != null && e.Visibility == Visibility.Visible ? e : null;
        }
        var rightMenu = window.FindName("RightMenu") as Menu;
        // Only top-level RightMenu items are searched, and the first one whose Tag string matches
        // wins.
        MenuItem? RightEntry(string tag) =>
            rightMenu?.Items.OfType<MenuItem>().FirstOrDefault(m => m.Tag as string == tag);
        var mainMenu = window.FindName("MainMenu") as Menu;
        MenuItem? MainEntry(string name) =>
            mainMenu?.Items.OfType<MenuItem>().FirstOrDefault(m => m.Name == name);

        // The order of the Add calls is the order of the tour, and optional steps are left out
        // rather than added without a target.
        var steps = new List<TutorialStep>();

        steps.Add(new TutorialStep(
            L.F("tutorial.main.hello.title", ("name", "Sydanor Ping")),
            L.T("tutorial.main.hello.text"),
            null, DogMood.Wave));

        // Added even if FindName fails; in that case Of wraps null and ScreenRect returns null
        // when the step is shown.
        steps.Add(new TutorialStep(
            L.T("tutorial.main.tree.title"), L.T("tutorial.main.tree.text"),
            Of(window.FindName("Tree") as FrameworkElement), DogMood.Point));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.search.title"), L.T("tutorial.main.search.text"),
            Of(window.FindName("SearchBox") as FrameworkElement), DogMood.Curious));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.palette.title"), L.T("tutorial.main.palette.text"),
            null, DogMood.Surprised));

        // Falls back to the whole tools panel when the new-client button is not in it; both can be
        // null.
        steps.Add(new TutorialStep(
            L.T("tutorial.main.newItems.title"), L.T("tutorial.main.newItems.text"),
            Of((FrameworkElement?)Tool("NewClientButton") ?? tools), DogMood.Happy));

        var wizards = RightEntry("wizards");
        if (wizards != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.wizards.title"), L.T("tutorial.main.wizards.text"),
                Of(wizards), DogMood.Surprised,
                Shown: () => (window as MainWindow)?.WandBurst()));

        // Added unconditionally, even though Tool may return null here.
        steps.Add(new TutorialStep(
            L.T("tutorial.main.favourites.title"), L.T("tutorial.main.favourites.text"),
            Of(Tool("FavoritesButton")), DogMood.Happy));

        var layoutPicker = Stat("TreeLayoutButton");
        if (layoutPicker != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.layout.title"), L.T("tutorial.main.layout.text"),
                Of(layoutPicker), DogMood.Curious));

        var recordings = Tool("RecordingsButton");
        // Tool checks only membership in the panel, so the visibility test is done here.
        if (recordings != null && recordings.Visibility == Visibility.Visible)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.recordings.title"), L.T("tutorial.main.recordings.text"),
                Of(recordings), DogMood.Point));

        var detailTabs = Stat("DetailTabs");
        if (detailTabs != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.details.title"), L.T("tutorial.main.details.text"),
                Of(detailTabs), DogMood.Point));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.cards.title"), L.T("tutorial.main.cards.text"),
            Of(window.FindName("SessionHost") as FrameworkElement), DogMood.Surprised,
            Steam: true));

        var vpn = Tool("VpnButton");
        if (vpn != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.vpn.title"), L.T("tutorial.main.vpn.text"),
                Of(vpn), DogMood.Curious));

        var calendarPill = Stat("CalendarPill");
        if (calendarPill != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.calendar.title"), L.T("tutorial.main.calendar.text"),
                Of(calendarPill), DogMood.Happy));

        var messagesEntry = RightEntry("messages");
        if (messagesEntry != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.messages.title"), L.T("tutorial.main.messages.text"),
                Of(messagesEntry), DogMood.Wave));

        var feedbackEntry = RightEntry("feedback");
        if (feedbackEntry != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.feedback.title"), L.T("tutorial.main.feedback.text"),
                Of(feedbackEntry), DogMood.Happy));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.account.title"), L.T("tutorial.main.account.text"),
            Of(window.FindName("ProfileButton") as FrameworkElement), DogMood.Point));

        var statusRight = Stat("StatusRight");
        if (statusRight != null)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.statusBar.title"), L.T("tutorial.main.statusBar.text"),
                Of(statusRight), DogMood.Curious));

        if (isEnterprise)
            steps.Add(new TutorialStep(
                L.T("tutorial.main.admin.title"), L.T("tutorial.main.admin.text"),
                Of((window as MainWindow)?.MainMenuTarget("MenuAdmin") ?? MainEntry("MenuAdmin")), DogMood.Happy));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.keys.title"), L.T("tutorial.main.keys.text"),
            null, DogMood.Happy));

        steps.Add(new TutorialStep(
            L.T("tutorial.main.end.title"),
            L.F("tutorial.main.end.text", ("name", "Sydanor Ping")),
            Of((window as MainWindow)?.MainMenuTarget("MenuHelp") ?? MainEntry("MenuHelp")), DogMood.Proud));

        return steps;
    }

    public static MenuItem? SydanorItem(Window window)
    {
        var menu = window.FindName("RightMenu") as Menu;
        // Returns null when the window has no RightMenu.
        if (menu == null) return null;
        // The Sydanor entry is matched by its Tag string, the same way RightEntry matches the other
        // right-menu items.
        return menu.Items.OfType<MenuItem>().FirstOrDefault(m => m.Tag as string == SydanorTag);
    }

    /// <summary>The working area of the monitor the window is on, in device-independent units.
    /// Unlike SystemParameters.WorkArea, this is not limited to the primary monitor, so a second monitor
    /// on the left or above gives negative coordinates.</summary>
    public static Rect WorkArea(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Handle stays zero until the window's native source exists, and without a composition
        // target nothing can be converted, so the primary monitor's work area from
        // SystemParameters is used.
        var comp = hwnd != nint.Zero ? PresentationSource.FromVisual(window)?.CompositionTarget : null;
        if (comp == null) return SystemParameters.WorkArea;

        // WorkingArea is in device pixels for the monitor Screen.FromHandle picks for this window;
        // at 125% scaling, a 1920x1040 area converts to 1536x832.
        var wa = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
        var inv = comp.TransformFromDevice;
        return new Rect(inv.Transform(new Point(wa.Left, wa.Top)), inv.Transform(new Point(wa.Right, wa.Bottom)));
    }

    /// <summary>The screen rect of the window's content, or the window bounds if the content is not on screen.</summary>
    public static Rect WindowRect(Window window)
    {
        // Uses the content's measured rectangle first, then falls back to Left, Top and the actual
        // size, which are already in device-independent units and describe the outer window.
        if (window.Content is FrameworkElement content && ScreenRect(content) is { } rect) return rect;
        return new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
    }

    /// <summary>Freezes a brush and returns it.</summary>
    internal static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }
}
