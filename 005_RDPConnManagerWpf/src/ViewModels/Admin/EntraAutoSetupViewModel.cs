/*
 * Shows the progress of an automatic app setup as a fixed list of step rows and lets the user
 * start it, retry it or cancel it. The constructor builds one row per setup step and subscribes to
 * the setup's Progress event, which finds the row for the reported step and updates it. The
 * constructor also routes the setup's two questions to dialogs. RunAsync checks the inputs, resets
 * every row, runs the setup with a fresh cancellation token and records either the result text or
 * the error. CanClose asks for confirmation before cancelling a run that is still going.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Entra;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Fortschrittsliste der automatischen App-Einrichtung (<see cref="EntraAutoSetup"/>).</summary>
public sealed class EntraAutoSetupViewModel : WindowViewModel
{
    private readonly EntraAutoSetup _setup;
    private string _appName;
    private string _publicUrl;
    private bool _setMixed = true;
    private bool _running;
    private bool _finished;
    /// <summary>
    /// Replaced with a new source on each run; CanClose cancels the current one.
    /// </summary>
    private CancellationTokenSource? _cancel;
    private string _error = "";
    private string _result = "";

    public EntraAutoSetupViewModel(EntraAutoSetup setup, string serverName, string publicUrl)
    {
        _setup = setup;
        // The default app name is a localized text with the server name filled in.
        _appName = L.F("entraui.setup.appNameDefault", ("server", (object)serverName));
        _publicUrl = publicUrl ?? "";
        // Ten rows in a fixed order; the Progress handler looks rows up by Step, so every step the
        // setup reports must have a row here.
        Steps = new ObservableCollection<StepRow>(new (EntraSetupStep Step, string Title)[]
        {
            (EntraSetupStep.SignIn, L.T("entraui.setup.step.signIn")),
            (EntraSetupStep.Tenant, L.T("entraui.setup.step.tenant")),
            (EntraSetupStep.App, L.T("entraui.setup.step.app")),
            (EntraSetupStep.Api, L.T("entraui.setup.step.api")),
            (EntraSetupStep.Principal, L.T("entraui.setup.step.principal")),
            (EntraSetupStep.Certificate, L.T("entraui.setup.step.cert")),
            (EntraSetupStep.Consent, L.T("entraui.setup.step.consent")),
            (EntraSetupStep.Save, L.T("entraui.setup.step.save")),
            (EntraSetupStep.Test, L.T("entraui.setup.step.test")),
            (EntraSetupStep.DataKey, L.T("entraui.setup.step.dataKey")),
        }.Select(s => new StepRow(s.Step, s.Title)));

        // Each report overwrites the row's state, but a null detail keeps the row's previous
        // detail text.
        _setup.Progress += (step, state, detail) =>
        {
            var row = Steps.First(s => s.Step == step);
            row.State = state;
            if (detail != null) row.Detail = detail;
        };
        _setup.ChooseExisting = ChooseExisting;
        // The answer from the warning dialog is passed straight back to the setup as its return
        // value.
        _setup.AskDataKey = () => Dialogs.Ask(L.T("entraui.admin.dataKey.setWarning"), L.T("entraui.setup.title"),
            kind: DialogKind.Warning);

        // The run is started without being awaited; the command can only execute while no run is
        // active, and SetRunning refreshes that check.
        StartCommand = new RelayCommand(() => _ = RunAsync(), () => !_running);
    }

    public ObservableCollection<StepRow> Steps { get; }

    public string AppName { get => _appName; set => Set(ref _appName, value ?? ""); }

    public string PublicUrl { get => _publicUrl; set => Set(ref _publicUrl, value ?? ""); }

    public bool SetMixed { get => _setMixed; set => Set(ref _setMixed, value); }

    /// <summary>
    /// False during a run and also after a successful run, because _finished is never reset.
    /// </summary>
    public bool IsEditable => !_running && !_finished;

    public bool IsRunning => _running;

    public bool Finished => _finished;

    /// <summary>Erfolg gemeldet.</summary>
    public bool Succeeded { get; private set; }

    public string Error { get => _error; private set => Set(ref _error, value); }

    public string Result { get => _result; private set => Set(ref _result, value); }

    /// <summary>Beschriftung des Startknopfs — nach einem Fehlschlag der erneute Versuch.</summary>
    public string StartText => Steps.Any(s => s.State == EntraStepState.Failed)
        ? L.T("entraui.setup.retry")
        : L.T("entraui.setup.start");

    public ICommand StartCommand { get; }

    /// <summary>Fragt nach, ob eine vorhandene App gleichen Namens weiterverwendet, eine neue
    /// angelegt oder abgebrochen werden soll.</summary>
    private bool? ChooseExisting(GraphApplication app) => Dialogs.Choose(
        L.T("entraui.setup.title"), null,
        L.F("entraui.setup.existsQuestion", ("name", (object)app.DisplayName), ("appId", (object)app.AppId)),
        DialogKind.Question, [L.T("entraui.setup.useExisting"), L.T("entraui.setup.createNew"), L.T("common.cancel")], 0, 2) switch
    {
        0 => true,      // weitermachen
        1 => false,     // neu anlegen
        _ => null,      // abbrechen
    };

    /// <summary>Fehlertext der Eingaben oder <see langword="null"/>, wenn der Lauf starten darf.</summary>
    public string? Validate()
    {
        // Whitespace-only names count as missing.
        if (string.IsNullOrWhiteSpace(_appName))
            return L.T("entraui.setup.appNameRequired");
        if (_publicUrl.Trim().Length > 0
            && !_publicUrl.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return L.T("entraui.setup.publicUrlInvalid");
        return null;
    }

    /// <summary>Startet die Einrichtung im Hintergrund; nach einem Fehlschlag der erneute Versuch.</summary>
    public async Task RunAsync()
    {
        // Prevents a second concurrent run.
        if (_running) return;
        var problem = Validate();
        if (problem != null)
        {
            // A validation failure only shows the message; the rows and the running state stay
            // unchanged.
            Error = problem;
            return;
        }
        Error = "";
        Result = "";
        // Clears the marks from an earlier failed attempt so a retry starts from a clean list.
        foreach (var row in Steps) { row.State = EntraStepState.Pending; row.Detail = ""; }
        SetRunning(true);
        _cancel = new CancellationTokenSource();
        try
        {
            // A blank URL is passed on as null.
            var url = _publicUrl.Trim().Length > 0 ? _publicUrl.Trim() : null;
            // A null return means success; any other value is the error text to display.
            var error = await _setup.RunAsync(new EntraAutoSetupOptions(_appName.Trim(), url, _setMixed), _cancel.Token);
            if (error == null)
            {
                Succeeded = true;
                // Locks the inputs for good, through IsEditable.
                _finished = true;
                Result = L.T("entraui.setup.done") + " " + L.T("entraui.setup.doneHint");
            }
            else
            {
                Error = error;
            }
        }
        finally
        {
            // Runs even if the setup throws, so the window never stays in the running state.
            // StartText is raised again so that a failed step changes the button to the retry
            // label.
            SetRunning(false);
            OnPropertyChanged(nameof(StartText));
            OnPropertyChanged(nameof(Finished));
        }
    }

    private void SetRunning(bool running)
    {
        _running = running;
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(IsEditable));
        // Makes the StartCommand check its can-execute condition again after _running has changed.
        RelayCommand.Refresh();
    }

    public override bool CanClose()
    {
        // An idle window closes without asking.
        if (!_running) return true;
        if (!Dialogs.Ask(L.T("entraui.setup.closeQuestion"), L.T("entraui.setup.title"),
                kind: DialogKind.Question))
            return false;
        // Only requests cancellation; the window closes without waiting for the run to stop.
        _cancel?.Cancel();
        return true;
    }

    public sealed class StepRow : ObservableObject
    {
        private EntraStepState _state;
        private string _detail = "";

        public StepRow(EntraSetupStep step, string title)
        {
            Step = step;
            Title = title;
        }

        public EntraSetupStep Step { get; }

        public string Title { get; }

        public EntraStepState State
        {
            get => _state;
            // Set returns true only when the value actually changes, and only then are the
            // dependent Glyph and IsRunning properties raised.
            set { if (Set(ref _state, value)) { OnPropertyChanged(nameof(Glyph)); OnPropertyChanged(nameof(IsRunning)); } }
        }

        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public string Detail { get => _detail; set => Set(ref _detail, value ?? ""); }

        public bool IsRunning => _state == EntraStepState.Running;

        /// <summary>Fluent-Symbol je Zustand (Schritt offen/aktiv/erledigt/übersprungen/fehlgeschlagen).</summary>
        public string Glyph => _state switch
        {
            EntraStepState.Done => "\uE73E",      // CheckMark
            EntraStepState.Failed => "\uE711",    // Cancel
            EntraStepState.Skipped => "\uE738",   // Remove
            EntraStepState.Running => "\uE895",   // Sync
            _ => "\uEA3A",                        // LinedPaper (offen)
        };
    }
}
