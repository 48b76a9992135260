// AdminUi.cs - hosting plumbing plus the shared admin styles and cell factories.
//
// AdminWindow lets every admin view run standalone or embedded in the main
// window's Admin screen; the standalone window frames live in AdminChromeWindows.cs.

namespace RDPConnManager.Wpf.Views.Admin;

using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Shared conventions for the admin views: tone brushes, row styles, cell
/// templates, status and time text, and the binding helper that lets a page
/// run standalone or embedded in the main window's Admin screen.
/// </summary>
public static class AdminUi
{
    /// <summary>Where the shared <c>Rcm.Admin.*</c> styles live.</summary>
    public static readonly Uri StylesUri =
        new("/RDPConnManager;component/Views/Admin/AdminStyles.xaml", UriKind.Relative);

    /// <summary>
    /// Foreground brush resource key for a tone, or <c>null</c> for
    /// <see cref="Tone.Normal"/>, which keeps the element's inherited colour.
    /// </summary>
    public static string BrushKey(Tone tone) => tone switch
    {
        Tone.Muted => "TextFillColorSecondaryBrush",
        Tone.Error => "Rcm.Danger",
        Tone.Warning => "Rcm.Warning",
        Tone.Success => "Rcm.Success",
        Tone.Accent => "AccentTextFillColorPrimaryBrush",
        Tone.Info => "Rcm.Info",
        _ => null,
    };

    /// <summary>The subtle wash for a tone - a badge fills with it, its text with <see cref="BrushKey"/>.</summary>
    public static string SubtleKey(Tone tone) => tone switch
    {
        Tone.Error => "Rcm.Danger.Subtle",
        Tone.Warning => "Rcm.Warning.Subtle",
        Tone.Success => "Rcm.Success.Subtle",
        Tone.Accent => "Rcm.Accent.Subtle",
        Tone.Info => "Rcm.Info.Subtle",
        _ => "Rcm.Neutral.Subtle",
    };

    /// <summary>
    /// Icon glyph for a tone - a row sitting on a Fluent icon says what its state
    /// means without the reader going to find the tint.
    /// </summary>
    public static string Glyph(Tone tone) => tone switch
    {
        Tone.Error => "\uEA39",
        Tone.Warning => "\uE7BA",
        Tone.Success => "\uE73E",
        Tone.Accent or Tone.Info => "\uE946",
        _ => "\uE73B",
    };

    // ---- tone brushes ---------------------------------------------------

