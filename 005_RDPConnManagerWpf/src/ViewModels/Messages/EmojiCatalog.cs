using System.Text;

namespace RDPConnManager.Wpf.ViewModels.Messages;

public sealed record EmojiGroup(string Name, IReadOnlyList<string> Items);

public readonly record struct EmojiSegment(string Text, bool IsEmoji);

public static class EmojiCatalog
{
    /// <summary>
    /// The getter builds a new list on every read, so the L.T lookups rerun and each read reflects
    /// the current language; cache the result if this is read in a hot path.
    /// </summary>
    public static IReadOnlyList<EmojiGroup> Groups =>
    [
        new(
            L.T("main.emoji.smileys"),
            Split("😀 😃 😄 😁 😆 😅 🤣 😂 🙂 😉 😊 😇 🥰 😍 🤩 😘 😋 😛 😜 " +
                  "🤪 🤗 🤭 🤫 🤔 🤐 🤨 😐 😑 😶 😏 😒 🙄 😬 😌 😔 😪 😴 😷 " +
                  "🤒 🤯 🥳 😎 🤓 😕 😟 🙁 😮 😯 😲 😳 🥺 😦 😧 😨 😰 😥 😢 " +
                  "😭 😱 😖 😣 😞 😓 😩 😫 🥱 😤 😡 😠 🤬 😈 💀 💩 🤡 👻 🤖")),
        new(
            L.T("main.emoji.gestures"),
            Split("👍 👎 👌 ✌ 🤞 🤟 🤘 🤙 👈 👉 👆 👇 ☝ ✋ 🤚 🖐 🖖 👋 " +
                  "🤝 🙏 👏 🙌 👐 🤲 💪 ✍ 🤦 🤷 🙋 🙇")),
        new(
            L.T("main.emoji.symbols"),
            Split("❤ 🧡 💛 💚 💙 💜 🖤 🤍 💔 💕 💖 💯 💢 💥 💫 💬 💤 ✅ ❌ " +
                  "❗ ❓ ⚠ ⭐ 🌟 ✨ 🔥 ⚡ 🎉 🎊 🎁 🏆 🥇")),
        new(
            L.T("main.emoji.work"),
            Split("💻 🖥 🖨 ⌨ 🖱 💾 💿 📱 📞 ☎ 📧 📨 📩 📝 📌 📎 📅 📆 📊 " +
                  "📈 📉 📋 📁 📂 🗂 🔒 🔓 🔑 🛠 🔧 🔨 ⚙ 🧰 🐛 🚀 ⏰ ⌛ ⏳ ☕ 🍕 🍺"))
    ];

