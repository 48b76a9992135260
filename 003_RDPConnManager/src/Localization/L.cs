using System.Globalization;

namespace RDPConnManager.Localization;

/// <summary>A language the interface can be shown in.</summary>
public sealed record LanguageInfo(string Code, string NativeName);

/// <summary>
/// The active interface language and its string table. Keys missing from the language's own
/// table fall back to the Polish table; a key found nowhere raises <see cref="MissingKey"/>
/// and is shown as the key itself.
/// </summary>
public static class L
{
    /// <summary>Polish is the source language and the fallback of every other one.</summary>
    public const string Fallback = "pl";

    /// <summary>The pseudo-language: Polish text in brackets, formatted with the Polish culture.</summary>
    public const string Pseudo = "qps";

    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new("pl", "Polski"),
        new("en", "English"),
        new("uk", "Українська"),
        new("ru", "Русский"),
    ];

    private static volatile Localizer _global = new(Fallback);
    private static readonly AsyncLocal<Localizer?> Scoped = new();
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, Localizer> Instances = new();

    /// <summary>Raised with the key when no table holds a text for it.</summary>
    public static event EventHandler<string>? MissingKey;

    internal static void OnMissing(string key) => MissingKey?.Invoke(null, key);

    /// <summary>The language in effect on this flow: a <see cref="Use"/> scope, else the global one.</summary>
    public static Localizer Current => Scoped.Value ?? _global;

    public static string Language => Current.Language;

    public static CultureInfo Culture => Current.Culture;

    public static string T(string key) => Current.T(key);

    public static string F(string key, params (string Name, object? Value)[] args) => Current.F(key, args);

    public static string F(string key, IReadOnlyDictionary<string, string> args) => Current.F(key, args);

    public static string N(string key, double count, params (string Name, object? Value)[] args) => Current.N(key, count, args);

    public static bool Has(string key) => Current.Has(key);

    /// <summary>A localizer for the given language, whatever the active one is.</summary>
    public static Localizer In(string language) => Instances.GetOrAdd(Resolve(language), code => new Localizer(code));

    /// <summary>Sets the global language (null = the system's) and returns the code in effect.</summary>
    public static string SetLanguage(string? language)
    {
        _global = In(language!);
        return _global.Language;
    }

    /// <summary>Switches the language for the current flow until the result is disposed.</summary>
    public static IDisposable Use(string language)
    {
        var previous = Scoped.Value;
        Scoped.Value = In(language);
        return new Scope(() => Scoped.Value = previous);
    }

    /// <summary>The supported code for a language tag ("pl-PL" gives "pl"), or null when unsupported.</summary>
    public static string? Normalize(string? language)
    {
        if (string.IsNullOrWhiteSpace(language)) return null;
        var code = language.Trim().Split('-', '_')[0].ToLowerInvariant();
        return Languages.Any(l => l.Code == code) ? code : null;
    }

    /// <summary>The code to use for a choice: the choice when supported, else the system's language, else Polish.</summary>
    public static string Resolve(string? language)
        => language == Pseudo ? Pseudo
            : Normalize(language) ?? Normalize(CultureInfo.CurrentUICulture.Name) ?? Fallback;

    public static CultureInfo CultureFor(string language)
    {
        try { return CultureInfo.GetCultureInfo(language == Pseudo ? Fallback : language); }
        catch (CultureNotFoundException) { return CultureInfo.GetCultureInfo(Fallback); }
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
