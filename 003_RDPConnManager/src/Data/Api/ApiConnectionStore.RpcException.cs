using System.Text.Json;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>
/// A refused operation that the server REPORTED: it speaks the shared key vocabulary, so the client
/// translates locally and never shows the server's words. <see cref="Code"/> is the stable
/// <c>server.errors.*</c> key; <see cref="ServerMessage"/> is the English legacy server text shipped
/// alongside it, kept only for unpatched peers, future codes and diagnostics.
/// </summary>
public sealed class ApiRpcException : InvalidOperationException
{
    /// <summary>
    /// Kind is required here but the property is nullable, so readers should still test it for
    /// null.
    /// </summary>
    public ApiRpcException(string message, string kind, string? code,
                           IReadOnlyDictionary<string, string>? args, string? serverMessage)
        : base(message)
    {
        Kind = kind;
        Code = code;
        Args = args;
        ServerMessage = serverMessage;
    }

    /// <summary>Server error kind (dependency|conflict|notfound|storage|... or absent).</summary>
    public string? Kind { get; }
    /// <summary>Stable server reason code, when the server shipped one.</summary>
    public string? Code { get; }
    /// <summary>Arguments of <see cref="Code"/>.</summary>
    public IReadOnlyDictionary<string, string>? Args { get; }
    /// <summary>Legacy English reason reported by the server, for diagnostics only.</summary>
    public string? ServerMessage { get; }
}

/// <summary>An authenticated write the server refused (403), with its reason key.</summary>
public sealed class ApiForbiddenException : UnauthorizedAccessException
{
    /// <summary>
    /// Message is what the exception carries; Code and ServerMessage may both be null when the
    /// server sent no reason.
    /// </summary>
    public ApiForbiddenException(string message, string? code,
                                 IReadOnlyDictionary<string, string>? args, string? serverMessage)
        : base(message)
    {
        Code = code;
        Args = args;
        ServerMessage = serverMessage;
    }

    /// <summary>Stable server reason code, when the server shipped one.</summary>
    public string? Code { get; }
    /// <summary>Arguments of <see cref="Code"/>.</summary>
    public IReadOnlyDictionary<string, string>? Args { get; }
    /// <summary>Legacy English reason reported by the server, for diagnostics only.</summary>
    public string? ServerMessage { get; }
}

/// <summary>
/// Classification and rendering of the server's reason keys (api-errors.md), the exits the dialog,
/// session and remote-desktop reactions branch on. Text shown to people always comes from
/// <see cref="L"/>; the server's literals are never shown except for unpatched peers, unknown codes
/// and diagnostics.
/// </summary>
public static class ApiErrors
{
    /// <summary>The byte-identical shape of an old server's fallthrough message for an unsupported
    /// method, inside any dispatcher. The one honest need for schema-0 message matching; it carries
    /// no reason of its own, so it stays prefix/shape, never wording.</summary>
    public const string LegacyUnknownMethodText = "Nieznana operacja";

    /// <summary>Stable reason code of an exception, whether it surfaced as an RPC envelope or a 403.</summary>
    public static string? CodeOf(Exception ex)
    {
        // Walks the whole InnerException chain, so a coded refusal wrapped by another layer still
        // counts; the outermost code found wins, and null means no exception in the chain carried
        // one.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            string? code = (e as ApiRpcException)?.Code ?? (e as ApiForbiddenException)?.Code;
            if (code != null) return code;
        }
        return null;
    }

    /// <summary>The exception's reason code is one of the given keys.</summary>
    public static bool Is(Exception ex, params string[] codes)
    {
        string? code = CodeOf(ex);
        // A null code never matches, even if an empty key list is passed; with no codes given this
        // is always false.
        return code != null && codes.Contains(code);
    }

    /// <summary>Best available server text: the legacy English string, for patterns not yet keyed.</summary>
    private static string ServerText(Exception ex)
        => (ex as ApiRpcException)?.ServerMessage
           ?? (ex as ApiForbiddenException)?.ServerMessage
           ?? ex.Message;

    /// <summary>Account just lost its sessions (the server cut every connection on the way out).</summary>
    public static bool SessionsEnded(Exception ex)
        => Is(ex, "server.errors.tooManyClientPasswords",
                  "server.errors.tooManyConnectCodes",
                  "server.errors.tooManyCurrentPasswords")
           // Unpatched peers name no code: keep the wording match as the schema-0 fallback.
           || (CodeOf(ex) == null && ServerText(ex).Contains("sesje konta", StringComparison.OrdinalIgnoreCase));

    /// <summary>The account's own client password is missing (used to open sessions).</summary>
    public static bool ClientPasswordNotSet(Exception ex)
        => Is(ex, "server.errors.clientPasswordMissing")
           // Unpatched peers name no code: keep the wording match as the schema-0 fallback.
           || (CodeOf(ex) == null && ServerText(ex).Contains("nie ustawił", StringComparison.OrdinalIgnoreCase));

    /// <summary>The server has no such method (a patched one by code, an old one by its fallthrough text).</summary>
    public static bool IsUnknownMethod(Exception ex)
    {
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // Any one of four signs in any layer counts: the kind, the code, or the fallthrough
            // text in either the server message or the exception message, so old and patched
            // servers both match.
            if ((e is ApiRpcException { Kind: "unknownmethod" })
                || (e is ApiRpcException { Code: "server.errors.unknownMethod" })
                || ((e as ApiRpcException)?.ServerMessage?.Contains(
                        LegacyUnknownMethodText, StringComparison.OrdinalIgnoreCase) == true)
                || (e.Message?.Contains(LegacyUnknownMethodText, StringComparison.OrdinalIgnoreCase) == true))
                return true;
        }
        // Reached only when no layer in the chain shows any sign of an unknown method.
        return false;
    }

    /// <summary>Fallthrough-text test on a plain message (login responses, the MFA probe reply).</summary>
    public static bool IsUnknownMethodText(string? message)
        => message?.Contains(LegacyUnknownMethodText, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Localized text of a shipped result: its code through the catalogue (with args), then
    /// the legacy server string, then the caller's fallback key.</summary>
    public static string Message(RpcResult result, string fallbackKey)
    {
        // An empty code, or one the catalogue does not know, skips to the legacy server string, so
        // codes newer than this client still show something.
        string? code = result.Code;
        if (code is { Length: > 0 } && L.Has(code))
        {
            var args = result.Args;
            // Only a non-empty argument set goes through formatting; a code with no args is looked
            // up plainly.
            return args is { Count: > 0 } ? L.F(code, args) : L.T(code);
        }
        // The caller's fallback key is used only when the server sent neither a known code nor any
        // error text.
        return result.Error ?? L.T(fallbackKey);
    }
}
