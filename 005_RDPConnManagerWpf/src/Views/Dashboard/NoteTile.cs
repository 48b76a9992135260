/*
 * Shows the user's free note text, or a placeholder when the text is blank, and makes either one
 * open the view model's Edit.
 */
using System.Windows;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// A freely editable sticky-style note, tinted pale yellow like the ones on a desk.
/// </summary>
public sealed class NoteTile : DashTile
{
    NoteTileViewModel _vm = null!;

    public NoteTile(DashboardView board, NoteTileViewModel vm) : base(board, vm) => _vm = vm;

    /// <summary>
    /// Read on each access, so the card tint follows ThemeService.IsDark: one fixed dark tint in
    /// dark mode and a pale one otherwise.
    /// </summary>
    protected override Brush CardBrush => DashColors.Brush(
        ThemeService.IsDark ? Color.FromRgb(58, 54, 38) : Color.FromRgb(255, 250, 222));

    protected override UIElement BuildBody()
    {
        var text = _vm.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return Clickable(Message(L.T("reports.dashboard.noteEmpty"), null, "\uE70B"), _vm.Edit, L.T("reports.dashboard.noteEdit"));
        }

        var body = Text(text, 13.3, "TextFillColorPrimaryBrush");
        body.TextWrapping = TextWrapping.Wrap;
        // Long notes wrap, and where they overflow they end at a whole word with an ellipsis.
        body.TextTrimming = TextTrimming.WordEllipsis;
        body.VerticalAlignment = VerticalAlignment.Top;
        return Clickable(body, _vm.Edit, L.T("reports.dashboard.noteEdit"));
    }
}
