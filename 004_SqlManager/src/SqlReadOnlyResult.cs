namespace SqlManager;

/// <summary>
/// Outcome of <see cref="SqlReadOnly.Check"/>: whether the batch may run in the read-only console,
/// the reason, blocked token and line when it may not, and the GO-separated batch texts when it may.
/// </summary>
public sealed record SqlReadOnlyResult(
    bool Allowed, string? Message = null, string? Token = null, int Line = 0,
    IReadOnlyList<string>? BatchTexts = null)
{
    public static SqlReadOnlyResult Deny(string message, string? token, int line) => new(false, message, token, line);
}
