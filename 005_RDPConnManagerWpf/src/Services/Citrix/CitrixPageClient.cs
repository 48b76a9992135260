/*
 * Runs scripts and fetch requests inside the portal page hosted by an ICitrixBrowser and routes
 * the page's replies back to the caller. FetchAsync checks that both the request URL and the
 * current page share the portal's origin, registers a completion under a fresh id, runs the fetch
 * script carrying Nonce and that id, then waits for the reply or a timeout. OnMessage accepts only
 * messages from the portal origin that carry the matching nonce. It completes "fetch" replies by
 * id and raises every other message type through Message. CancelPending fails all waiting requests
 * at once.
 */
using Microsoft.Web.WebView2.Core;
using System.Security.Cryptography;
using System.Text.Json;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>
/// Komunikacja ze stroną portalu: zapytania wykonywane fetch'em wewnątrz niej (ciasteczkami
/// i tokenem CSRF przeglądarki) oraz wiadomości z niej, przyjmowane wyłącznie z zaufanego adresu.
/// Wszystkie nasze wiadomości do strony niosą jednorazowy znacznik; cudzy kod nie wyśle
/// wiadomości CSRF-owej ani nie podstawi wyniku zapytania.
/// </summary>
public sealed class CitrixPageClient
{
    private readonly ICitrixBrowser _browser;
    private readonly Uri _portal;
    /// <summary>
    /// Wait used for the fetch timeout; Task.Delay unless the constructor is given another.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Requests still waiting for their page reply, keyed by the id sent into the page; entries
    /// leave in FetchAsync's finally or in CancelPending.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<CitrixFetchResult>> _pending = new(StringComparer.Ordinal);
    private int _nextId;

    public CitrixPageClient(ICitrixBrowser browser, Uri portal, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _browser = browser;
        _portal = portal;
        _delay = delay ?? Task.Delay;
        // 16 random bytes as 32 lowercase hex characters; OnMessage drops any message whose rcm
        // property is not exactly this value.
        Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        browser.MessageReceived += OnMessage;
    }

    public event Action<string, JsonElement>? Message;

    public string Nonce { get; }

    /// <summary>Czas oczekiwania na odpowiedź strony na zapytanie (limit czasu CITRIX-REQ-16).</summary>
    public TimeSpan FetchTimeout { get; set; } = TimeSpan.FromSeconds(30);

    public string Origin => CitrixPortal.Origin(_portal);

    /// <summary>
    /// Czy bieżąca strona należy do portalu.
    /// </summary>
    public bool OnPortalPage => CitrixPortal.IsSameOrigin(_portal, _browser.CurrentUrl);

    /// <summary>
    /// Returns false without running anything when the browser is not on a portal page; the
    /// script's own result is discarded.
    /// </summary>
    public async Task<bool> RunAsync(string script)
    {
        if (!OnPortalPage)
        {
            return false;
        }

        await _browser.ExecuteScriptAsync(script);
        return true;
    }

    public async Task<CitrixFetchResult> FetchAsync(CitrixFetchRequest request, CancellationToken cancel = default)
    {
        if (!CitrixPortal.IsSameOrigin(_portal, request.Url.AbsoluteUri))
        {
            return CitrixFetchResult.Failed("origin");
        }

        if (!OnPortalPage)
        {
            return CitrixFetchResult.Failed("page");
        }

        // Ids run f1, f2, f3… for this instance, formatted without culture so they match the
        // strings echoed back by the page.
        string id = "f" + (++_nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Continuations run asynchronously so that TrySetResult inside OnMessage or CancelPending
        // does not resume this method inline on the message handler.
        TaskCompletionSource<CitrixFetchResult> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the script runs so that an immediate reply already finds its entry.
        _pending[id] = completion;
        try
        {
            await _browser.ExecuteScriptAsync(CitrixScripts.Fetch(Nonce, id, request));
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            Task first = await Task.WhenAny(completion.Task, _delay(FetchTimeout, timeout.Token));
            // Stops the delay once the reply has won the race.
            timeout.Cancel();
            if (!ReferenceEquals(first, completion.Task))
            {
                // A caller cancellation completes the delay as cancelled without throwing, so the
                // winner is checked against the caller's token to tell "cancelled" from "timeout".
                return CitrixFetchResult.Failed(cancel.IsCancellationRequested ? "cancelled" : "timeout");
            }

            // The result may come from OnMessage or from CancelPending's failure.
            return await completion.Task;
        }
        catch (OperationCanceledException)
        {
            return CitrixFetchResult.Failed("cancelled");
        }
        finally
        {
            _pending.Remove(id);
        }
    }

    /// <summary>Odwołuje wszystkie czekające zapytania (nawigacja, odłączenie, zniknięcie hosta).</summary>
    public void CancelPending(string reason)
    {
        // Values are copied first because the dictionary is cleared afterwards; TrySetResult
        // leaves an already finished request untouched.
        foreach (TaskCompletionSource<CitrixFetchResult> completion in _pending.Values.ToList())
        {
            completion.TrySetResult(CitrixFetchResult.Failed(reason));
        }

        _pending.Clear();
    }

    private void OnMessage(string source, string json)
    {
        // Wyłącznie ze strony właściwego portalu (porównanie schematu, hosta i portu).
        if (!CitrixPortal.IsSameOrigin(_portal, source))
        {
            return;
        }

        JsonElement root;
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // Cloned so the element stays usable after the document is disposed.
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }

        // Nonce i typ muszą być łańcuchami.
        if (root.ValueKind != JsonValueKind.Object
            || Str(root, "rcm") != Nonce
            || Str(root, "type") is not { } type)
        {
            return;
        }

        if (type == "fetch")
        {
            // An unknown or already removed id is ignored, so late replies after a timeout are
            // dropped.
            if (Str(root, "id") is { } id && _pending.TryGetValue(id, out TaskCompletionSource<CitrixFetchResult>? completion))
            {
                completion.TrySetResult(ReadFetch(root));
            }
            return;
        }

        Message?.Invoke(type, root);
    }

    private static CitrixFetchResult ReadFetch(JsonElement root)
    {
        if (!Bool(root, "ok"))
        {
            // A missing or non-string error becomes "error".
            return CitrixFetchResult.Failed(Str(root, "error") ?? "error");
        }

        // Status is 0 when absent, not a number, or outside the int range.
        int httpStatus = root.TryGetProperty("status", out JsonElement status)
            && status.ValueKind == JsonValueKind.Number
            && status.TryGetInt32(out int code)
                ? code
                : 0;
        return new CitrixFetchResult(
            true,
            httpStatus,
            Str(root, "contentType") ?? "",
            Str(root, "text") ?? "",
            null,
            Str(root, "finalUrl"));
    }

    internal static string? Str(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 gives false.
    /// </summary>
    internal static bool Bool(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;
}
