/*
 * A templated notification bar whose visibility follows IsOpen: opening makes it visible and, once
 * loaded, calls Motion.PlayEntrance, while closing collapses it. Severity picks a read-only icon
 * glyph, and the template's optional PART_Close button clears IsOpen and raises Closed. Show sets
 * severity, title and message, then opens the bar, replaying the entrance when it is already open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Inline, non-modal notification strip in the WinUI InfoBar style, for small
/// informational or recoverable-error feedback that shouldn't block.</summary>
public class InfoBar : ContentControl
{
    /// <summary>
    /// Changing Severity recomputes Glyph through UpdateGlyph; the default Informational matches
    /// Glyph's own default value.
    /// </summary>
    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar),
            new PropertyMetadata(InfoBarSeverity.Informational, (d, _) => ((InfoBar)d).UpdateGlyph()));

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(InfoBar),
            new PropertyMetadata(true, OnIsOpenChanged));

    public static readonly DependencyProperty IsClosableProperty =
        DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));

    /// <summary>
    /// Glyph can only be written through this private key, so outside code can read or bind it but
    /// never set it.
    /// </summary>
    private static readonly DependencyPropertyKey GlyphPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(Glyph), typeof(string), typeof(InfoBar), new PropertyMetadata("\uE946"));

    public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

    static InfoBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(typeof(InfoBar)));
        // Not focusable, so keyboard navigation skips the bar itself.
        FocusableProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(false));
    }

    public InfoBarSeverity Severity
    {
        get => (InfoBarSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Message
    {
        get => (string?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public bool IsClosable
    {
        get => (bool)GetValue(IsClosableProperty);
        set => SetValue(IsClosableProperty, value);
    }

    public string Glyph => (string)GetValue(GlyphProperty);

    /// <summary>Fired once the close button has hidden the bar.</summary>
    public event EventHandler? Closed;

    /// <summary>One-line "set everything and pop in".</summary>
    public void Show(InfoBarSeverity severity, string title, string message)
    {
        Severity = severity;
        Title = title;
        Message = message;
        // Setting IsOpen to true while it is already true raises no change callback, so the
        // entrance is played here instead; when the bar is closed, the callback plays it.
        if (IsOpen) Motion.PlayEntrance(this, offset: 6);
        IsOpen = true;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Closed is raised only from this button, after IsOpen has already gone false; a template
        // without PART_Close has no way to close the bar.
        if (GetTemplateChild("PART_Close") is Button close)
            close.Click += (_, _) => { IsOpen = false; Closed?.Invoke(this, EventArgs.Empty); };
        UpdateGlyph();
        // The default IsOpen of true never runs the change callback, so visibility is synced to
        // IsOpen here.
        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateGlyph() => SetValue(GlyphPropertyKey, Severity switch
    {
        InfoBarSeverity.Success => "\uE73E",
        InfoBarSeverity.Warning => "\uE7BA",
        InfoBarSeverity.Error => "\uEA39",
        _ => "\uE946",
    });

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (InfoBar)d;
        // Collapse (not remove) while closed, so the same instance can be reused
        // for the next notification without creating a new element.
        bar.Visibility = e.NewValue is true ? Visibility.Visible : Visibility.Collapsed;
        // The IsLoaded check skips the entrance when the bar is opened before it is on screen.
        if (e.NewValue is true && bar.IsLoaded) Motion.PlayEntrance(bar, offset: 6);
    }
}
