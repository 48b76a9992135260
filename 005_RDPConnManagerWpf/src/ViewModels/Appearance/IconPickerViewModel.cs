/*
 * Backs a dialog for choosing a node's line icon and colour. The constructor checks the incoming
 * icon and colour against NodeIconCatalog and wires four commands. The pick and reset commands
 * change the icon or colour field and then call Refill, which rebuilds the icon tiles, the
 * swatches and every preview property from those two fields. A null icon means the node keeps its
 * default glyph and brush, and SelectedColor is reported only while an icon is set. Save requests
 * close with true, and the caller then reads SelectedIcon and SelectedColor.
 */
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using WpfBrush = System.Windows.Media.Brush;

namespace RDPConnManager.Wpf.ViewModels.Appearance;

/// <summary>
/// Common line-icon + colour picker.
/// </summary>
public sealed class IconPickerViewModel : WindowViewModel
{
    private readonly string _nodeName;
    private readonly string _defaultGlyph;
    private readonly WpfBrush _defaultBrush;
    private string? _icon;
    private string? _color;
    private WpfBrush _previewBrush;
    private WpfBrush _previewChip;
    private IReadOnlyList<Swatch> _swatches = [];
    private IReadOnlyList<IconTile> _icons = [];
    private string _previewGlyph = "";
    private string _previewName = "";

    public IconPickerViewModel(string nodeName, string? icon, string? color,
        string defaultGlyph, WpfBrush defaultBrush)
    {
        _nodeName = nodeName;
        _defaultGlyph = defaultGlyph;
        _defaultBrush = defaultBrush;
        // A key that FindIcon cannot resolve, including null, leaves _icon null, which means the
        // default look.
        _icon = NodeIconCatalog.FindIcon(icon)?.Key;
        // A colour missing from the catalog falls back to the first catalog colour, so a later
        // icon pick has a colour to show even when none was stored.
        _color = NodeIconCatalog.Colors.Any(c => c.Key == color)
            ? color : NodeIconCatalog.Colors[0].Key;

        WindowTitle = L.F("ui.iconPicker.windowTitle", ("name", nodeName));

        PickColorCommand = new RelayCommand<string>(key =>
        {
            _color = key;
            _icon ??= NodeIconCatalog.Icons[0].Key;   // a colour implies an icon
            Refill();
        });
        PickIconCommand = new RelayCommand<string>(key => { _icon = key; Refill(); });
        // Reset clears only the icon. The colour is kept, so picking an icon again brings back the
        // last colour, and SelectedColor reports null in the meantime.
        ResetCommand = new RelayCommand(() => { _icon = null; Refill(); });
        SaveCommand = new RelayCommand(() => RequestClose(true));
        Refill();
    }

    /// <summary>null = reset to inheritance.</summary>
    public string? SelectedIcon => _icon;
    /// <summary>null if no icon is chosen.</summary>
    public string? SelectedColor => _icon is null ? null : _color;

    public string WindowTitle { get; }
    public string NodeName => _nodeName;
    public IReadOnlyList<Swatch> Swatches { get => _swatches; private set => Set(ref _swatches, value); }
    public IReadOnlyList<IconTile> Icons { get => _icons; private set => Set(ref _icons, value); }
    public string PreviewGlyph { get => _previewGlyph; private set => Set(ref _previewGlyph, value); }
    public WpfBrush PreviewBrush { get => _previewBrush; private set => Set(ref _previewBrush, value); }
    public WpfBrush PreviewChip { get => _previewChip; private set => Set(ref _previewChip, value); }
    public string PreviewName { get => _previewName; private set => Set(ref _previewName, value); }
    public ICommand PickColorCommand { get; }
    public ICommand PickIconCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand SaveCommand { get; }

    private void Refill()
    {
        // The themed brush for the current colour is shared by every icon tile, so all tiles
        // preview in the chosen colour.
        var brush = NodeVisuals.Themed(NodeVisuals.BrushOf(NodeIconCatalog.ColorFor(_color)));
        Icons = NodeIconCatalog.Icons
            .Select(i => new IconTile(i.Key, i.Name, i.Glyph, brush,
                i.Key == _icon))
            .ToList();
        // Swatches use the unthemed brush, and a swatch is marked chosen only while an icon is
        // set, matching SelectedColor.
        Swatches = NodeIconCatalog.Colors
            .Select(s => new Swatch(s.Key, s.Name, NodeVisuals.BrushOf(s.Color),
                s.Key == _color && _icon is not null))
            .ToList();

        var icon = NodeIconCatalog.FindIcon(_icon);
        // With no icon, the preview shows the caller's default glyph and brush instead of the
        // stored colour.
        var brushForPreview = icon is null ? _defaultBrush : brush;
        PreviewGlyph = icon?.Glyph ?? _defaultGlyph;
        PreviewBrush = brushForPreview;
        // The chip is the preview colour at alpha 0x24, which is 36 out of 255 or about 14%
        // opacity. A brush that is not a SolidColorBrush leaves the chip null.
        PreviewChip = brushForPreview is SolidColorBrush sb
            ? Frozen(new SolidColorBrush(Color.FromArgb(0x24, sb.Color.R, sb.Color.G, sb.Color.B)))
            : null!;
        PreviewName = icon is null
            ? L.F("ui.iconPicker.previewDefault", ("name", _nodeName))
            : _nodeName + " – " + icon.Name;
    }

    /// <summary>
    /// Freezes the brush in place and returns the same instance, so it can be used inside an
    /// expression.
    /// </summary>
    private static WpfBrush Frozen(WpfBrush brush)
    {
        brush.Freeze();
        return brush;
    }

    public sealed record Swatch(string Key, string Name, WpfBrush Fill, bool IsChosen);

    public sealed record IconTile(string Key, string Name, string Glyph,
        WpfBrush Brush, bool IsSelected);
}
