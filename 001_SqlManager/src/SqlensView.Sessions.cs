using Microsoft.Data.SqlClient;

namespace SqlManager;

// Połączenia i bazy z menu drzewa, polecenia wykonywane na połączeniu sesji oraz repozytorium GitHub bieżącej bazy.
public partial class SqlensView
{
    /// <summary>„Połącz” bez wskazania profilu – profil wybrany na liście.</summary>
    private Task ConnectAsync() => ProfilesCombo.SelectedItem is ConnectionProfile p ? ConnectAsync(p) : Task.CompletedTask;

    /// <summary>Rozłącza wskazaną sesję (z menu jej węzła serwera).</summary>
    private async void DisconnectSession(Session s)
    {
        if (_active != s) await ActivateAsync(s);
        await DisconnectAsync();
    }

    /// <summary>Wykaz baz i obiekty aktywnej sesji wczytane od nowa.</summary>
    private async Task LoadServerTreeAsync()
    {
        if (_active is not { } session) return;
        session.MetaCache.Clear();
        await LoadDatabasesAsync(session);
        await LoadMetadataAsync(force: true);
        BuildTree();
    }

    /// <summary>Po zmianie bazy połączenia: struktura tej bazy, drzewo i plakietka celu.</summary>
    private async Task OnDatabaseChangedAsync()
    {
        await LoadMetadataAsync(force: true);
        BuildTree();
        UpdateTargetBadge();
    }

    /// <summary>Polecenie bez wyniku na połączeniu sesji (transakcja edycji siatki).</summary>
    private async Task ExecSqlAsync(string sql)
    {
        if (_conn is null) throw new InvalidOperationException("Brak połączenia z serwerem.");
        await using var cmd = new SqlCommand(sql, _conn);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Włącza lub wyłącza wyzwalacz tabeli (albo bazy, gdy nie ma tabeli nadrzędnej).</summary>
    private async Task SetTriggerEnabledAsync(DbObject o, bool enable)
    {
        if (_conn is null || _busy) return;
        var verb = enable ? "ENABLE" : "DISABLE";
        var sql = o.Parent is { Length: > 0 } parent
            ? $"ALTER TABLE {QuoteParent(parent)} {verb} TRIGGER {DbObject.Quote(o.Name)};"
            : $"{verb} TRIGGER {o.FullName} ON DATABASE;";
        if (IsProduction && MessageBox.Show(this, $"Połączenie PRODUKCYJNE.{Environment.NewLine}{sql}", "Wyzwalacz",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            await ExecSqlAsync(sql);
            AddMessage(sql);
            SetStatus($"Wyzwalacz {o.DisplayName}: {(enable ? "włączony" : "wyłączony")}");
        }
        catch (SqlException ex)
        {
            MessageBox.Show(this, ex.Message, "Wyzwalacz", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Liczba wierszy i rozmiar tabeli w nowej zakładce (bez skanowania tabeli).</summary>
    private Task ShowRowCountsAsync(DbObject o)
    {
        OpenTab("Wiersze – " + o.Name,
            "SELECT SUM(p.rows) AS wiersze, SUM(a.total_pages) * 8 / 1024.0 AS [MB]" + Environment.NewLine +
            "FROM sys.partitions p JOIN sys.allocation_units a ON a.container_id = p.partition_id" + Environment.NewLine +
            $"WHERE p.object_id = {o.ObjectId} AND p.index_id IN (0, 1);", null, execute: true);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------ GitHub

    private void ConnectAccount()
    {
        if (new GitHubAccountWindow(this).ShowDialog() == true) RefreshGitHubMarks();
    }

    /// <summary>Wysyła niewysłane wersje bieżącej bazy do jej repozytorium.</summary>
    private async Task SyncGitHubNowAsync(GitHubRepoLink link)
    {
        if (GitHubScope() is not { } scope) return;
        await PushAsync(scope.Server, scope.Database, link.FullName);
    }

    /// <summary>Wysyła wersje bazy do jej repozytorium; bez repozytorium otwiera jego ustawienia.</summary>
    private Task SyncDatabaseAsync(string database)
    {
        if (VersionServer is { } server && GitHubSync.Link(server, database) is { } link) return PushAsync(server, database, link.FullName);
        OpenGitHubRepoSettings(database);
        return Task.CompletedTask;
    }

    private async Task PushAsync(string server, string database, string repo)
    {
        SetStatus("GitHub: wysyłanie do " + repo + "…");
        var result = await GitHubSync.PushAsync(server, database);
        SetStatus(result.Ok ? "GitHub: wysłano do " + repo : "GitHub: " + result.Message);
        RefreshGitHubMarks();
    }

    private Task ShowDatabaseGitStatsAsync(string database)
    {
        if (VersionServer is { } server) new GitHubStatsWindow(this, server, database).ShowDialog();
        return Task.CompletedTask;
    }

    /// <summary>Struktura jednej tabeli (po identyfikatorze) albo wszystkich tabel bazy do repozytorium.</summary>
    private Task ExportTableStructureAsync(string database, int? objectId)
        => ExportTablesToGitHubAsync(database, objectId is int id ? MetaFor(database)?.Objects.FirstOrDefault(o => o.ObjectId == id) : null);
}
