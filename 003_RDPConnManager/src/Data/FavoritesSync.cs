using RDPConnManager.Data.Api;

namespace RDPConnManager.Data;

/// <summary>Stan wymiany ulubionych konta dla profilu (zob. <see cref="FavoritesSync.Apply"/>).</summary>
public sealed class FavoritesSyncInfo
{
    /// <summary>Konto, do którego należy lokalny zestaw.</summary>
    public string Login { get; set; }

    /// <summary>Zmiana lokalna, której na serwerze jeszcze nie ma.</summary>
    public bool Pending { get; set; }
}

/// <summary>
/// Wymiana ulubionych konta z serwerem: pobranie, przypisanie do lokalnego zestawu i wysyłka
/// lokalnych zmian.
/// </summary>
public sealed class FavoritesSync
{
    private readonly FavoritesService _favorites;
    private readonly IFavoritesRemote _remote;
    private readonly AppConfig _config;
    private readonly string _profileKey;
    private readonly string _login;
    private readonly Action _saveLocal;

    /// <param name="profileKey">Klucz profilu, którego dotyczy zapis.</param>
    /// <param name="login">Użytkownik aktywny w profilu.</param>
    /// <param name="saveLocal">Zapis konfiguracji po zmianie stanu wymiany.</param>
    public FavoritesSync(FavoritesService favorites, IFavoritesRemote remote, AppConfig config, string profileKey, string login, Action saveLocal)
    {
        _favorites = favorites;
        _remote = remote;
        _config = config;
        _profileKey = profileKey;
        _login = login;
        _saveLocal = saveLocal;
    }

    /// <summary>Serwer nie zna tej operacji: zostaje to, co przyniosła konfiguracja.</summary>
    public bool Unsupported { get; private set; }

    public string LastError { get; private set; }

    /// <summary>Znacznik ostatnio widzianej wersji kolekcji na serwerze.</summary>
    public string Stamp { get; private set; }

    /// <summary>
    /// Read fresh on every access, so changes land in the config object that _saveLocal persists.
    /// </summary>
    private FavoritesSyncInfo Info => _config.FavoritesSyncFor(_profileKey);

    /// <summary>
    /// Czy lokalny zestaw należy do tego konta (albo jeszcze do żadnego) — obcego nie wolno
    /// oddać temu kontu.
    /// </summary>
    private bool LocalIsMine => Info.Login == null || string.Equals(Info.Login, _login, StringComparison.OrdinalIgnoreCase);

    /// <summary>Jest coś do oddania.</summary>
    public bool Pending => !Unsupported && LocalIsMine && Info.Pending;

    /// <summary>Oznacza lokalną zmianę do wysłania.</summary>
    public void MarkChanged()
    {
        // Claims the local set for this account, so a set edited before login becomes this
        // account's set.
        var info = Info;
        info.Login = _login;
        info.Pending = true;
    }

    /// <summary>
    /// Pobierz z serwera i przypisz do zestawu. Przy <see cref="FavoritesPullResult.NeedsPush"/>
    /// lokalne zmiany czekają na <see cref="PushAsync"/>.
    /// </summary>
    public async Task<FavoritesPullResult> PullAsync()
    {
        if (Unsupported)
            return FavoritesPullResult.Unsupported;
        AccountFavorites server;
        try
        {
            // The remote call runs on the thread pool so that it does not block the calling
            // thread.
            server = await Task.Run(_remote.GetMyFavorites);
        }
        catch (Exception ex) when (IsUnknownOperation(ex))
        {
            // Starszy serwer nie zna tej operacji — konfiguracja zostaje.
            Unsupported = true;
            return FavoritesPullResult.Unsupported;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return FavoritesPullResult.Failed;
        }
        LastError = null;
        // Apply also runs for a null result, which means the server has no set for this account
        // yet.
        return Apply(server);
    }

