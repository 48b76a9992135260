using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Views.Calendar;

/// <summary>The painted pieces shared by every calendar page: event blocks, week bars, the context
/// menu and icons. Colours come from the theme, so light and dark mode need no per-page code.</summary>
internal static class CalendarVisuals
{
    /// <summary>Height of a week bar and the gap between stacked bars.</summary>
    public const double BarHeight = 22; public const double BarGap = 2;

    /// <summary>Meeting glyph of the icon font.</summary>
    public const string MeetingGlyph = "\uE717";

    /// <summary>A theme resource by key; falls back to grey so a missing key never crashes paint.</summary>
    public static Brush Resource(FrameworkElement owner, string key) =>
        owner.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>Selection ring: the theme Indicator brush as a glow around the element.</summary>
    public static void SetSelected(FrameworkElement element, bool selected)
    {
        // ClearValue is used rather than setting null, so any effect given by a style can come
        // back.
        if (!selected) { element.ClearValue(UIElement.EffectProperty); return; }
        // If the theme has no solid Indicator brush, the fixed green below is used instead.
        var brand = element.TryFindResource("Rcm.Indicator") as SolidColorBrush;
        element.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            ShadowDepth = 0, BlurRadius = 9, Opacity = 1,
            Color = brand?.Color ?? System.Windows.Media.Color.FromRgb(124, 181, 24),
        };
    }

    /// <summary>Right-click opens the event menu at the element, grid-style.</summary>
    public static void ShowMenu(CalendarViewModel vm, CalendarOccurrence o, FrameworkElement target, MouseButtonEventArgs e)
    {
        // The event is marked Handled so the element's own ContextMenu or a parent's does not open
        // as well. Selection is set first, so the menu acts on the event that was clicked.
        e.Handled = true; vm.Selected = o;
        var menu = BuildMenu(vm, o);
        menu.PlacementTarget = target; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    /// <summary>The right-click menu: Open first, then Join for a meeting, then Delete behind a
    /// separator at the very bottom. Every item routes to the view model's own command.</summary>
    public static ContextMenu BuildMenu(CalendarViewModel vm, CalendarOccurrence o)
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item(L.T("calendar.window.open"), "\uE8A7", vm.OpenCommand, o, "Enter"));
        // Join is only offered when the event is a meeting and the service can handle meetings. A
        // meeting on a service without meetings gets no item.
        if (o.Event.Meeting && vm.Service.SupportsMeetings)
            menu.Items.Add(Item(L.T("calendar.meeting.joinMeeting"), MeetingGlyph, vm.JoinCommand, o, null));

        // The separator is added together with Delete, so a menu without Delete never ends in a
        // stray line.
        if (vm.CanDelete(o))
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(Item(L.T("calendar.window.delete"), "\uE74D", vm.DeleteCommand, o, "Del"));
        }
        return menu;
    }

    private static MenuItem Item(string text, string glyph, System.Windows.Input.ICommand? command, object parameter, string? gesture)
    {
        var icon = new TextBlock { Text = glyph, FontSize = 14 };
        // The icon font is a resource reference, so a theme change after the menu is built still
        // applies.
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        // When gesture is null the text is set to empty, so no gesture text is shown.
        return new MenuItem { Header = text, Icon = icon, Command = command, CommandParameter = parameter,
            InputGestureText = gesture ?? "" };
    }

    /// <summary>A timed chip positioned by the day column; how much it shows depends on the height
    /// it is given.</summary>
    public static Border Block(CalendarViewModel vm, TimedBlock block, double height)
    {
        var o = block.Occurrence;
        var tint = vm.ColorOf(o);
        var dark = ThemeService.IsDark;
        var ink = CalendarText.Brush(CalendarText.Ink(tint, dark));
        var title = new TextBlock { Text = o.Event.Title, FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = height >= 44 ? TextWrapping.WrapWithOverflow : TextWrapping.NoWrap,
            MaxHeight = height >= 96 ? 50 : 34 };
        var time = new TextBlock { Text = TimeText(o, block), FontSize = 11, Foreground = ink, Opacity = .78,
            TextTrimming = TextTrimming.CharacterEllipsis };
        // On a short chip the two lines of text do not fit, so it collapses to one.
        UIElement content;
        // Below 34 px the title and time lines do not both fit, so the chip shows a single line
        // with the start time followed by the title. From 44 px the title may wrap, and from 96 px
        // it may use up to 50 px instead of 34.
        if (height < 34)
        {
            var line = new TextBlock { FontSize = 11.5, Foreground = ink, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center };
            line.Inlines.Add(new System.Windows.Documents.Run(CalendarText.Time(o.Start) + "  ")
                { Foreground = ink, FontWeight = FontWeights.Normal });
            line.Inlines.Add(new System.Windows.Documents.Run(o.Event.Title) { FontWeight = FontWeights.SemiBold });
            content = line;
        }
        else
        {
            var info = new StackPanel { Children = { title, time } };
            // The room line only shows from 72 px, and only when NodeName returns a name. A null
            // result leaves the chip with just the title and time.
            if (height >= 72)
            {
                var room = vm.NodeName(o.Event.NodeId);
                if (room is not null)
                {
                    var door = new TextBlock { Text = "\uE718", FontSize = 10, Foreground = ink, Margin = new Thickness(0, 1, 4, 0),
                        VerticalAlignment = VerticalAlignment.Center };
                    door.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
                    var roomLine = new TextBlock { Text = room, FontSize = 11, Foreground = ink,
                        TextTrimming = TextTrimming.CharacterEllipsis };
                    var holder = new DockPanel { Opacity = .75, Margin = new Thickness(0, 3, 0, 0) };
                    DockPanel.SetDock(door, Dock.Left);
                    holder.Children.Add(door); holder.Children.Add(roomLine);
                    info.Children.Add(holder);
                }
            }
            content = info;
        }

        var icons = Icons(o, ink, vm.MeetingOf(o) is not null);
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.Children.Add(content);
        if (icons is not null) { Grid.SetColumn(icons, 1); inner.Children.Add(icons); }

        // An event that cannot be modified gets the hand cursor instead of the move cursor.
        var notMine = !vm.CanModify(o);
        // Left corners are squared where the block continues from or into another day, so joined
        // pieces read as one event. An event whose end has already passed is drawn at .62 opacity.
        var card = new Border
        {
            Background = CalendarText.Brush(CalendarText.Tint(tint, dark, -1)),
            BorderBrush = CalendarText.Brush(tint),
            BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(block.ContinuesBefore ? 0 : 6, 6, 6, block.ContinuesAfter ? 0 : 6),
            Padding = new Thickness(7, height < 34 ? 1 : 4, 6, 2),
            Child = inner,
            ClipToBounds = true,
            ToolTip = vm.ToolTipOf(o), Cursor = notMine ? Cursors.Hand : Cursors.SizeAll,
            Opacity = o.EndUtc < vm.Service.UtcNow ? .62 : 1,
            SnapsToDevicePixels = true,
        };
        return card.WithCascadeOutline(block);
    }

    /// <summary>A cascaded event column other than the first gets a solid outline in the page
    /// Surface colour, so overlapping chips stay apart.</summary>
    private static Border WithCascadeOutline(this Border border, TimedBlock block)
    {
        // The first column, and any block that is not cascaded, is returned unwrapped, so only
        // overlapping chips further right pay for the extra border.
        if (!block.Cascaded || block.Column == 0) return border;
        // The wrapper copies the tooltip and cursor, so hovering the 1.5 px outline behaves like
        // hovering the chip itself.
        var shield = new Border { Child = border, CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1.5), Padding = new Thickness(0),
            ToolTip = border.ToolTip, Cursor = border.Cursor };
        // Both brush and background are resource references rather than copied brushes, so the
        // outline follows a theme switch without a repaint.
        shield.SetResourceReference(Border.BorderBrushProperty, "Rcm.Surface.Card");
        shield.SetResourceReference(Border.BackgroundProperty, "Rcm.Surface.Card");
        return shield;
    }

    private static string TimeText(CalendarOccurrence o, TimedBlock block)
    {
        // A piece of a multi-day event shows the full range, because its own start or end would be
        // a day boundary rather than the event's time.
        if (block.ContinuesBefore || block.ContinuesAfter)
            return CalendarText.Range(o);
        return CalendarText.Time(o.Start) + " – " + CalendarText.Time(o.End);
    }

    private static StackPanel? Icons(CalendarOccurrence o, Brush ink, bool meetingLive = false)
    {
        var glyphs = new List<string>();
        if (o.Event.Meeting) glyphs.Add("\uE717");           // Meeting
        if (CalendarConnections.IsSession(o.Event)) glyphs.Add("\uE7F4");   // cast: a viewing session
        if (o.Event.IsRecurring) glyphs.Add("\uE8EE");       // Sync (recurring)
        // A session is already marked by the cast glyph, so it gets no lock as well, even when it
        // is read-only.
        if (o.Event.ReadOnly && !CalendarConnections.IsSession(o.Event)) glyphs.Add("\uE72E"); // Lock (not editable)
        // Returning null makes the caller skip the icon column entirely; it is an Auto column, so
        // it then takes no width.
        if (glyphs.Count == 0) return null;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4, 1, 0, 0) };
        foreach (var g in glyphs)
        {
            var t = new TextBlock { Text = g, FontSize = 10, Foreground = ink, Opacity = .7,
                Margin = new Thickness(3, 0, 0, 0) };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
            // The match is by glyph value, so the meeting tooltip only attaches to icons that use
            // MeetingGlyph.
            if (g == MeetingGlyph) t.ToolTip = L.T("calendar.meeting.badge");
            panel.Children.Add(t);
        }
        // Somebody is in this meeting right now: a dot next to the first icon.
        if (meetingLive)
        {
            var live = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7,
                Margin = new Thickness(3, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            live.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Rcm.Success");
            // The dot goes at index 1, right after the first icon. With an empty panel Math.Min
            // gives 0, but glyphs is never empty at this point.
            panel.Children.Insert(Math.Min(1, panel.Children.Count), live);
        }
        return panel;
    }

    /// <summary>An all-day event (or one continuing across days) as a bar along a week row; a
    /// one-day timed event can instead be drawn as a compact chip with a coloured dot.</summary>
    public static Border Bar(CalendarViewModel vm, WeekBar bar, bool timedAsChip)
    {
        var o = bar.Occurrence;
        var tint = vm.ColorOf(o);
        var dark = ThemeService.IsDark;
        // A timed chip in this row keeps its own time in front of the title and a coloured dot
        // instead of a tinted bar.
        var chip = timedAsChip && !o.AllDay && bar.Span == 1;
        var text = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center };
        if (chip)
        {
            text.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Text.Primary");
            var inlines = text.Inlines;
            inlines.Add(new System.Windows.Documents.Run(CalendarText.Time(o.Start) + " ") { FontWeight = FontWeights.Normal });
            if (o.Event.Meeting)
            {
                var glyph = new System.Windows.Documents.Run("\uE717 ") { FontSize = 10.5 };
                glyph.SetResourceReference(System.Windows.Documents.TextElement.FontFamilyProperty, "Rcm.IconFont");
                // In colour while someone is in the meeting.
                if (vm.MeetingOf(o) is not null)
                    glyph.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "Rcm.Success");
                // The glyph goes into the same Inlines collection as inlines, so the order is
                // time, meeting glyph, then title.
                text.Inlines.Add(glyph);
            }
            inlines.Add(new System.Windows.Documents.Run(o.Event.Title) { FontWeight = FontWeights.SemiBold });
            var dot = new System.Windows.Shapes.Ellipse { Width = 8, Height = 8,
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.Fill = CalendarText.Brush(tint);
            var holder = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(dot, Dock.Left);
            holder.Children.Add(dot); holder.Children.Add(text);
            var chipBorder = new Border { Child = holder, Padding = new Thickness(6, 0, 4, 0),
                CornerRadius = new CornerRadius(4), Background = Brushes.Transparent };
            // On hover the background is set by resource reference so it matches the theme, and on
            // leave it goes back to a fixed transparent brush.
            chipBorder.MouseEnter += (_, _) => chipBorder.SetResourceReference(Border.BackgroundProperty, "Rcm.Fill.Hover");
            chipBorder.MouseLeave += (_, _) => chipBorder.Background = Brushes.Transparent;
            // The chip keeps BarHeight so it stacks on the same grid as the bars around it.
            chipBorder.ToolTip = vm.ToolTipOf(o); chipBorder.Cursor = Cursors.Hand; chipBorder.Height = CalendarVisuals.BarHeight;
            chipBorder.Opacity = o.EndUtc < vm.Service.UtcNow ? .62 : 1; chipBorder.SnapsToDevicePixels = true;
            return chipBorder;
        }
        var ink = CalendarText.Brush(CalendarText.Ink(tint, dark));
        text.Foreground = ink;
        text.FontWeight = FontWeights.SemiBold;
        // The start time is left off for all-day events and for pieces continuing from an earlier
        // row, since neither begins in this row.
        text.Text = (o.AllDay || bar.ContinuesBefore ? "" : CalendarText.Time(o.Start) + "  ") + o.Event.Title;
        var border = new Border
        {
            Child = text, Padding = new Thickness(8, 0, 6, 0),
            // A stronger tint on the dark theme, so the bar reads on both backgrounds.
            Background = CalendarText.Brush(CalendarText.Tint(tint, dark, dark ? .42 : .24)),
            CornerRadius = new CornerRadius(bar.ContinuesBefore ? 0 : 5, bar.ContinuesAfter ? 0 : 5,
                bar.ContinuesAfter ? 0 : 5, bar.ContinuesBefore ? 0 : 5),
            BorderBrush = CalendarText.Brush(tint),
            BorderThickness = new Thickness(bar.ContinuesBefore ? 0 : 3, 0, 0, 0),
        };
        border.ToolTip = vm.ToolTipOf(o); border.Cursor = Cursors.Hand; border.Height = BarHeight;
        border.Opacity = o.EndUtc < vm.Service.UtcNow ? .62 : 1; border.SnapsToDevicePixels = true;
        return border;
    }
}
