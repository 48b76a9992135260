using RDPConnManager.Core;

namespace RDPConnManager.Models;

/// <summary>Jeden kousek nahrávky — jeden mp4 soubor.</summary>
public sealed class RecordingSegment
{
    public string SessionId { get; set; } = "";

    /// <summary>0, 1, 2… v pořadí nahrávání.</summary>
    public int Seq { get; set; }

    /// <summary>Kdy kousek začíná.</summary>
    public string At { get; set; } = "";

    /// <summary>Začátek kousku v místním čase.</summary>
    public DateTime AtLocal => DateTime.TryParse(At, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d.ToLocalTime() : DateTime.MinValue;

    /// <summary>
    /// Délku počítá z DurationMs, které je jediný nastavitelný údaj.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromMilliseconds(DurationMs);

    /// <summary>Konec kousku v místním čase.</summary>
    public DateTime EndLocal => AtLocal + Duration;

    public int DurationMs { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>Velikost souboru v bajtech.</summary>
    public long Size { get; set; }

    public int Fps { get; set; }

    /// <summary>Souborový obsah (mp4)</summary>
    public byte[]? Data { get; set; }
}

/// <summary>Značka v nahrávce: čas od začátku, text a autor.</summary>
public sealed class RecordingMark
{
    /// <summary>
    /// Formát „N“ dává 32 hex znaků bez pomlček.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public long AtMs { get; set; }
    public string Text { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>
    /// Čas vytvoření v UTC ve formátu round-trip, aby se dal zpět přečíst s RoundtripKind.
    /// </summary>
    public string CreatedAt { get; set; } = DateTime.UtcNow.ToString("o");
}

/// <summary>Událost v nahrávce.</summary>
public sealed class RecordingEvent
{
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>Kdy se to stalo.</summary>
    public string? At { get; set; }

    /// <summary>Kdy se to stalo oproti začátku nahrávky.</summary>
    public long? AtMs { get; set; }

    public string? KindId { get; set; }
}

/// <summary>Výsledek hledání v událostech nahrávek.</summary>
public sealed class RecordingSearchHit
{
    public string SessionId { get; set; } = "";
    public string? KindId { get; set; }
    public string NodeName { get; set; } = "";
    public string UserLogin { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string? ClientName { get; set; }

    /// <summary>Kdy se nalezená událost stala.</summary>
    public string? At { get; set; }

    public string Kind { get; set; } = "";

    public string Text { get; set; } = "";

    public long? AtMs { get; set; }
}

/// <summary>Nahrávka jednoho připojení.</summary>
public sealed class RecordingInfo
{
    public string SessionId { get; set; } = "";
    public List<RecordingSegment> Segments { get; set; } = new();

    /// <summary>Kolik má nahrávka kousků.</summary>
    public int SegmentCount => Segments.Count;

    /// <summary>
    /// Součet probíhá v long, takže překročení 2 GB u mnoha kousků nepřeteče.
    /// </summary>
    public long TotalSize => Segments.Sum(s => s.Size);

    /// <summary>Celková délka všech kousků.</summary>
    public TimeSpan TotalDuration => TimeSpan.FromMilliseconds(Segments.Sum(s => (long)s.DurationMs));

    /// <summary>
    /// Předpokládá kousky seřazené podle Seq; první je začátek, poslední určuje konec.
    /// </summary>
    public DateTime? FirstAt => Segments.Count > 0 ? Segments[0].AtLocal : null;
    public DateTime? LastAt => Segments.Count > 0 ? Segments[^1].EndLocal : null;
}

/// <summary>Parametry nahrávání připojení.</summary>
public static class SessionRecording
{
    /// <summary>
    /// 64 MiB na jeden kousek.
    /// </summary>
    public const long MaxSegmentBytes = 67108864L;
    /// <summary>
    /// 10 minut na jeden kousek.
    /// </summary>
    public const int MaxSegmentMs = 600000;
    public const int MaxDimension = 8192;

    /// <summary>Délka jednoho mp4 kousku v sekundách.</summary>
    public const int SegmentSeconds = 60;

    /// <summary>Výchozí počet snímků za sekundu.</summary>
    public const int DefaultFps = 10;
    /// <summary>
    /// Rozsah 2–25 snímků vynucuje ClampFps.
    /// </summary>
    public const int MinFps = 2;
    public const int MaxFps = 25;

    /// <summary>Největší šířka snímku.</summary>
    public const int MaxFrameWidth = 1600;

    /// <summary>Kolik dní se nahrávky ve výchozím stavu uchovávají.</summary>
    public const int DefaultRetentionDays = 90;

    /// <summary>Klíč nastavení s dobou uchování.</summary>
    public const string RetentionSettingKey = "recording.retentionDays";

    /// <summary>Srovná počet snímků za sekundu do povoleného rozsahu.</summary>
    public static int ClampFps(int fps) => Math.Clamp(fps <= 0 ? DefaultFps : fps, MinFps, MaxFps);

    /// <summary>Bitrate pro daný počet snímků za sekundu.</summary>
    public static int Bitrate(int fps) => 600_000 + 90_000 * ClampFps(fps);

    /// <summary>
    /// Formátování velikosti sdílí s přílohami, aby vypadalo stejně.
    /// </summary>
    public static string FormatSize(long bytes) => Attachment.FormatSize(bytes);

    /// <summary>Názvy souborů kousků.</summary>
    public static string SegmentFileName(int seq) => $"{seq:0000}.mp4";
    /// <summary>
    /// Čtyřmístné číslo udrží abecední řazení souborů shodné s pořadím, např. kousek 7 →
    /// „0007.guac.gz“; nad 9999 se pořadí rozbije.
    /// </summary>
    public static string GuacFileName(int seq)    => $"{seq:0000}.guac.gz";
}
