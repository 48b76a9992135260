/*
 * Wraps server RPC methods for knowledge-base articles and their images, for stations and for
 * teams, each sent through the class's Call with its single retry after re-sign-in. Most calls map
 * a null reply to an empty list, the argument passed in, or an InvalidOperationException with a
 * localized message. DownloadStation works differently: it checks the signature on the installer
 * metadata, streams the file from api/station/download with the session id header, and hashes and
 * counts the bytes as it writes them. It deletes the file unless both size and SHA-256 match.
 */
using System.Security.Cryptography;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data.Api;

public sealed partial class ApiConnectionStore
{
    // ---------------------------------------------------------------- knowledge base

    public List<KbArticle> GetKbArticles(string clientId) =>
        Call<List<KbArticle>>("GetKbArticles", new { clientId }) ?? [];

    /// <summary>
    /// A null clientIds is sent as null, leaving the server to choose the scope.
    /// </summary>
    public List<KbArticle> GetKbIndex(IReadOnlyCollection<string>? clientIds = null) =>
        Call<List<KbArticle>>("GetKbIndex", new { clientIds }) ?? [];

    public KbArticle? GetKbArticle(string articleId) => Call<KbArticle?>("GetKbArticle", new { articleId });

    /// <summary>
    /// A null reply returns the caller's article unchanged, so a missing answer looks like a save.
    /// </summary>
    public KbArticle SaveKbArticle(KbArticle article) => Call<KbArticle>("SaveKbArticle", new { article }) ?? article;

    /// <summary>
    /// expectedVersion travels with the version to restore; a concurrency refusal arrives as
    /// ConcurrencyException from CallOnce, and only a null reply produces the not-found error.
    /// </summary>
    public KbArticle RestoreKbArticle(string articleId, int version, int expectedVersion) =>
        Call<KbArticle>("RestoreKbArticle", new { articleId, version, expectedVersion })
        ?? throw new InvalidOperationException(L.T("knowledge.errors.notFound"));

    public void DeleteKbArticle(string articleId) => Call("DeleteKbArticle", new { articleId });

    public List<KbArticleVersion> GetKbHistory(string articleId) =>
        Call<List<KbArticleVersion>>("GetKbHistory", new { articleId }) ?? [];

    public List<ContentHit> SearchKb(string query, int limit = 20) =>
        Call<List<ContentHit>>("SearchKb", new { query, limit }) ?? [];

    public List<KbImage> GetKbImages(string articleId) =>
        Call<List<KbImage>>("GetKbImages", new { articleId }) ?? [];

    /// <summary>
    /// Nullable: a null reply returns null rather than throwing.
    /// </summary>
    public KbImageData? GetKbImage(string imageId) => Call<KbImageData?>("GetKbImage", new { imageId });

    /// <summary>
    /// Image metadata and bytes go in one call; a null reply returns the image argument.
    /// </summary>
    public KbImage AddKbImage(KbImage image, byte[] data) => Call<KbImage>("AddKbImage", new { image, data }) ?? image;

    public void DeleteKbImage(string imageId) => Call("DeleteKbImage", new { imageId });

    // ---------------------------------------------------------------- stations

    /// <summary>The stations of one client; with no client, every station the user may see.</summary>
    public List<StationInfo> GetStations(string? clientId = null) => Call<List<StationInfo>>("GetStations", new { clientId }) ?? [];
    /// <summary>
    /// serverUrl is this store's base address, which the constructor normalised to end with exactly
    /// one slash.
    /// </summary>
    public StationEnrollment CreateStation(string clientId, string name, StationAccessMode mode)
        => Call<StationEnrollment>("CreateStation", new { clientId, name, mode, serverUrl = _baseUri.ToString() })
        ?? throw new InvalidOperationException(L.T("stations.api.noCode"));
    public StationEnrollment RenewStationCode(string stationId)
        => Call<StationEnrollment>("RenewStationCode", new { stationId, serverUrl = _baseUri.ToString() })
        ?? throw new InvalidOperationException(L.T("stations.api.noCode"));
    /// <summary>
    /// Every optional setting is forwarded, nulls included, so the server decides what a null means
    /// for each field.
    /// </summary>
    public StationInfo UpdateStation(string stationId, string? name = null, StationAccessMode? mode = null,
        bool? allowControl = null, bool? allowFiles = null, bool? allowClipboard = null)
        => Call<StationInfo>("UpdateStation",
            new { stationId, name, mode, allowControl, allowFiles, allowClipboard });
    public void DeleteStation(string stationId) => Call("DeleteStation", new { stationId });
    /// <summary>
    /// ClaimStation and AssignStation share the same localized error when the server returns
    /// nothing.
    /// </summary>
    public StationInfo ClaimStation(string clientId, string code, string? name, StationAccessMode mode)
        => Call<StationInfo>("ClaimStation", new { clientId, code, name, mode })
        ?? throw new InvalidOperationException(L.T("stations.api.noClaim"));