    /// <summary>
    /// Gives every row of a list a base style - a foreground tone, an optional
    /// <c>Bold</c> emphasis, stretched content and a tooltip bound to the row.
    /// The style targets the list's item container and is based on the
    /// GridView item style where the list is a GridView ListView.
    /// </summary>
    public static void ApplyRowStyle(ItemsControl list)
    {
        // The container type decides which Style TargetType is valid; a ListView's containers are
        // ListViewItem, a ListBox's ListBoxItem, and any other ItemsControl wraps items in a
        // ContentPresenter.
        var itemType = list is ListView ? typeof(ListViewItem)
            : list is ListBox ? typeof(ListBoxItem)
            : typeof(ContentPresenter);
        // A GridView ListView draws its rows from the GridView item container style, so basing on
        // the plain ListViewItem style there would lose the column row look.
        var key = list is ListView { View: GridView }
            ? GridView.GridViewItemContainerStyleKey
            : (object)itemType;
        // Basing on the found style keeps the theme's row template; when neither key resolves the
        // new style starts from the control defaults.
        var style = new Style(itemType, list.TryFindResource(key) as Style ?? list.TryFindResource(itemType) as Style);
        // ContentPresenter is not a Control, so it has no Foreground, FontWeight or content
        // alignment to set; it gets an empty style with no setters.
        if (itemType != typeof(ContentPresenter))
        {
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // Triggers bind "Tone" on the row item itself, so every row type shown through this
            // style is expected to expose a Tone property; a missing one only leaves the inherited
            // colour.
            AddToneTriggers(style, Control.ForegroundProperty, "Tone");
            var bold = new DataTrigger { Binding = new Binding("Bold"), Value = true };
            bold.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Triggers.Add(bold);
            // The tooltip binds the row's own ToolTip property, so a row with none shows no
            // tooltip.
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("ToolTip")));
        }

        // This replaces any ItemContainerStyle set in XAML rather than merging with it.
        list.ItemContainerStyle = style;
    }

    /// <summary>A cell showing a string from the row, coloured by the row's own tone.</summary>
    public static DataTemplate ToneCell(string textPath, string tonePath, bool bold = false)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        if (bold)
        {
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        }

        // The tone is applied through style triggers rather than a direct setter so it follows the
        // row's tone value as it changes.
        var style = new Style(typeof(TextBlock));
        AddToneTriggers(style, TextBlock.ForegroundProperty, tonePath);
        text.SetValue(FrameworkElement.StyleProperty, style);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// A pill badge: a rounded border washed in the row's tone, holding an
    /// optional tone glyph and the value.
    /// </summary>
    public static DataTemplate BadgeCell(string textPath, string tonePath, bool glyph = true)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        border.SetValue(Border.PaddingProperty, new Thickness(7, 1, 8, 2));
        border.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        border.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.SetValue(TextElement.FontSizeProperty, 11.5);
        border.SetValue(TextElement.FontWeightProperty, FontWeights.SemiBold);

        var style = new Style(typeof(Border));
        // Base setters give Normal and Muted the neutral wash and secondary text, since the loop
        // below skips those two tones.
        style.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Rcm.Neutral.Subtle")));
        style.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")));
        // Normal has no BrushKey, so a trigger for it would set a null resource key; Muted is left
        // on the neutral base instead of its own wash.
        foreach (Tone tone in Enum.GetValues<Tone>()
            .Where(static tone => tone is not (Tone.Normal or Tone.Muted)))
        {
            var trigger = new DataTrigger { Binding = new Binding(tonePath), Value = tone };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension(SubtleKey(tone))));
            trigger.Setters.Add(new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension(BrushKey(tone))));
            style.Triggers.Add(trigger);
        }

        border.SetValue(FrameworkElement.StyleProperty, style);

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        if (glyph)
        {
            var icon = new FrameworkElementFactory(typeof(TextBlock));
            // The converter returns an empty string for Normal and Muted, so the icon slot stays
            // but shows nothing for those tones.
            icon.SetBinding(TextBlock.TextProperty, new Binding(tonePath) { Converter = ToneGlyphConverter.Instance });
            // A resource reference, so the icon font follows a theme or resource swap after the
            // template is built.
            icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
            icon.SetValue(TextBlock.FontSizeProperty, 10.0);
            icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 5, 0));
            panel.AppendChild(icon);
        }

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new Binding(textPath));
        label.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        panel.AppendChild(label);
        border.AppendChild(panel);
        return new DataTemplate { VisualTree = border };
    }

    /// <summary>A colour dot followed by a value.</summary>
    public static DataTemplate DotCell(string textPath, string tonePath)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
        dot.SetValue(FrameworkElement.WidthProperty, 8.0);
        dot.SetValue(FrameworkElement.HeightProperty, 8.0);
        dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        dot.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var style = new Style(typeof(System.Windows.Shapes.Ellipse));
        // Base fill so a Normal-tone dot, which gets no trigger, still shows in the tertiary
        // colour.
        style.Setters.Add(new Setter(System.Windows.Shapes.Shape.FillProperty, new DynamicResourceExtension("TextFillColorTertiaryBrush")));
        AddToneTriggers(style, System.Windows.Shapes.Shape.FillProperty, tonePath);
        dot.SetValue(FrameworkElement.StyleProperty, style);
        panel.AppendChild(dot);

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        panel.AppendChild(text);

        return new DataTemplate { VisualTree = panel };
    }

    /// <summary>A mono-space cell - versions, codes, thumbprints.</summary>
    public static DataTemplate MonoCell(string textPath)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(textPath));
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.MonoFont");
        text.SetValue(TextBlock.FontSizeProperty, 12.5);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// Adds one DataTrigger per tone that has a brush key; Normal is skipped, so it falls back to
    /// whatever the style's base setters or inheritance give.
    /// </summary>
    private static void AddToneTriggers(Style style, DependencyProperty property, string tonePath)
    {
        foreach (Tone tone in Enum.GetValues<Tone>())
        {
            if (BrushKey(tone) is { } key)
            {
                var trigger = new DataTrigger { Binding = new Binding(tonePath), Value = tone };
                // DynamicResourceExtension keeps the brush live, so a dark or light theme switch
                // recolours without rebuilding the template.
                trigger.Setters.Add(new Setter(property, new DynamicResourceExtension(key)));
                style.Triggers.Add(trigger);
            }
        }
    }

    // ---- text and time --------------------------------------------------

    /// <summary>
    /// Puts a tone brush in a text block's Foreground as a resource reference,
    /// so it keeps tracking the dark/light switch.
    /// </summary>
    public static void SetTone(TextBlock text, Tone tone)
    {
        // Normal maps to the primary text brush here rather than inheriting, because this sets the
        // value directly.
        text.SetResourceReference(
            TextBlock.ForegroundProperty, BrushKey(tone) ?? "TextFillColorPrimaryBrush");
    }

    /// <summary>
    /// Fills a badge: sets its text and tone, or hides it when there is nothing
    /// to show.
    /// </summary>
    public static void SetBadge(Border badge, TextBlock text, string value, Tone tone)
    {
        text.Text = value ?? "";
        // The tone goes in Tag so a XAML style on the badge can trigger on it; this method sets no
        // colours itself.
        badge.Tag = tone;
        // A null value also counts as empty and collapses the badge.
        badge.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// An ISO-8601 timestamp (UTC, from the API) in the machine's own zone.
    /// "—" for an empty value; text that will not parse is shown unchanged.
    /// </summary>
    public static string Local(string iso, string format = "yyyy-MM-dd HH:mm") =>
        string.IsNullOrEmpty(iso)
            ? "—"
            : DateTime.TryParse(
                iso,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var value)
                ? value.ToLocalTime().ToString(format, CultureInfo.CurrentCulture)
                : iso;

    /// <summary>
    /// A local time as relative text - "just now", minutes ago, today, yesterday,
    /// days ago - or as a date past a week; a future time is shown in full.
    /// </summary>
    public static string Relative(DateTime local)
    {
        // Both sides are local times; a UTC value passed in would skew every bucket by the zone
        // offset.
        var ago = DateTime.Now - local;
        // A clock ahead of this machine gives a negative span, shown as a full timestamp rather
        // than "-3 minutes ago".
        if (ago.TotalSeconds < 0)
        {
            return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        }

        if (ago.TotalMinutes < 1)
        {
            return L.T("admin.time.justNow");
        }

        if (ago.TotalMinutes < 60)
        {
            // The cast truncates: 59.9 minutes reads as 59.
            return L.F("admin.time.minutesAgo", ("minutes", (int)ago.TotalMinutes));
        }

        // Past an hour but still on today's date, e.g. 90 minutes ago at 14:00 shows today's time
        // rather than a count.
        if (local.Date == DateTime.Today)
        {
            return L.F("admin.time.today", ("time", local.ToString("t", CultureInfo.CurrentCulture)));
        }

        // Checked after today, so a time within the last hour never reaches here.
        if (local.Date == DateTime.Today.AddDays(-1))
        {
            return L.F("admin.time.yesterday", ("time", local.ToString("t", CultureInfo.CurrentCulture)));
        }

        // Two days and 20 hours ago reads as 2 days; from a full 7 days on, only the date shows.
        return ago.TotalDays < 7
            ? L.N("admin.time.daysAgo", (int)ago.TotalDays)
            : local.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Relative text for an ISO-8601 timestamp - <c>null</c> for an empty value;
    /// text that will not parse is shown unchanged.
    /// </summary>
    public static string Relative(string iso) =>
        string.IsNullOrEmpty(iso)
            ? null
            : DateTime.TryParse(
                iso,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var value)
                    ? Relative(value.ToLocalTime())
                    : iso;

    // ---- tones and status text ------------------------------------------

    /// <summary>Health as a tone, used by the System health rows.</summary>
    public static Tone HealthTone(ServiceHealth health) => health switch
    {
        ServiceHealth.Ok => Tone.Success,
        ServiceHealth.Warning => Tone.Warning,
        ServiceHealth.Error => Tone.Error,
        _ => Tone.Muted,
    };

    /// <summary>Health as the word the row shows.</summary>
    public static string HealthText(ServiceHealth health) => health switch
    {
        ServiceHealth.Ok => L.T("admin.health.ok"),
        ServiceHealth.Warning => L.T("admin.health.warning"),
        ServiceHealth.Error => L.T("admin.health.error"),
        _ => L.T("admin.health.disabled"),
    };

    // ---- enums as text --------------------------------------------------

    /// <summary>The user's role as the short label the chips and filters use.</summary>
    public static string RoleShort(UserRole role) => role switch
    {
        UserRole.Editor => L.T("admin.roles.editor"),
        UserRole.Admin => L.T("admin.roles.admin"),
        _ => L.T("admin.roles.user"),
    };

    /// <summary>Role as a tone for the shared chip.</summary>
    public static Tone RoleTone(UserRole role) => role switch
    {
        UserRole.Editor => Tone.Info,
        UserRole.Admin => Tone.Accent,
        _ => Tone.Normal,
    };

    /// <summary>
    /// A brush resource found from the given element, or gray when there is none.
    /// </summary>
    public static Brush Brush(FrameworkElement scope, string key) =>
        scope.TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Binds an admin page's view model to the window and to the page root that
    /// may be embedded; <c>OnLoaded</c> runs once, from the root, when embedded.
    /// </summary>
    public static T Bind<T>(this AdminWindow window, FrameworkElement root, T viewModel)
        where T : AdminPageViewModel
    {
        // Links the view model to the window as well, so the standalone path keeps working when
        // the page is not embedded.
        ViewBinding.Bind(window, viewModel);
        // The owner is read lazily because the page may be embedded after this call, changing
        // which window dialogs should sit over.
        viewModel.Dialogs = new DialogService(() => window.DialogOwner);
        root.DataContext = viewModel;

        var loaded = false;
        root.Loaded += (_, _) =>
        {
            // Refreshed on every Loaded, since embedding can happen after binding and Loaded fires
            // again when the tree is re-attached.
            viewModel.IsEmbedded = window.IsEmbedded;
            // Standalone, OnLoaded is left to the window's own binding; embedded, the guard keeps
            // it to one call across repeated Loaded events.
            if (loaded || !window.IsEmbedded)
            {
                return;
            }

            loaded = true;
            viewModel.OnLoaded();
        };
        return viewModel;
    }
}

/// <summary>
/// Converts a tone to its glyph; <c>Normal</c>, <c>Muted</c> and anything that
/// is not a tone give an empty string.
/// </summary>
public sealed class ToneGlyphConverter : IValueConverter
{
    /// <summary>The one shared instance.</summary>
    public static readonly ToneGlyphConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-tone values, including null from a missing property, fall through to an empty
        // string.
        if (value is Tone tone and not (Tone.Normal or Tone.Muted))
        {
            return AdminUi.Glyph(tone);
        }

        return "";
    }

    /// <summary>
    /// One-way only; returning DoNothing leaves the source untouched.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
