using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>
/// Tunnel check window. Every value comes from the server: this window only
/// asks and lays out the answer, row by row, then summarises the verdict.
/// </summary>
public sealed class TunnelCheckViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly TunnelDefinition _tunnel;
    private bool _closed;
    private bool _checking;
    private bool _preview;
    // Detailed trace is opt-in.
    private bool _trace;
    private List<StepRow> _steps = [];
    private string _infoText = "";
    private string _customHost = "";

    /// <summary>Root-cause report state.</summary>
    public InfoBarState Info { get; } = new();

    public TunnelCheckViewModel(ApiConnectionStore api, TunnelDefinition tunnel, bool isAdmin)
    {
        _api = api;
        _tunnel = tunnel;
        IsAdmin = isAdmin;

        Title = L.F("tunnels.check.title", ("name", tunnel.Name));
        SubText = tunnel.Type == TunnelType.WireGuard
            ? L.T("tunnels.check.subAgent")
            : tunnel.Location == TunnelLocation.Gateway
                ? L.T("tunnels.check.subGateway")
                : L.T("tunnels.check.subServer");
        // Wireguard tunnels have no trace.
        CanTrace = tunnel.Type != TunnelType.WireGuard;

        // Diagnosis is offered to admins for local, non-Wireguard tunnels.
        CanDiagnose = isAdmin
            && tunnel.Type != TunnelType.WireGuard
            && tunnel.Location == TunnelLocation.Gateway;

        // All three commands share the one busy flag, so a check, diagnosis and fix never overlap.
        CheckCommand = new RelayCommand(Check, () => !_checking);
        DiagnoseCommand = new RelayCommand(Diagnose, () => !_checking && CanDiagnose);
        ApplyFixCommand = new RelayCommand<StepRow>(ApplyFix,
            r => !_checking && r?.Fix is not null && IsAdmin);
    }

    /// <summary>Whether the diagnosis can be run for this tunnel.</summary>
    public bool CanDiagnose { get; }
    public ICommand DiagnoseCommand { get; }
    public ICommand ApplyFixCommand { get; }

    /// <summary>The last diagnosis report, verbatim (null after a plain check).</summary>
    public TunnelDiagnosis? Diagnosis { get; private set; }

    public string Title { get; }
    public string SubText { get; }
    public bool IsAdmin { get; }

    public List<StepRow> Steps
    {
        get => _steps;
        private set => Set(ref _steps, value);
    }

    /// <summary>
    /// The operator-requested host. Typing one overrides what the tunnel
    /// resolves from its own spec for that check.
    /// </summary>
    public string CustomHost
    {
        get => _customHost;
        set => Set(ref _customHost, value);
    }

    public string InfoText
    {
        get => _infoText;
        private set => Set(ref _infoText, value);
    }

    public bool IsChecking
    {
        get => _checking;
        private set
        {
            // Commands only re-evaluate their enabled state when the flag actually changes, which
            // disables every button for the duration of any server call.
            if (Set(ref _checking, value))
            {
                RelayCommand.Refresh();
            }
        }
    }

    /// <summary>Whether "Check" runs the detailed diagnostic trace instead of
    /// the quick host probe.</summary>
    public bool Trace
    {
        get => _trace;
        set => Set(ref _trace, value);
    }

    public bool CanTrace { get; }

    public ICommand CheckCommand { get; }

    public override void OnLoaded()
    {
        // A preview set before loading suppresses the automatic first check.
        if (!_preview)
        {
            Check();
        }
    }

    /// <summary>Shows a given report sample without calling the server.
    /// Same rendering path as a real check.</summary>
    public void Preview(TunnelCheck result)
    {
        _preview = true;
        Show(result);
    }

    public override void OnClosed() => _closed = true;

    /// <summary>
    /// Returns at once when a check is running or a preview is shown, so a preview sample is never
    /// replaced by a live answer.
    /// </summary>
    private async void Check()
    {
        if (_checking || _preview)
        {
            return;
        }

        IsChecking = true;
        InfoText = L.T("tunnels.check.checking");
        Info.Close();
        try
        {
            var id = _tunnel.Id;
            // A blank or whitespace-only entry sends null, so the server resolves the host from
            // the tunnel's own spec.
            var host = CustomHost.Trim() is { Length: > 0 } h ? h : null;
            // The flag is copied before the background call so a toggle during the check does not
            // change this request.
            var trace = _trace;
            var result = await Task.Run(() => _api.CheckTunnel(id, host, trace));
            // The window may have closed while the server answered; nothing is written to a closed
            // view.
            if (_closed)
            {
                return;
            }

            Show(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
        {
            if (_closed)
            {
                return;
            }

            InfoText = L.T("tunnels.check.notTested");
            Info.Show(
                InfoBarSeverity.Error,
                L.T("tunnels.check.failed"),
                ApiErrors.IsUnknownMethod(ex) ? L.T("tunnels.check.oldServer") : ex.Message);
        }
        finally
        {
            IsChecking = false;
        }
    }

    /// <summary>
    /// Asks the server for a diagnosis of the tunnel and shows its report.
    /// </summary>
    private async void Diagnose()
    {
        if (_checking || _preview || !CanDiagnose)
        {
            return;
        }

        IsChecking = true;
        InfoText = L.T("tunnels.check.diagnosing");
        Info.Close();
        try
        {
            var id = _tunnel.Id;
            var result = await Task.Run(() => _api.DiagnoseTunnel(id));
            if (_closed)
            {
                return;
            }

            ShowDiagnosis(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
        {
            if (_closed)
            {
                return;
            }

            InfoText = L.T("tunnels.check.notDiagnosed");
            // An unknown method means the server is too old to diagnose.
            Info.Show(
                InfoBarSeverity.Error,
                L.T("tunnels.check.diagnoseFailed"),
                ApiErrors.IsUnknownMethod(ex) ? L.T("tunnels.check.diagnoseOldServer") : ex.Message);
        }
        finally
        {
            IsChecking = false;
        }
    }

    public void PreviewDiagnosis(TunnelDiagnosis result)
    {
        _preview = true;
        ShowDiagnosis(result);
    }

    public void ShowDiagnosis(TunnelDiagnosis result)
    {
        Diagnosis = result;
        // A null Ok becomes "skip"; true and false map to "ok" and "fail" with matching glyphs.
        Steps = [.. result.Steps.Select(s => new StepRow(
            State: s.Ok is true ? "ok" : s.Ok is false ? "fail" : "skip",
            Glyph: s.Ok is true ? "\uE73E" : s.Ok is false ? "\uE711" : "\uE7BA",
            Title: s.Title,
            Target: s.Target,
            Detail: s.Detail,
            Time: s.Ms is { } ms ? $"{ms} ms" : "",
            Lines: s.Lines,
            Fix: s.Fix))];
        // An unparsable or missing timestamp falls back to the local clock; a parsed one keeps its
        // kind and is shown in local time.
        var checkedAt = System.DateTime.TryParse(result.CheckedAt, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : System.DateTime.Now;
        InfoText = L.F("tunnels.check.diagnosisFrom",
            ("gateway", result.Gateway), ("time", checkedAt));

        // Root-cause card: count the failures and the available fixes.
        var fails = result.Steps.Count(s => s.Ok == false);
        var fixable = result.Steps.Count(s => s.Fix is not null);
        // With no failures the report is shown as a success even when fixes are offered.
        if (fails == 0)
        {
            Info.Show(InfoBarSeverity.Success,
                L.T("tunnels.check.noProblems"),
                L.T("tunnels.check.noProblemsDetail"));
        }
        else if (fixable > 0)
        {
            Info.Show(InfoBarSeverity.Warning,
                L.F("tunnels.check.problems", ("count", fails)),
                L.N("tunnels.check.fixesReady", fixable));
        }
        else
        {
            // With failures but no fixes, the first failed step's detail explains the problem.
            Info.Show(InfoBarSeverity.Error,
                L.F("tunnels.check.problems", ("count", fails)),
                result.Steps.First(s => s.Ok == false).Detail);
        }
    }

    /// <summary>
    /// Applies one typed repair through the server after the operator confirms
    /// it, then marks that step as approved. Pinning a server certificate
    /// always shows the thumbprint and a warning first.
    /// </summary>
    private async void ApplyFix(StepRow? row)
    {
        if (row?.Fix is not { } fix || _checking || _preview)
        {
            return;
        }

        // The server's warning travels with the question; a certificate pin
        // also names the thumbprint it will store.
        var pinsCertificate = fix.Field == "serverCertificate";
        var msg = $"{fix.Label}?"
            + (string.IsNullOrEmpty(fix.Warning) ? "" : "\n\n" + fix.Warning)
            + (pinsCertificate ? "\n\n" + L.F("tunnels.check.fixThumbprint", ("value", fix.Value)) : "")
            + "\n\n" + L.T("tunnels.check.fixWillSave");
        var dlgKind = pinsCertificate ? DialogKind.Warning : DialogKind.Question;
        // Declining leaves the row and its fix untouched and makes no server call.
        if (!Dialogs.Ask(msg, Title, pinsCertificate, dlgKind))
        {
            return;
        }

        IsChecking = true;
        try
        {
            var id = _tunnel.Id;
            var field = fix.Field;
            var value = fix.Value;
            await Task.Run(() => _api.ApplyTunnelFix(id, field, value));
            if (_closed)
            {
                return;
            }

            // The fixed row is matched by reference, not by value, because records compare by
            // value and two identical rows would both be marked. The list is rebuilt rather than
            // edited so the binding sees a new instance.
            Steps = [.. Steps.Select(s => ReferenceEquals(s, row)
                ? s with
                  {
                      Fix = null,
                      State = "ok",
                      Glyph = "\uE73E",
                      Detail = L.F("tunnels.check.fixSavedSuffix", ("detail", s.Detail))
                  }
                : s)];
            Info.Show(
                InfoBarSeverity.Success,
                L.T("tunnels.check.fixSaved"),
                L.F("tunnels.check.fixSavedDetail", ("fix", fix.Label)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
        {
            if (!_closed)
            {
                Info.Show(InfoBarSeverity.Error,
                    L.T("tunnels.check.fixFailed"), ex.Message);
            }
        }
        finally
        {
            IsChecking = false;
        }
    }

    public void Show(TunnelCheck result)
    {
        Diagnosis = null;
        // A plain check never carries fixes, so the fix buttons stay hidden and the diagnosis is
        // cleared.
        Steps = [.. result.Steps.Select(s => new StepRow(
            State: s.Ok is true ? "ok" : s.Ok is false ? "fail" : "skip",
            Glyph: s.Ok is true ? "\uE73E" : s.Ok is false ? "\uE711" : "\uE7BA",
            Title: s.Title,
            Target: s.Target,
            Detail: s.Detail,
            Time: s.Ms is { } ms ? $"{ms} ms" : "",
            Lines: s.Lines,
            Fix: null))];
        var checkedAt = System.DateTime.TryParse(result.CheckedAt, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToLocalTime() : System.DateTime.Now;
        InfoText = L.F("tunnels.check.checkedAt", ("time", checkedAt));

        // Root-cause card: a broken gateway, agent or tunnel wins; then an
        // unfit environment; otherwise count dead hosts.
        var fails = result.Steps.Count(s => s.Ok is false);
        var hosts = result.Steps.Where(s => s.Kind == "host" && s.Ok.HasValue).ToList();
        // Success needs at least one tested host; a report with no failures and no tested hosts
        // falls through to the later branches.
        if (fails == 0 && hosts.Count > 0)
        {
            Info.Show(InfoBarSeverity.Success,
                L.T("tunnels.check.works"),
                L.F("tunnels.check.allHostsRespond", ("count", hosts.Count)));
        }
        else if (result.Steps.Any(s => s.Kind is "tunnel" or "agent" or "gateway" && s.Ok == false))
        {
            Info.Show(InfoBarSeverity.Error,
                L.T("tunnels.check.notWorking"),
                result.Steps.First(s => s.Kind is "gateway" or "agent" or "tunnel" && s.Ok == false).Detail);
        }
        else if (result.Steps.FirstOrDefault(s => s.Kind is "support" or "egress" && s.Ok == false)
                 is { } env)
        {
            // The failed step's Detail is the actionable text.
            Info.Show(InfoBarSeverity.Warning,
                L.T("tunnels.check.gatewayUnfit"),
                IsAdmin ? L.F("tunnels.check.gatewayUnfitAdmin", ("detail", env.Detail))
                        : env.Detail);
        }
        else if (fails > 0)
        {
            // Skipped hosts are left out of the total, so 3 answering out of 4 tested reads as 3
            // of 4 even if a fifth was skipped.
            Info.Show(InfoBarSeverity.Warning,
                L.T("tunnels.check.someHostsDown"),
                L.F("tunnels.check.someHostsDownDetail", ("ok", hosts.Count(h => h.Ok == true)), ("total", hosts.Count)));
        }
        else
        {
            // Nothing failed and no host was tested, so no verdict is shown.
            Info.Close();
        }
    }

    /// <summary>
    /// One step on the tunnel's network path, shown as approved, failed or
    /// skipped, with the repair the server offers for it (if any).
    /// </summary>
    public sealed record StepRow(
        string State,      // ok, fail, skip
        string Glyph,
        string Title,
        string Target,
        string Detail,
        string Time,
        List<string>? Lines = null,
        TunnelFix? Fix = null)
    {
        /// <summary>WPF binds a tooltip to text, not to a line list: join lazily.</summary>
        public string LinesText => Lines is not { Count: > 0 } l ? "" : string.Join("\n", l);

        public bool HasLines => Lines is { Count: > 0 };
        public bool HasFix => Fix is not null;
        public string FixLabel => Fix?.Label ?? "";
        /// <summary>
        /// The warning is preferred over the label when both exist.
        /// </summary>
        public string FixToolTip => Fix?.Warning ?? Fix?.Label ?? "";
    }
}