    /// <summary>
    /// Creates or authorizes a Station session for one technician and returns what the client needs
    /// to connect.
    /// </summary>
    public StationConnectResult ConnectStation(string stationId, string technicianKey, string kind)
        => Call<StationConnectResult>("ConnectStation", new { stationId, technicianKey, kind })
        ?? throw new InvalidOperationException(L.T("stations.api.noTicket"));

    public StationAdhocConnect ConnectStationByCode(string code, string technicianKey, string kind, string? stationId = null)
        => Call<StationAdhocConnect>("ConnectStationByCode", new { code, stationId, technicianKey, kind })
        ?? throw new InvalidOperationException(L.T("stations.api.noTicket"));
    public StationInfo AssignStation(string stationId, string clientId, string name, StationAccessMode mode)
        => Call<StationInfo>("AssignStation", new { stationId, clientId, name, mode })
        ?? throw new InvalidOperationException(L.T("stations.api.noClaim"));
    /// <summary>
    /// A null reply becomes a state with status "failed" for the same session id, so callers never
    /// receive null.
    /// </summary>
    public StationSessionState GetStationSession(string sessionId) =>
        Call<StationSessionState>("GetStationSession", new { sessionId }) ?? new StationSessionState(sessionId, "failed", null);
    public void EndStationSession(string sessionId) => Call("EndStationSession", new { sessionId });
    public void AuditStation(string sessionId, string action, string? details)
        => Call("AuditStation", new { sessionId, action, details });

    /// <summary>
    /// Nullable: a null reply is passed through as null.
    /// </summary>
    public AgentDownloadInfo? GetStationDownload() => Call<AgentDownloadInfo?>("GetStationDownload");

    /// <summary>
    /// Downloads the Station installer, checking signature, published size and SHA-256; the user
    /// launches the installer.
    /// </summary>
    public void DownloadStation(AgentDownloadInfo station, string targetPath, CancellationToken cancel)
    {
        // The signature over file name, version and published hash is checked before any request,
        // so unsigned metadata never leads to a download or a file on disk.
        if (!UpdateSignature.Verify(station.FileName, station.Version, station.Sha256, station.Signature))
            throw new CryptographicException(L.T("stations.api.badSignature"));
        string sid;
        // The session id is read under _sync, the lock that guards the login fields; with no
        // session this throws before any network traffic.
        lock (_sync) sid = _sid ?? throw new InvalidOperationException(L.T("core.api.notLoggedIn"));
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/station/download");
        request.Headers.Add("X-Rcm-Sid", sid);
        // A separate HttpClient with a 30-minute timeout replaces _http's 60 s timeout for an
        // installer-sized body; it sends the client version header but not _http's user agent.
        using var download = new HttpClient { BaseAddress = _baseUri, Timeout = TimeSpan.FromMinutes(30) };
        download.DefaultRequestHeaders.Add("X-Rcm-Client", Versions.CurrentText);
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather than
        // buffered in memory.
        using var response = download.Send(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        // A failing status throws here, before the target file is created.
        EnsureOk(response);
        bool ok = false;
        try
        {
            using var source = response.Content.ReadAsStream(cancel);
            // File.Create overwrites any existing file at targetPath; if the download then fails,
            // the finally block deletes that file as well.
            using var target = File.Create(targetPath);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            // Each chunk is written, hashed and counted in one pass; cancellation is checked after
            // every read, and its exception still runs the finally block that removes the partial
            // file.
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancel.ThrowIfCancellationRequested();
                target.Write(buffer, 0, read);
                hash.AppendData(buffer, 0, read);
                total += read;
            }
            // Both checks must pass: a body one byte longer than Size fails without the hash being
            // compared. Convert.ToHexString yields uppercase hex, so OrdinalIgnoreCase lets a
            // lowercase published hash match.
            ok = total == station.Size
                 && Convert.ToHexString(hash.GetHashAndReset()).Equals(station.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        finally { if (!ok && File.Exists(targetPath)) File.Delete(targetPath); }
        // Reached only when the loop finished without an exception but the size or hash differed;
        // by then the file has already been deleted.
        if (!ok) throw new CryptographicException(L.T("stations.api.hashMismatch"));
    }

    // ---------------------------------------------------------------- teams

    public List<Team> GetTeams() => Call<List<Team>>("GetTeams") ?? [];
    /// <summary>
    /// A null reply returns the passed team unchanged.
    /// </summary>
    public Team SaveTeam(Team team) => Call<Team>("SaveTeam", new { team }) ?? team;
    public void DeleteTeam(string teamId) => Call("DeleteTeam", new { teamId });
}
