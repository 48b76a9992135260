using System;
using System.Collections.Generic;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Żądanie otwarcia edycji wpisu uwierzytelniacza.
/// </summary>
/// <param name="Entry">Edytowany wpis albo <c>null</c> dla nowego.</param>
/// <param name="NodeId">Węzeł, do którego wpis należy.</param>
/// <param name="Places">Miejsca do wyboru.</param>
/// <param name="ReadQrOnOpen">Odczyt kodu QR zaraz po otwarciu.</param>
/// <param name="Saved">Wywoływane po zapisaniu wpisu.</param>
public sealed record AuthenticatorEntryRequest(
    AuthenticatorEntry? Entry = null,
    string? NodeId = null,
    IReadOnlyList<(string, string)>? Places = null,
    bool ReadQrOnOpen = false,
    Action<AuthenticatorEntry>? Saved = null);
