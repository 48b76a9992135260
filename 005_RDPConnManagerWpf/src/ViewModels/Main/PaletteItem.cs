/*
 * Holds one palette entry: display texts, brushes and the Run callback. It also prepares search
 * text ahead of time. The title goes through PolishText.Fold and is split into words on
 * WordBreaks. Detail, host and keywords are joined, folded and split the same way into a separate
 * set, so a search can treat title matches apart from the rest.
 */
using System.Windows.Media;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Jedna položka palety příkazů s předem složenými texty pro hledání.
/// </summary>
public sealed class PaletteItem
{
    /// <summary>
    /// Null detail, host, gesture and keywords become "", so the joined search text and the word
    /// splits never meet null.
    /// </summary>
    public PaletteItem(PaletteKind kind, string title, string? detail, string? glyph, Brush brush, Action<PaletteRunMode> run,
        string? host = null, string? gesture = null, string? keywords = null)
    {
        Kind = kind;
        Title = title;
        Detail = detail ?? "";
        Glyph = glyph;
        Brush = brush;
        // A solid brush is copied with alpha 36 out of 255 and the same colour. Any other brush is
        // reused as it is. Freezing makes the brush unmodifiable, which WPF requires before a
        // brush can be used across threads.
        ChipBrush = brush is SolidColorBrush s ? new SolidColorBrush(Color.FromArgb(36, s.Color.R, s.Color.G, s.Color.B)) : brush;
        if (ChipBrush.CanFreeze) ChipBrush.Freeze();
        Run = run;
        Host = host ?? "";
        Gesture = gesture ?? "";
        Keywords = keywords ?? "";
        FoldTitle = PolishText.Fold(title);
        // RemoveEmptyEntries drops the gaps between neighbouring breaks, so a title like "A - B"
        // yields only the words A and B.
        TitleWords = FoldTitle.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries);
        // Empty parts only add spaces here, and the split below removes those.
        var other = new[] { Detail, Host, Keywords };
        FoldOther = PolishText.Fold(string.Join(" ", other));
        OtherWords = FoldOther.Split(WordBreaks, StringSplitOptions.RemoveEmptyEntries);
    }

    public PaletteKind Kind { get; }
    public string Title { get; }
    public string Detail { get; }
    public string? Glyph { get; }
    public Brush Brush { get; }
    /// <summary>
    /// Průhledná varianta štětce pro štítek položky.
    /// </summary>
    public Brush ChipBrush { get; }
    public string Host { get; }
    /// <summary>Klávesová zkratka příkazu.</summary>
    public string Gesture { get; }
    /// <summary>Další hledané výrazy.</summary>
    public string Keywords { get; }
    public Action<PaletteRunMode> Run { get; }
    /// <summary>
    /// Set only at creation and left empty by the constructor.
    /// </summary>
    public string NodeId { get; init; } = "";

    /// <summary>
    /// The only member that can still change after creation.
    /// </summary>
    public string? Tag { get; set; }

    /// <summary>Zařazení položky podle druhu.</summary>
    public string Category => Kind switch
    {
        PaletteKind.Connection => L.T("main.palette.kind.connection"),
        PaletteKind.Client => L.T("main.palette.kind.client"),
        PaletteKind.Folder => L.T("main.palette.kind.folder"),
        PaletteKind.Inventory => L.T("main.palette.kind.inventory"),
        PaletteKind.Credential => L.T("main.palette.kind.credential"),
        PaletteKind.Knowledge => L.T("knowledge.palette.kind"),
        PaletteKind.Content => L.T("main.palette.kind.content"),
        _ => L.T("main.palette.kind.command"),
    };

    /// <summary>Pořadí shody v obsahu. Menší je lepší.</summary>
    public int ContentRank { get; init; }

    internal string FoldTitle { get; }
    internal string[] TitleWords { get; }
    /// <summary>Detail, hostitel a klíčová slova pro slabší shodu.</summary>
    internal string FoldOther { get; }
    internal string[] OtherWords { get; }

    /// <summary>
    /// Besides ASCII punctuation, the breaks include typographic quotes, the ellipsis and the ›
    /// sign.
    /// </summary>
    private static readonly char[] WordBreaks = [' ', '.', ',', ':', ';', '-', '_', '/', '\\', '(', ')', '›', '…', '„', '”', '"', '\'', '+', '@'];

}
