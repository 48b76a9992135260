/*
 * Finds QR codes with ZXing and turns their text into authenticator accounts. Images, WPF bitmaps
 * and GDI+ screen captures all become BGRA byte arrays that go through one ZXing call. Screen
 * reading hides the program's own windows with DWM cloaking, captures each monitor in turn, and
 * always uncloaks in a finally block. Accounts accepts a single otpauth TOTP URI or an
 * otpauth-migration export. For an export it decodes the base64 data parameter, parses its
 * protobuf bytes with the Fields and Varint helpers, and rebuilds each TOTP entry as an otpauth
 * URI.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Security;
using ZXing;
using ZXing.Common;

namespace RDPConnManager.Wpf.Views.SecurityUi;

/// <summary>Reads authenticator QR codes from images or from the screen.</summary>
public static class QrSecretReader
{
    public static string? Decode(BitmapSource image)
    {
        // Converting to Bgra32 makes every pixel exactly 4 bytes, which the stride of width * 4
        // and the BGRA32 luminance source both rely on.
        var source = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        // An image with no pixels returns null instead of reaching the decoder.
        if (width < 1 || height < 1) return null;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);
        // Composites each non-opaque pixel over white, so alpha 0 becomes 255 on every channel,
        // and a black channel at alpha 128 becomes (0*128 + 255*127)/255 = 127.
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3];
            if (alpha == 255) continue;
            for (var channel = 0; channel < 3; channel++) pixels[i + channel] = (byte)((pixels[i + channel] * alpha + 255 * (255 - alpha)) / 255);
            pixels[i + 3] = 255;
        }

        return Decode(pixels, width, height);
    }

    public static string? Decode(byte[] bgra, int width, int height)
    {
        // A new reader is built on every call, restricted to QR codes, with harder searching,
        // rotation and light-on-dark (inverted) codes also tried.
        var reader = new BarcodeReaderGeneric { AutoRotate = true, Options = new DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true, TryInverted = true } };
        // Returns null when no QR code is found.
        return reader.Decode(new RGBLuminanceSource(bgra, width, height, RGBLuminanceSource.BitmapFormat.BGRA32))?.Text;
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, int[] value, int size);
    /// <summary>
    /// DWMWA_CLOAK; passing 1 hides a window from the screen and from capture, and 0 shows it
    /// again.
    /// </summary>
    private const int DwmwaCloak = 13;

    /// <summary>Reads the monitors while the program's own windows are cloaked.</summary>
    public static string? DecodeScreen()
    {
        var cloaked = new List<nint>();
        try
        {
            // Only handles whose cloak call returned 0 (S_OK) are recorded, so the finally block
            // uncloaks exactly those.
            foreach (var handle in ProgramWindows())
                if (DwmSetWindowAttribute(handle, DwmwaCloak, [1], 4) == 0) cloaked.Add(handle);

            // DWM cloaking is immediate, but compositor readback can lag inside a WPF process.
            Thread.Sleep(250);
            // The first monitor holding a decodable code wins, and monitors after it are not
            // captured.
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var b = screen.Bounds;
                // Format32bppArgb stores bytes in B, G, R, A order in memory, which matches the
                // BGRA32 layout the decoder is told to expect.
                using var bitmap = new Bitmap(b.Width, b.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(b.Location, System.Drawing.Point.Empty, b.Size);
                if (Decode(bitmap) is { } text) return text;
            }
        }
        finally
        {
            // Runs even when a capture or decode throws, so no window is left hidden.
            foreach (var handle in cloaked) DwmSetWindowAttribute(handle, DwmwaCloak, [0], 4);
        }

        return null;
    }

    /// <summary>Every visible WPF window and Windows Forms form of this process.</summary>
    private static List<nint> ProgramWindows()
    {
        var result = new List<nint>();
        if (Application.Current is { } app)
            foreach (Window w in app.Windows)
                if (w.IsVisible && new WindowInteropHelper(w).Handle is var h && h != IntPtr.Zero) result.Add(h);
        foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
            if (form.Visible && form.IsHandleCreated) result.Add(form.Handle);
        // Duplicates are removed so each handle is cloaked and uncloaked once.
        return result.Distinct().ToList();
    }

    private static string? Decode(System.Drawing.Bitmap bitmap)
    {
        var bounds = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(bounds, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        byte[] pixels;
        try
        {
            // At 32 bits per pixel the stride is width * 4, so the copied rows line up with the
            // width passed to the decoder.
            pixels = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return Decode(pixels, bitmap.Width, bitmap.Height);
    }

    public sealed record Account(string Label, string Uri);

    /// <summary>A QR code holds one code or a migration batch; anything else is an error.</summary>
    public static List<Account> Accounts(string text)
    {
        var value = text.Trim();
        if (value.StartsWith("otpauth://totp/", StringComparison.OrdinalIgnoreCase))
        {
            // The URI goes through VpnOtp.Parse first, so anything it throws stops the method
            // before an account is returned.
            VpnOtp.Parse(value);
            var label = Uri.UnescapeDataString(value["otpauth://totp/".Length..].Split('?')[0]);
            return [new Account(label, value)];
        }
        if (value.StartsWith("otpauth://hotp/", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(L.T("security.qr.hotp"));
        if (value.StartsWith("otpauth-migration://", StringComparison.OrdinalIgnoreCase)) return Migration(value);
        throw new InvalidOperationException(L.T("security.qr.noSecret"));
    }

    /// <summary>Protobuf wire format, decoded by hand (the app has no Protobuf library).</summary>
    private static List<Account> Migration(string value)
    {
        // Takes the first "data" parameter of the query string; a missing query string or
        // parameter throws.
        var data = value.Split('?', 2).ElementAtOrDefault(1)?.Split('&').Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "data")?.ElementAtOrDefault(1)
                   ?? throw new InvalidOperationException(L.T("security.qr.exportNoData"));
        // Converts URL-safe base64 to standard base64 and restores padding, so a length of 10 gets
        // (4 - 2) % 4 = 2 '=' characters, while a length of 12 gets none.
        var encoded = Uri.UnescapeDataString(data).Replace('-', '+').Replace('_', '/');
        encoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
        var bytes = Convert.FromBase64String(encoded);
        var accounts = new List<Account>();
        // Fields is a lazy iterator, so corrupt or unknown wire data throws here while the loop
        // runs. Only length-delimited top-level field 1 entries are treated as accounts.
        foreach (var (field, payload, _) in Fields(bytes))
        {
            if (field != 1 || payload is null) continue;
            byte[]? secret = null;
            var name = ""; var issuer = "";
            // These defaults apply when a field is absent: algorithm 1 maps to SHA1, digit count 1
            // to 6 digits, and type 2 to TOTP.
            long algorithm = 1, digitCount = 1, type = 2;
            foreach (var (inner, embedded, number) in Fields(payload))
                switch (inner)
                {
                    case 1: secret = embedded; break;
                    case 2: name = embedded is null ? "" : System.Text.Encoding.UTF8.GetString(embedded); break;
                    case 3: issuer = embedded is null ? "" : System.Text.Encoding.UTF8.GetString(embedded); break;
                    case 4: algorithm = number; break;
                    case 5: digitCount = number; break;
                    case 6: type = number; break;
                }
            if (secret is null || type != 2) continue;   // HOTP (counter-based) has no place in a time window
            // The issuer is prefixed only when the name does not already start with it, so issuer
            // "Issuer" with name "user" gives "Issuer:user", and name "Issuer:user" stays as it
            // is.
            var label = issuer.Length > 0 && !name.StartsWith(issuer, StringComparison.Ordinal) ? issuer + ":" + name : name;
            var algo = algorithm == 2 ? "SHA256" : algorithm == 3 ? "SHA512" : "SHA1";
            // Digit count 2 becomes 8 digits and any other value becomes 6. The period is always
            // 30, and the raw secret is re-encoded as base32.
            var uri = $"otpauth://totp/{Uri.EscapeDataString(label)}?secret={Totp.ToBase32(secret)}&digits={(digitCount == 2 ? 8 : 6)}&algorithm={algo}&period=30";
            accounts.Add(new Account(label, uri));
        }
        // An export with no usable TOTP entries is an error, not an empty list.
        return accounts.Count == 0 ? throw new InvalidOperationException(L.T("security.qr.exportNoAccounts")) : accounts;
    }

    /// <summary>
    /// Yields one tuple per field: wire type 0 carries a varint in Number, and wire type 2 carries
    /// a copied byte slice in Bytes. Key 0x0A (10), for example, is field 1 with wire type 2. Any
    /// other wire type throws.
    /// </summary>
    private static IEnumerable<(int Field, byte[]? Bytes, long Number)> Fields(byte[] data)
    {
        var position = 0;
        while (position < data.Length)
        {
            var key = Varint(data, ref position);
            var field = (int)(key >> 3);
            switch (key & 7)
            {
                case 0: yield return (field, null, Varint(data, ref position)); break;
                case 2:
                {
                    var length = (int)Varint(data, ref position);
                    // A varint too large for int can cast to a negative length, and a length
                    // running past the buffer is rejected the same way.
                    if (length < 0 || position + length > data.Length) throw new InvalidOperationException(L.T("security.qr.exportCorrupt"));
                    yield return (field, data[position..(position + length)], 0);
                    position += length;
                    break;
                }
                default: throw new InvalidOperationException(L.T("security.qr.exportUnknown"));
            }
        }
    }

    /// <summary>
    /// Decodes a little-endian base-128 varint and advances position past it, so bytes 0xAC 0x02
    /// give 0x2C | (2 &lt;&lt; 7) = 300. Running out of bytes, or more than 10 bytes with the
    /// continuation bit set, throws.
    /// </summary>
    private static long Varint(byte[] data, ref int position)
    {
        long result = 0;
        for (var shift = 0; shift < 64; shift += 7)
        {
            if (position >= data.Length) throw new InvalidOperationException(L.T("security.qr.exportCorrupt"));
            var b = data[position++];
            result |= (long)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return result;
        }
        throw new InvalidOperationException(L.T("security.qr.exportCorrupt"));
    }
}
