/*
 * Builds every user-facing text for the import feature: source labels, window titles, hints,
 * status names, progress and error messages, summaries and the note left on an imported
 * connection. Most members pass a key under "remote.import." to L.T, or pass a key plus named
 * arguments to L.F, and return that result. The rest take another path: SourceAd and SourceHyperV
 * are fixed constants, and Summary and DeletedAudit fill fixed Polish templates with string.Format
 * under the invariant culture. All members are static and stateless, so they can be called in any
 * order.
 */
using System.Globalization;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>Etykiety i postępowe komunikaty wspólne dla wszystkich importów.</summary>
public static class ImportTexts
{
    /// <summary>
    /// These two labels are constants rather than keys, so they read the same in every language;
    /// the scan label, SourceScan, is a keyed property instead.
    /// </summary>
    public const string SourceAd = "Active Directory";
    public const string SourceHyperV = "Hyper-V";

    public static string WindowTitle => L.T("remote.import.windowTitle");

    public static string SourceScan => L.T("remote.import.sourceScan");

    /// <summary>
    /// The scope text is passed to L.F as the named argument "scope", next to the
    /// "remote.import.windowTitleFor" key.
    /// </summary>
    public static string WindowTitleFor(string scope) =>
        L.F("remote.import.windowTitleFor", ("scope", scope));

    public static string AdHint => L.T("remote.import.adHint");

    public static string HyperVHint => L.T("remote.import.hyperVHint");

    public static string ScanHint => L.T("remote.import.scanHint");

    /// <summary>
    /// Every kind other than ActiveDirectory and HyperV falls to the default arm and gets the scan
    /// label.
    /// </summary>
    public static string SourceName(ImportSourceKind kind) => kind switch
    {
        ImportSourceKind.ActiveDirectory => SourceAd,
        ImportSourceKind.HyperV => SourceHyperV,
        _ => SourceScan,
    };

    /// <summary>Domyślna nazwa folderu zbiorczego: data + źródło.</summary>
    public static string DefaultFolder(ImportSourceKind kind, DateTime date) => kind switch
    {
        ImportSourceKind.ActiveDirectory => L.F("remote.import.defaultFolderAd", ("date", date)),
        ImportSourceKind.HyperV => L.F("remote.import.defaultFolderHyperV", ("date", date)),
        _ => L.F("remote.import.defaultFolderScan", ("date", date)),
    };

    /// <summary>
    /// Only New, Exists and AddressChanged have their own arms; every other status value gets the
    /// "missing" text. StatusHint below uses the same layout, so a new status needs an arm in both
    /// switches.
    /// </summary>
    public static string Status(ImportStatus status) => status switch
    {
        ImportStatus.New => L.T("remote.import.status.new"),
        ImportStatus.Exists => L.T("remote.import.status.exists"),
        ImportStatus.AddressChanged => L.T("remote.import.status.addressChanged"),
        _ => L.T("remote.import.status.missing"),
    };

    public static string StatusHint(ImportStatus status) => status switch
    {
        ImportStatus.New => L.T("remote.import.statusHint.new"),
        ImportStatus.Exists => L.T("remote.import.statusHint.exists"),
        ImportStatus.AddressChanged => L.T("remote.import.statusHint.addressChanged"),
        _ => L.T("remote.import.statusHint.missing"),
    };

    public static string ExistingAs(string name) =>
        L.F("remote.import.existingAs", ("name", name));

    /// <summary>
    /// Both addresses are passed as the named arguments "from" and "to"; the text for the
    /// "remote.import.addressChange" key decides how they are joined.
    /// </summary>
    public static string AddressChange(string from, string to) =>
        L.F("remote.import.addressChange", ("from", from), ("to", to));

    public static string AdLocation(string container) =>
        L.F("remote.import.adLocation", ("container", container));

    public static string AdLastLogon(DateTime date) =>
        L.F("remote.import.adLastLogon", ("date", date));

    public static string AdDisabled => L.T("remote.import.adDisabled");

    /// <summary>
    /// A null generation selects the state-only key. For example, ("Running", 2) uses
    /// "remote.import.vmStateGeneration" with the translated Running name and generation 2, while
    /// ("Off", null) uses "remote.import.vmState".
    /// </summary>
    public static string VmState(string state, int? generation) => generation is { } g
        ? L.F("remote.import.vmStateGeneration", ("state", VmStateName(state)), ("generation", g))
        : L.F("remote.import.vmState", ("state", VmStateName(state)));

    /// <summary>
    /// Matching is exact and case-sensitive. Any state outside these five, such as "running" or
    /// "Stopping", is returned unchanged instead of translated.
    /// </summary>
    public static string VmStateName(string state) => state switch
    {
        "Running" => L.T("remote.import.vm.running"),
        "Off" => L.T("remote.import.vm.off"),
        "Saved" => L.T("remote.import.vm.saved"),
        "Paused" => L.T("remote.import.vm.paused"),
        "Starting" => L.T("remote.import.vm.starting"),
        _ => state,
    };

