/*
 * Builds the list of video background choices for a gallery and maps effect values to display
 * names. Build starts with none and two blur strengths, then adds one entry per key in
 * VideoEffects.Backgrounds, then a custom entry. Each entry gets a thumbnail requested at size 160
 * when thumbnails is true and one is returned, otherwise a glyph. Name normalises the value first
 * and labels anything it does not recognise as none.
 */
using System.Collections.Generic;
using System.Windows.Media;
using RDPConnManager.Wpf.Services.Calls;

namespace RDPConnManager.Wpf.ViewModels.Calls;

/// Pozycja wyboru tła wideo: efekt lub predefiniowane/własne tło.
public sealed record VideoEffectChoice(string Value, string Display,
    ImageSource? Thumbnail, double BlurRadius, string? Glyph)
{
    public bool HasThumbnail => Thumbnail is not null;

    public override string ToString() => Display;

    public static string Name(string value) => VideoEffects.Normalize(value) switch
    {
        "blur-light" => L.T("calls.effects.blurLight"),
        "blur-strong" => L.T("calls.effects.blurStrong"),
        "bg:custom" => L.T("calls.effects.custom"),
        "bg:graphite" => L.T("calls.effects.graphite"),
        "bg:dawn" => L.T("calls.effects.dawn"),
        "bg:bokeh" => L.T("calls.effects.bokeh"),
        "bg:office" => L.T("calls.effects.office"),
        "bg:green" => L.T("calls.effects.green"),
        _ => L.T("calls.effects.none"),
    };

    public static IReadOnlyList<VideoEffectChoice> Build(string? customPath, bool thumbnails = true)
    {
        // Both blur entries reuse the office thumbnail and differ only by blur radius, 3 or 9. A
        // glyph is set only when there is no thumbnail.
        var office = thumbnails ? VideoBackgroundImage.BuiltinThumbnail("office", 160) : null;
        var list = new List<VideoEffectChoice>
        {
            new("none", Name("none"), null, 0, "\uE711"),
            new("blur-light", Name("blur-light"), office, 3, office is null ? "\uE771" : null),
            new("blur-strong", Name("blur-strong"), office, 9, office is null ? "\uE771" : null),
        };
        foreach (var key in VideoEffects.Backgrounds)
        {
            var value = VideoEffects.Background(key);
            var preview = thumbnails ? VideoBackgroundImage.BuiltinThumbnail(key, 160) : null;
            list.Add(new VideoEffectChoice(value, Name(value), preview, 0,
                preview is null ? "\uE8B9" : null));
        }
        // A null or unreadable custom path leaves no thumbnail, so the entry shows a glyph
        // instead.
        var custom = thumbnails ? VideoBackgroundImage.FileThumbnail(customPath, 160) : null;
        list.Add(new VideoEffectChoice("bg:custom", Name("bg:custom"), custom, 0,
            custom is null ? "\uE8B9" : null));
        return list;
    }

    /// Etykieta stanu pod galerią tła.
    public static string StateText(string state) => state switch
    {
        "loading" => L.T("calls.effects.loading"),
        "degraded" => L.T("calls.effects.degraded"),
        "unavailable" => L.T("calls.effects.unavailable"),
        _ => "",
    };
}
