using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Sql;

/// <summary>
/// The part of a SQL session the editors share: who the server is, the name and subtitle of its
/// editor tab, opening a connection, writing requests into the audit log, and ending cleanly.
/// What differs between editors — the connection dialog, events that exist in one client but not
/// another — stays in their view models.
/// </summary>
public sealed class SqlSessionViewModel
{
    private readonly IMainHost _host;
    private readonly ConnectionNode _node;
    private readonly RdpConnectInfo _info;
    private readonly ConnectionNode? _client;
    private readonly string _path;
    private readonly EventHandler _ownerClosed;

    private int _reads;
    private string? _sessionId;
    private bool _finished;

    public SqlSessionViewModel(IMainHost host, ConnectionNode node, RdpConnectInfo info)
    {
        _host = host;
        _node = node;
        _info = info;

        var c = info.Settings;
        // Port 3389 is the RDP default, so it counts as unset and falls back to the SQL Server
        // default.
        var port = info.Port > 0 && info.Port != 3389
            ? info.Port
            : ProtocolLauncher.DefaultPort(ConnectionProtocol.Sql); // 1433
        // A named instance is kept as typed only on the default port 1433; otherwise the instance
        // is dropped and the port appended, e.g. "db\SQLEXPRESS" on 1500 gives "db,1500".
        Server = port == 1433 ? info.Host : $"{info.Host.Split('\\')[0]},{port}";
        _client = node.IsClient ? node : host.Tree.Ancestors(node).FirstOrDefault(a => a.IsClient);
        _path = host.Tree.PathOf(node);

        // Empty parts are skipped, so a server with no client shows only the SQL label.
        Subtitle = string.Join("  •  ", new[] { _client?.Name, "SQL " + Server }.Where(x => !string.IsNullOrEmpty(x)));
        ToolTip = node.Name + "\nSQL Server " + info.Host + (string.IsNullOrEmpty(c.SqlDatabase) ? "" : " / " + c.SqlDatabase)
            + (c.SqlProduction ? "\n" + L.T("ui.sql.production") : "");
        // Closing the owner window writes the log but leaves the monitored session running, as
        // endSession is false.
        _ownerClosed = (_, _) => Finish(false);
    }

    /// <summary>Server label — SSMS style.</summary>
    public string Server { get; }
    public string Name => _node.Name;
    public string Subtitle { get; }
    public string ToolTip { get; }

    /// <summary>The caller's blocking warnings; true when the connection may go ahead.</summary>
    public bool CanOpen(IDialogService dialogs, string title)
    {
        // A login name is needed only for SQL authentication; Windows authentication has none.
        if (!_info.Settings.SqlWindowsAuth && string.IsNullOrEmpty(_info.Username))
        {
            dialogs.Warning(L.F("ui.sql.noLogin", ("name", _node.Name)), title);
            return false;
        }
        return true;
    }

    /// <summary>Tab title — a recorded title (with its *) wins.</summary>
    public string TitleFor(string? viewTitle) => string.IsNullOrWhiteSpace(viewTitle) ? _node.Name : viewTitle;

    /// <summary>Opens the session, registers it with monitoring (when the connection is monitored) and writes the audit entry.</summary>
    public void Started()
    {
        // Hooked before anything is logged so that closing the owner window still writes the close
        // entry.
        _host.Owner.Closed += _ownerClosed;
        _sessionId = _host.StartMonitoredSession(_node, _info, "sql");
        var c = _info.Settings;
        _host.Db.Audit("sql.open", _node.Id, _path + ": " + Server
            + (string.IsNullOrEmpty(c.SqlDatabase) ? "" : " / " + c.SqlDatabase)
            + (c.SqlWindowsAuth ? " (konto Windows)" : " jako " + _info.Username)
            + (_client is { } client ? " – " + client.Name : ""));
        _host.SetStatus(L.F("ui.sql.connecting", ("name", _node.Name)));
    }

    /// <summary>The saved server as a connection for the SqlManager dialogs.</summary>
    public SqlManager.SqlensConnection Connection()
    {
        var c = _info.Settings;
        return new SqlManager.SqlensConnection
        {
            Name = _node.Name,
            Server = Server,
            Database = string.IsNullOrWhiteSpace(c.SqlDatabase) ? null : c.SqlDatabase.Trim(),
            WindowsAuth = c.SqlWindowsAuth,
            User = c.SqlWindowsAuth ? null : _info.Username,
            Password = c.SqlWindowsAuth ? null : _info.Password,
            IsProduction = c.SqlProduction,
            TrustServerCertificate = c.SqlTrustCertificate,
            // The same server runs in several editors — one history and one list of names for all of them.
            ServerKey = SqlServerKey(_node, Server)
        };
    }

    /// <summary>Connecting, with progress and result left in the view's status bar.</summary>
    public async Task OpenAsync(Func<SqlManager.SqlensConnection, Task<bool>> open)
    {
        try
        {
            var ok = await open(Connection());
            _host.SetStatus(L.F(ok ? "ui.sql.connected" : "ui.sql.notConnected", ("name", _node.Name)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            _host.SetStatus("SQL: " + ex.Message);
        }
    }

    /// <summary>
    /// A request executed on this server — writes and errors into the audit log (SELECTs in bulk),
    /// with the SQL itself so that the log shows what actually ran.
    /// </summary>
    public void QueryExecuted(SqlManager.SqlensQueryExecutedEventArgs q)
    {
        // Successful reads are only counted and written as one entry when the session finishes.
        if (!q.ModifiesData && q.Error == null) { _reads++; return; }
        // A request can be very long (data pasted into SQL) — the log does not need all of it.
        var sql = q.Sql.Length > 2000 ? q.Sql[..2000] + "…" : q.Sql;
        _host.Db.Audit(q.ModifiesData ? "sql.change" : "sql.error", _node.Id,
            _path + " [" + q.Database + "] " + q.Kind + (q.Cancelled ? " (przerwane)" : "") + (q.Rows is { } r ? $", wiersze: {r}" : "")
            + (q.Error != null ? ", błąd: " + q.Error.Message : "") + "\n" + sql);
    }

    /// <summary>The editor is closing — into the log, ending the monitored session.</summary>
    public void Closed()
    {
        Finish(endSession: true);
        _host.SetStatus(L.F("ui.sql.closed", ("name", _node.Name)));
    }

    private void Finish(bool endSession)
    {
        // Both closing the editor and closing the owner window end here; the flag keeps the read
        // count and the close entry from being logged twice.
        if (_finished) return;
        _finished = true;
        // Unhooked so the owner window no longer holds this view model after it has finished.
        _host.Owner.Closed -= _ownerClosed;
        if (endSession && _sessionId != null) _host.EndMonitoredSession(_sessionId);
        if (_reads > 0) _host.Db.Audit("sql.read", _node.Id, $"{_path}: {_reads} zapytań odczytu");
        _host.Db.Audit("sql.close", _node.Id, _path);
    }

    /// <summary>One key per server: host and port in one form.</summary>
    private static string SqlServerKey(ConnectionNode node, string server)
    {
        var host = node.Host?.Trim();
        // Without a host on the node, the label itself serves as the key.
        if (string.IsNullOrEmpty(host)) return server;
        var c = node.Port;
        var port = c > 0 && c != 3389 ? node.Port : ProtocolLauncher.DefaultPort(ConnectionProtocol.Sql);
        // Must produce the same form as Server so all editors on one server share a key; e.g. host
        // "db" on port 0 gives "db", on 1500 gives "db,1500".
        return port != 1433 ? $"{host.Split('\\')[0]},{port}" : host;
    }
}
