using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace RDPConnManager.Localization;

/// <summary>The string table of one language, with formatting in that language's culture.</summary>
public sealed class Localizer
{
    /// <summary>
    /// One string table per language is shared by all Localizer instances. GetOrAdd may run the
    /// loader more than once under contention, but only one result is kept.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyDictionary<string, JsonElement>> Tables = new();

    internal Localizer(string language)
    {
        Language = language;
        Culture = L.CultureFor(language);
    }

    public string Language { get; }

    public CultureInfo Culture { get; }

    public bool Has(string key) => Lookup(key) is not null;

    public string T(string key)
    {
        var value = Lookup(key);
        // A string value is used as it is. An object value holds plural forms, and T takes its
        // "other" form.
        if (value is { ValueKind: JsonValueKind.String }) return Mark(value.Value.GetString()!);
        if (value is { ValueKind: JsonValueKind.Object } forms && Form(forms, "other") is { } other) return Mark(other);
        // A missing key is reported and the key itself is returned, so the screen shows the key
        // instead of failing.
        L.OnMissing(key);
        return key;
    }

    /// <summary>The text of <paramref name="key"/> with each <c>{name}</c> replaced by its argument.</summary>
    public string F(string key, params (string Name, object? Value)[] args)
    {
        var text = T(key);
        // Filling is skipped when T returned the key. A text that happens to equal its own key is
        // also left unfilled.
        return text == key ? key : Fill(text, args);
    }

    /// <summary><see cref="F(string, ValueTuple{string, object}[])"/> with named arguments from a map, as servers send them.</summary>
    public string F(string key, IReadOnlyDictionary<string, string> args)
        => F(key, [.. args.Select(a => (a.Key, (object?)a.Value))]);

    /// <summary>The plural form of <paramref name="key"/> that fits <paramref name="count"/>, filled like <see cref="F"/> with <c>{count}</c>.</summary>
    public string N(string key, double count, params (string Name, object? Value)[] args)
    {
        var value = Lookup(key);
        string? text = value?.ValueKind switch
        {
            JsonValueKind.Object => Form(value.Value, PluralRules.Select(Language, count)) ?? Form(value.Value, "other"),
            JsonValueKind.String => value.Value.GetString(),
            _ => null,
        };
        if (text is null)
        {
            L.OnMissing(key);
            return key;
        }
        // count comes first and FindIndex takes the first match, so a caller's own "count"
        // argument is never used.
        return Fill(Mark(text), [("count", count), .. args]);
    }

    private string Fill(string text, (string Name, object? Value)[] args)
    {
        // Placeholders without a matching argument stay as written, and so does an unclosed '{'.
        // With only a=1, "{a} {b}" gives "1 {b}".
        if (args.Length == 0 || text.IndexOf('{') < 0) return text;
        var sb = new StringBuilder(text.Length + 16);
        for (int i = 0; i < text.Length; i++)
        {
            int close = text[i] == '{' ? text.IndexOf('}', i + 1) : -1;
            if (close > i)
            {
                var name = text[(i + 1)..close];
                int found = Array.FindIndex(args, a => a.Name == name);
                if (found >= 0)
                {
                    // Numbers and dates are formatted in the language's culture, for example
                    // 1234.5 as "1234,5" for a culture with a comma decimal separator. A null
                    // value appends nothing.
                    sb.Append(args[found].Value is IFormattable f ? f.ToString(null, Culture) : args[found].Value?.ToString());
                    i = close;
                    continue;
                }
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The pseudo language wraps every found text in brackets; missing keys are returned unwrapped.
    /// </summary>
    private string Mark(string text) => Language == L.Pseudo ? "[" + text + "]" : text;

    private static string? Form(JsonElement forms, string category)
        => forms.TryGetProperty(category, out var form) && form.ValueKind == JsonValueKind.String ? form.GetString() : null;

    private JsonElement? Lookup(string key)
    {
        if (Table(Language).TryGetValue(key, out var own)) return own;
        // The current language is tried first, then the fallback language. When neither has the
        // key, the result is null.
        return Table(L.Fallback).TryGetValue(key, out var fallback) ? fallback : null;
    }

    /// <summary>The table embedded as <c>Strings/&lt;language&gt;.json</c>; empty when there is none.</summary>
    private static IReadOnlyDictionary<string, JsonElement> Table(string language) => Tables.GetOrAdd(language, code =>
    {
        var assembly = typeof(Localizer).Assembly;
        // Resources are matched by name suffix, ignoring case, and the first match wins.
        var name = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(".Strings." + code + ".json", StringComparison.OrdinalIgnoreCase));
        if (name is null) return new Dictionary<string, JsonElement>();
        using var stream = assembly.GetManifestResourceStream(name)!;
        // A JSON null document yields an empty table. If the JSON cannot be parsed, the exception
        // leaves GetOrAdd and nothing is cached for that language.
        return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(stream) ?? new Dictionary<string, JsonElement>();
    });
}