    /// <summary>Ślad importu w Notatkach.</summary>
    public static string Note(
        string sourceName,
        string sourceKey,
        DateTime date,
        string os,
        string details) =>
        L.F("remote.import.note",
            ("source", sourceName),
            ("key", sourceKey),
            ("date", date))
        + (string.IsNullOrWhiteSpace(os)
            ? ""
            : Environment.NewLine + L.F("remote.import.noteSystem", ("os", os)))
        + (string.IsNullOrWhiteSpace(details)
            ? ""
            : Environment.NewLine + details);

    /// <summary>
    /// These three busy texts match the three sources; BusySave below is a fourth one, for the save
    /// step.
    /// </summary>
    public static string BusyAd => L.T("remote.import.busyAd");
    public static string BusyHyperV => L.T("remote.import.busyHyperV");
    public static string BusyScan => L.T("remote.import.busyScan");

    public static string BusySave => L.T("remote.import.busySave");

    public static string ChooseHost => L.T("remote.import.chooseHost");
    public static string ScanNeedsApi => L.T("remote.import.scanNeedsApi");

    public static string ScanOldServer => L.T("remote.import.scanOldServer");

    public static string ReadFailed => L.T("remote.import.readFailed");
    public static string NoAnswer => L.T("remote.import.noAnswer");
    public static string NothingFound => L.T("remote.import.nothingFound");

    /// <summary>
    /// The four counts go to L.F as the named arguments total, fresh, changed and missing, next to
    /// the "remote.import.found" key.
    /// </summary>
    public static string Found(int total, int fresh, int changed, int missing) =>
        L.F("remote.import.found",
            ("total", total), ("fresh", fresh), ("changed", changed), ("missing", missing));

    /// <summary>
    /// Podsumowanie skanu: zakres zeskanowany / zakres wpisany, liczba
    /// żywych hostów, liczba stacji w liście oraz faktyczny czas skanu.
    /// </summary>
    public static string ScanSummary(
        string range, string scanner, int hosts, int scanned, int total, double seconds) =>
        string.IsNullOrEmpty(scanner)
            ? L.F("remote.import.scanSummary",
                ("range", range), ("hosts", hosts), ("scanned", scanned),
                ("total", total), ("seconds", seconds))
            : L.F("remote.import.scanSummaryBy",
                ("range", range), ("hosts", hosts), ("scanned", scanned),
                ("total", total), ("seconds", seconds), ("scanner", scanner));

    /// <summary>
    /// ScanTruncated takes no arguments, so it shows no count of the items it refers to.
    /// </summary>
    public static string ScanTruncated => L.T("remote.import.scanTruncated");

    public static string RouteTunnel(string tunnel) =>
        L.F("remote.import.routeTunnel", ("tunnel", tunnel));

    public static string RouteDirect => L.T("remote.import.routeDirect");

    public static string ClientNetworks(string networks) =>
        L.F("remote.import.clientNetworks", ("networks", networks));

    /// <summary>
    /// These texts take no arguments and are returned for their own keys.
    /// </summary>
    public static string InvalidDays => L.T("remote.import.invalidDays");
    public static string InvalidSearchBase => L.T("remote.import.invalidSearchBase");
    public static string FolderNameRequired => L.T("remote.import.folderNameRequired");
    public static string NoEditRight => L.T("remote.import.noEditRight");
    public static string NoCreateRight => L.T("remote.import.noCreateRight");
    public static string NothingSelected => L.T("remote.import.nothingSelected");
    public static string NewFolderOption => L.T("remote.import.newFolderOption");
    public static string NoCredentialOption => L.T("remote.import.noCredentialOption");
    public static string AddressDns => L.T("remote.import.addressDns");
    public static string AddressIp => L.T("remote.import.addressIp");

    /// <summary>
    /// The count and the names are passed separately. Names is one ready-made string, so any
    /// joining or shortening is left to the caller.
    /// </summary>
    public static string ConfirmDelete(int count, string names) =>
        L.F("remote.import.confirmDelete", ("count", count), ("names", names));

    public static string ConfirmDeleteTitle => L.T("remote.import.confirmDeleteTitle");

    /// <summary>
    /// This template is not keyed, so it stays Polish in every UI language. InvariantCulture makes
    /// the formatting the same under any current culture. Placeholders {0} to {3} take sourceName,
    /// sourceKey, created and updated in that order; for example "AD", "corp", 3 and 1 give "Import
    /// AD (corp): nowe połączenia 3, zaktualizowane adresy 1."
    /// </summary>
    public static string Summary(
        string sourceName,
        string sourceKey,
        int created,
        int updated) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Import {0} ({1}): nowe połączenia {2}, zaktualizowane adresy {3}.",
            sourceName,
            sourceKey,
            created,
            updated);

    /// <summary>
    /// The created, updated and deleted counts are passed by name, so the text for the key can
    /// place them in any order.
    /// </summary>
    public static string Saved(int created, int updated, int deleted) =>
        L.F("remote.import.saved", ("created", created), ("updated", updated), ("deleted", deleted));

    public static string SavedTitle => L.T("remote.import.savedTitle");

    /// <summary>
    /// SaveFailed has no parameters, so it carries no detail of the failure.
    /// </summary>
    public static string SaveFailed => L.T("remote.import.saveFailed");

    // Log audytu, format stały.
    public static string DeletedAudit(string sourceKey, int count) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Usunięto połączenia „Brak w źródle” ({1}), liczba: {0}.",
            count,
            sourceKey);
}
