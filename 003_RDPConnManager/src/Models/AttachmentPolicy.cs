namespace RDPConnManager.Models;

/// <summary>
/// What an attachment may be. The extension by itself proves nothing about the
/// content, so a name on its own is not enough: the content has to belong to it
/// too. An entry with no signature is a plain text format, which is checked
/// for binary content only.
/// </summary>
public static class AttachmentPolicy
{
    /// <summary>
    /// Leading bytes of each format; a file passes when its content starts with any signature
    /// listed for its extension.
    /// </summary>
    private static readonly byte[] Pdf = "%PDF"u8.ToArray();
    /// <summary>
    /// Only the first two bytes are checked, so both the regular and the empty archive header pass.
    /// </summary>
    private static readonly byte[] Zip = { 0x50, 0x4B };              // PK\x03\x04 / \x05\x06
    private static readonly byte[] Ole = { 0xD0, 0xCF, 0x11, 0xE0 };  // legacy MS Office
    private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
    private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF };
    private static readonly byte[] Gif = "GIF8"u8.ToArray();
    private static readonly byte[] Bmp = "BM"u8.ToArray();
    private static readonly byte[] SevenZip = { 0x37, 0x7A, 0xBC, 0xAF };
    private static readonly byte[] Rar = "Rar!"u8.ToArray();
    private static readonly byte[] TiffLe = { 0x49, 0x49, 0x2A, 0x00 };
    private static readonly byte[] TiffBe = { 0x4D, 0x4D, 0x00, 0x2A };
    private static readonly byte[] Riff = "RIFF"u8.ToArray();
    private static readonly byte[] Rtf = "{\\rtf"u8.ToArray();

    /// <summary>Format signatures per extension. No array = plain text, checked on bytes only.</summary>
    private static readonly Dictionary<string, byte[][]> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = new[] { Pdf },
        [".docx"] = new[] { Zip }, [".xlsx"] = new[] { Zip }, [".pptx"] = new[] { Zip },
        [".odt"] = new[] { Zip }, [".ods"] = new[] { Zip }, [".odp"] = new[] { Zip },
        [".vsdx"] = new[] { Zip },
        [".doc"] = new[] { Ole }, [".xls"] = new[] { Ole }, [".ppt"] = new[] { Ole },
        [".msg"] = new[] { Ole }, [".vsd"] = new[] { Ole },
        [".rtf"] = new[] { Rtf },
        [".png"] = new[] { Png }, [".jpg"] = new[] { Jpeg }, [".jpeg"] = new[] { Jpeg },
        [".gif"] = new[] { Gif }, [".bmp"] = new[] { Bmp }, [".webp"] = new[] { Riff },
        [".tif"] = new[] { TiffLe, TiffBe }, [".tiff"] = new[] { TiffLe, TiffBe },
        [".zip"] = new[] { Zip }, [".7z"] = new[] { SevenZip }, [".rar"] = new[] { Rar },
        [".txt"] = Array.Empty<byte[]>(), [".log"] = Array.Empty<byte[]>(),
        [".csv"] = Array.Empty<byte[]>(), [".md"] = Array.Empty<byte[]>(),
        [".json"] = Array.Empty<byte[]>(), [".xml"] = Array.Empty<byte[]>(),
        [".eml"] = Array.Empty<byte[]>(),
        [".conf"] = Array.Empty<byte[]>(), [".cfg"] = Array.Empty<byte[]>(),
        [".ini"] = Array.Empty<byte[]>(),
    };

    /// <summary>
    /// The accepted archive containers.
    /// </summary>
    private static readonly HashSet<string> Archives = new(StringComparer.OrdinalIgnoreCase)
        { ".zip", ".7z", ".rar" };

    /// <summary>Whether the extension may be attached at all.</summary>
    public static bool IsAllowed(string? fileName) =>
        Types.ContainsKey(Path.GetExtension(fileName ?? ""));

    /// <summary>Whether the file is one of the accepted archive containers.</summary>
    public static bool IsArchive(string? fileName) =>
        Archives.Contains(Path.GetExtension(fileName ?? ""));

    /// <summary>
    /// Whether the content matches its extension. Text formats are checked on
    /// their first 8 kB only.
    /// </summary>
    public static bool ContentMatches(string fileName, ReadOnlySpan<byte> data)
    {
        // Unknown or missing extensions are refused outright, the same rule IsAllowed applies.
        if (!Types.TryGetValue(Path.GetExtension(fileName), out var signatures)) return false;
        // An empty signature list marks a text format, checked for binary content instead of a
        // header.
        if (signatures.Length == 0)
        {
            /* Text formats: an executable and a binary blob may not pass as text files. */
            if (data.Length >= 2 && data[0] == 'M' && data[1] == 'Z') return false;
            // The UTF-16 byte order marks are accepted before the NUL scan, which would otherwise
            // reject such text.
            if (data.Length >= 2)
            {
                /* UTF-16 with a BOM carries NUL bytes. */
                if (data[0] == 0xFF && data[1] == 0xFE || data[0] == 0xFE && data[1] == 0xFF)
                    return true;
            }
            // Only the first 8192 bytes are scanned; an empty file contains no NUL and passes.
            return data[..Math.Min(data.Length, 8192)].IndexOf((byte)0) < 0;
        }
        // Any one signature suffices, which lets TIFF match in either byte order.
        foreach (var sig in signatures)
            if (data.StartsWith(sig)) return true;
        // Data shorter than every signature ends up here and is refused.
        return false;
    }

    /// <summary>Admitted extensions, listed for the verdict.</summary>
    public static string AllowedList => string.Join(", ", Types.Keys);
}
