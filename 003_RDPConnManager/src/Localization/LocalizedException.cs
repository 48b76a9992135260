namespace RDPConnManager.Localization;

/// <summary>
/// An exception whose message is a string-table key with arguments, so it can be shown in the
/// language in effect when it is read.
/// </summary>
public class LocalizedException : Exception
{
    public LocalizedException(string key, Exception? inner, params (string Key, object Value)[] args)
        : base(key, inner)
    {
        Key = key;
        Args = args;
    }

    public string Key { get; }

    public IReadOnlyList<(string Key, object Value)> Args { get; }

    public override string Message => L.F(Key, [.. Args.Select(a => (a.Key, (object?)a.Value))]);
}
