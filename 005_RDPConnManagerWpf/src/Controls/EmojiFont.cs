using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Controls;

/// <summary>Layered colour-emoji glyphs taken straight from Segoe UI Emoji's own tables.
/// Each emoji is a <c>COLR</c> base entry pointing at ordinary mono outlines
/// in the <c>CPAL</c> palette's colours; those outlines are plain
/// closed paths, so they come back as <see cref="GeometryDrawing"/>s which WPF rasters
/// cleanly.</summary>
public static class EmojiFont
{
    /// <summary>
    /// Set before the try, so a font that fails to load is never probed again; every later lookup
    /// just returns null.
    /// </summary>
    private static bool _loaded;
    private static GlyphTypeface? _font;
    private static byte[] _base = [];
    private static int _baseCount;
    private static byte[] _layers = [];
    private static Color[] _palette = [];
    private static Rect _box;
    /// <summary>
    /// Caches misses as null too, so emoji the font can't colour skip the table search on the next
    /// render.
    /// </summary>
    private static readonly Dictionary<int, Drawing?> Cache = new();

    /// <summary>The emoji as a drawn group (CPAL colours preserved), normalized to a
    /// one-unit square; null for plain-outline emoji (flags, diversity pairs), which
    /// the caller draws as plain text instead.</summary>
    public static Drawing? Get(int codePoint)
    {
        // Not synchronized; the static state assumes every call comes from the UI thread.
        if (Cache.TryGetValue(codePoint, out Drawing? hit)) return hit;

        Load();
        Drawing? built = Build(codePoint);
        Cache[codePoint] = built;
        return built;
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!new Typeface(new FontFamily("Segoe UI Emoji"), FontStyles.Normal,
                    FontWeights.Normal, FontStretches.Normal)
                    .TryGetGlyphTypeface(out GlyphTypeface? font)) return;
            using System.IO.Stream stream = font!.GetFontStream();

            // Each read seeks first, so the table reads can come in any order against the one open
            // stream.
            byte[] Read(long offset, int length)
            {
                byte[] value = new byte[length];
                stream.Position = offset;
                stream.ReadExactly(value);
                return value;
            }

            // sfnt integers are big-endian, so the high byte comes first.
            static int ReadUInt16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
            static int ReadUInt32(byte[] b, int o) =>
                (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

            // sfnt table directory: header, then 16-byte records.
            byte[] offset = Read(0, 12);
            // numTables sits at offset 4 of the 12-byte header; 20 tables means 320 bytes of
            // records.
            byte[] directory = Read(12, ReadUInt16(offset, 4) * 16);

            int colr = 0, cpal = 0;
            for (int i = 0; i < directory.Length; i += 16)
            {
                string tag = System.Text.Encoding.ASCII.GetString(directory, i, 4);
                // Offset 8 in each 16-byte record is the table's offset from the start of the
                // file.
                if (tag == "COLR") colr = ReadUInt32(directory, i + 8);
                else if (tag == "CPAL") cpal = ReadUInt32(directory, i + 8);
            }
            // A font without both colour tables leaves _font null, so every emoji falls back to
            // text.
            if (colr == 0 || cpal == 0) return;

            // COLR v0: number of base records, their offset, the layer offset.
            byte[] header = Read(colr, 14);
            _baseCount = ReadUInt16(header, 2);
            // Each base record is 6 bytes: glyph id, first layer index, layer count.
            _base = Read(colr + ReadUInt32(header, 4), _baseCount * 6);
            // Each layer record is 4 bytes: outline glyph id, palette index.
            _layers = Read(colr + ReadUInt32(header, 8), ReadUInt16(header, 12) * 4);

            byte[] cpalHeader = Read(cpal, 14);
            int colors = ReadUInt16(cpalHeader, 2);
            // Skips to the first palette's start index (from the first entry of the index array);
            // four bytes per colour.
            byte[] first = Read(cpal + ReadUInt32(cpalHeader, 8) + ReadUInt16(cpalHeader, 12) * 4, colors * 4);
            _palette = new Color[colors];
            for (int i = 0; i < colors; i++)
                _palette[i] = Color.FromArgb(first[i * 4 + 3], first[i * 4 + 2],
                    first[i * 4 + 1], first[i * 4]);

            // Assigned only after every table read has succeeded, so Layers never sees half-loaded
            // state.
            _font = font;
            // One shared box for every emoji so they all land at the same size.
            _box = Layers(0x1F600)?.Bounds is { IsEmpty: false } bounds
                ? bounds : new Rect(0, -font.Baseline, 1, 1);
        }
        // Stream/tables exotic enough to break a stdlib call degrade to
        // "no emoji" (null → text fallback) instead of aborting.
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException or IndexOutOfRangeException or UnauthorizedAccessException)
        { _font = null; }
    }

    private static DrawingGroup? Layers(int codePoint)
    {
        GlyphTypeface? font = _font;
        if (font is null || !font.CharacterToGlyphMap.TryGetValue(codePoint, out ushort glyph)) return null;

        // Binary search the base records (sorted by glyph id).
        int lo = 0, hi = _baseCount - 1, found = -1;
        while (lo <= hi)
        {
            // Both bounds stay below 65536, so the sum can't overflow.
            int mid = (lo + hi) / 2;
            int id = (_base[mid * 6] << 8) | _base[mid * 6 + 1];
            if (id == glyph) { found = mid; break; }
            if (id < glyph) lo = mid + 1; else hi = mid - 1;
        }
        // A glyph with no base record has no colour layers and comes back as null.
        if (found < 0) return null;

        int first = (_base[found * 6 + 2] << 8) | _base[found * 6 + 3];
        int count = (_base[found * 6 + 4] << 8) | _base[found * 6 + 5];

        // Layers paint in sequence order (bottom → top).
        var group = new DrawingGroup();
        for (int i = 0; i < count; i++)
        {
            int rec = (first + i) * 4;
            // Stops at a layer index past the layer table instead of reading out of range.
            if (rec + 3 >= _layers.Length) break;
            ushort outline = (ushort)((_layers[rec] << 8) | _layers[rec + 1]);
            int paletteIndex = (_layers[rec + 2] << 8) | _layers[rec + 3];

            // Palette indexes outside the palette, including the 0xFFFF foreground marker, are
            // painted black.
            var brush = new SolidColorBrush(paletteIndex < _palette.Length ? _palette[paletteIndex] : Colors.Black);
            brush.Freeze();
            // Outlines are taken at size 1, so every layer shares one coordinate space with _box.
            group.Children.Add(new GeometryDrawing(brush, null, font.GetGlyphOutline(outline, 1, 1)));
        }
        return group.Children.Count > 0 ? group : null;
    }

    /// <summary>Colours normalized into a one-unit box whose size and position depend
    /// only on <see cref="Load"/>'s fixed representative emoji — so every emoji comes out
    /// the same size regardless of its own pixel coverage.</summary>
    private static Drawing? Build(int codePoint)
    {
        DrawingGroup? layers = Layers(codePoint);
        if (layers is null) return null;

        // Dividing by the larger side keeps the aspect ratio; the shorter side ends up under 1.
        double size = Math.Max(_box.Width, _box.Height);
        var normalized = new DrawingGroup
        {
            Transform = new MatrixTransform(1 / size, 0, 0, 1 / size, -_box.X / size, -_box.Y / size),
        };
        normalized.Children.Add(layers);
        // Frozen so the cached drawing can be shared by every element that renders it.
        normalized.Freeze();
        return normalized;
    }
}