    /// <summary>
    /// Przypisz pobrany zestaw: <c>null</c> to świeże konto na serwerze (własny zestaw zostaje
    /// i czeka na wysłanie, obcy zostaje wyczyszczony).
    /// </summary>
    public FavoritesPullResult Apply(AccountFavorites server)
    {
        var info = Info;
        if (server is null)
        {
            // Obcy zestaw nie może trafić na to konto — zastąp go pustym.
            if (!LocalIsMine)
            {
                // Another account's set is never pushed here; it is replaced with an empty one and
                // nothing is left pending.
                var cleared = _favorites.Replace(new AccountFavorites());
                info.Login = _login;
                info.Pending = false;
                _saveLocal();
                return cleared ? FavoritesPullResult.Changed : FavoritesPullResult.NoChange;
            }
            info.Login = _login;
            // An empty local set has nothing to offer a new server account, so it is not marked
            // pending.
            info.Pending = !_favorites.IsEmpty;
            _saveLocal();
            return info.Pending ? FavoritesPullResult.NeedsPush : FavoritesPullResult.NoChange;
        }

        // The stamp is recorded before the pending check so a later echo of this server version is
        // still recognized.
        Stamp = server.Stamp;
        // When NeedsPush is returned here, nothing is saved and the local set stays as it is until
        // PushAsync runs.
        if (LocalIsMine && info.Pending)
            // Niewysłana lokalna zmiana ma pierwszeństwo — pobrany zestaw by ją nadpisał.
            return FavoritesPullResult.NeedsPush;

        info.Login = _login;
        info.Pending = false;
        var changed = _favorites.Replace(server);
        _saveLocal();
        return changed ? FavoritesPullResult.Changed : FavoritesPullResult.NoChange;
    }

    /// <summary>
    /// Oddaj lokalny zestaw serwerowi; <c>false</c> przy błędzie — oznakowanie zostaje i ponowi
    /// kolejna wysyłka. <c>true</c> także wtedy, gdy nie było czego wysyłać albo serwer nie zna
    /// tej operacji.
    /// </summary>
    public async Task<bool> PushAsync()
    {
        if (!Pending)
            return true;

        var data = _favorites.Snapshot();
        try
        {
            var storedAs = await Task.Run(() => _remote.SaveMyFavorites(data));
            // A null reply leaves Stamp null, and IsOwnStamp then matches nothing.
            Stamp = storedAs?.Stamp;
        }
        catch (Exception ex) when (IsUnknownOperation(ex))
        {
            // Jak przy odczycie — starszy serwer, zestaw zostaje tylko lokalnie.
            Unsupported = true;
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
        LastError = null;

        // Zmiana mogła zajść między migawką a odpowiedzią — wtedy zostaje oznakowana.
        if (_favorites.Snapshot().SameAs(data))
        {
            // Pending is cleared only if the set still equals the uploaded snapshot; an edit made
            // during the call remains pending.
            Info.Pending = false;
            _saveLocal();
        }
        return true;
    }

    /// <summary>
    /// Oddaj lokalny zestaw przed zamknięciem, czekając na serwer najwyżej <paramref name="timeout"/>;
    /// co nieprzyjęte, pozostaje oznakowane do następnej wysyłki.
    /// </summary>
    /// <returns><c>true</c> po wysłaniu albo gdy nie było czego wysyłać; <c>false</c> po przekroczeniu
    /// czasu lub błędzie.</returns>
    public bool PushBeforeExit(TimeSpan timeout)
    {
        if (!Pending)
            return true;

        var data = _favorites.Snapshot();
        try
        {
            var storedAs = Task.Run(() => _remote.SaveMyFavorites(data));
            // On timeout the task keeps running in the background, and Pending stays set for the
            // next run.
            if (!storedAs.Wait(timeout))
                return false;
            Stamp = storedAs.Result?.Stamp;
        }
        catch (Exception ex)
        {
            // Wait wraps task faults in AggregateException, so the inner exception is unwrapped to
            // detect an unknown method.
            if (ex is AggregateException agg && agg.InnerException is { } inner && IsUnknownOperation(inner))
                Unsupported = true;
            return false;
        }
        // Bez porównania z migawką: program i tak się zamyka.
        Info.Pending = false;
        _saveLocal();
        return true;
    }

    /// <summary>Czy stempel jest echem naszego ostatniego zapisu lub pobrania.</summary>
    public bool IsOwnStamp(string stamp)
        => !string.IsNullOrEmpty(stamp) && stamp == Stamp;

    /// <summary>Czy serwer nie zna wywołanej metody.</summary>
    public static bool IsUnknownOperation(Exception ex)
        => ApiErrors.IsUnknownMethod(ex);
}