    /// <summary>
    /// Groups are written as space-separated strings; RemoveEmptyEntries absorbs doubled spaces at
    /// the concatenation joins.
    /// </summary>
    private static string[] Split(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    // Codepoints that are modifiers rather than standalone glyphs (skin tone,
    // ZWJ, keycap, variation selectors).
    private static bool IsModifier(int cp) =>
        cp is >= 127995 and <= 127999 or 8205 or 8419 or 65038 or 65039;

    // Whether this codepoint is a standalone emoji glyph (as opposed to a
    // letter or ordinary symbol).
    private static bool IsEmojiRune(int cp, int next)
    {
        // These are standalone emoji glyphs -> always shown as an emoji.
        if (!IsModifier(cp) && (cp is >= 0x1F000 and <= 0x1FAFF || BmpEmoji.Contains(cp)))
            return true;
        // For other BMP symbols an explicit "emoji" presentation request is
        // required (VS16 = U+FE0F), so plain text like © ® isn't hijacked.
        return next == 0xFE0F && (cp is >= 0x2190 and <= 0x2BFF or 0x00A9 or 0x00AE or 0x3030 or 0x303D);
    }

    // Splits UI text into text/emoji segments, dropping ZWJ, skin-tone and
    // variation modifiers.
    public static List<EmojiSegment> Segments(string text)
    {
        List<EmojiSegment> result = [];
        if (string.IsNullOrEmpty(text)) return result;

        StringBuilder buffer = new();
        // Working on runes rather than chars keeps surrogate pairs together, so astral emoji such
        // as U+1F600 are one entry.
        List<int> runes = [.. text.EnumerateRunes().Select(r => r.Value)];
        for (int i = 0; i < runes.Count; i++)
        {
            int cp = runes[i];
            // Zero stands for "no following rune" at the end of the text, which can never equal
            // U+FE0F, so a trailing BMP symbol stays plain text.
            int next = i + 1 < runes.Count ? runes[i + 1] : 0;
            if (IsEmojiRune(cp, next))
            {
                if (buffer.Length > 0)
                {
                    result.Add(new EmojiSegment(buffer.ToString(), false));
                    buffer.Clear();
                }

                // Each emoji rune becomes its own segment; a ZWJ sequence like family or
                // profession emoji is shown as separate glyphs, because the joiners are dropped
                // below.
                result.Add(new EmojiSegment(char.ConvertFromUtf32(cp), true));
                continue;
            }

            // Modifiers are dropped even when they follow plain text, so a stray U+FE0F after a
            // letter disappears instead of reaching the buffer.
            if (IsModifier(cp)) continue; // drop ZWJ / skin tone / VS16
            buffer.Append(char.ConvertFromUtf32(cp));
        }

        if (buffer.Length > 0)
            result.Add(new EmojiSegment(buffer.ToString(), false));
        return result;
    }

    // 1-3 emoji and nothing else readable => display in the Telegram "big
    // emoji" style.
    public static bool IsEmojiOnly(string text)
    {
        List<EmojiSegment> segments = Segments(text);
        int emojiCount = segments.Count(s => s.IsEmoji);
        // Whitespace-only text segments are allowed, so "👍 👍" counts as two emoji and passes,
        // while "👍a" fails; empty or null text yields zero emoji and returns false.
        return emojiCount is >= 1 and <= 3
            && segments.All(s => s.IsEmoji || string.IsNullOrWhiteSpace(s.Text));
    }

    /// <summary>
    /// Only the first codepoint is read, so a keycap or skin-toned emoji maps to its base glyph; an
    /// empty string gives zero, which matches no case in Describe.
    /// </summary>
    public static int CodePoint(string emoji) =>
        string.IsNullOrEmpty(emoji) ? 0 : char.ConvertToUtf32(emoji, 0);

    /// <summary>
    /// Unknown emoji fall through and are returned unchanged as their own label.
    /// </summary>
    public static string Describe(string emoji) => CodePoint(emoji) switch
    {
        0x1F44D => L.T("main.emoji.thumbsUp"),
        0x2764 => L.T("main.emoji.heart"),
        0x1F602 => L.T("main.emoji.laugh"),
        0x1F62E => L.T("main.emoji.wow"),
        0x1F622 => L.T("main.emoji.sad"),
        0x1F64F => L.T("main.emoji.thanks"),
        0x1F525 => L.T("main.emoji.fire"),
        0x2705 => L.T("main.emoji.done"),
        _ => emoji
    };

    // BMP codepoints that are standalone emoji glyphs.
    private static readonly HashSet<int> BmpEmoji =
    [
        0x231A, 0x231B, 0x23E9, 0x23EA, 0x23EB, 0x23EC, 0x23F0, 0x23F3,
        0x25FD, 0x25FE, 0x2614, 0x2615, 0x267F, 0x2693,
        0x26A1, 0x26AA, 0x26AB, 0x26BD, 0x26BE, 0x26C4, 0x26C5, 0x26CE,
        0x26D4, 0x26EA, 0x26F2, 0x26F3, 0x26F5, 0x26FA, 0x26FD, 0x2705,
        0x270A, 0x270B, 0x2728, 0x274C, 0x274E, 0x2753, 0x2754, 0x2755,
        0x2757, 0x2795, 0x2796, 0x2797, 0x27B0, 0x27BF, 0x2B1B, 0x2B1C,
        0x2B50, 0x2B55,
        // selected standalone symbols without the need for VS16
        0x2764, 0x270C, 0x261D, 0x270D, 0x26A0, 0x2328, 0x260E, 0x2699
    ];
}
