/*
 * A view model for an admin page that edits the settings for SIEM forwarding, manages its API keys
 * and checks the integrity of the audit log. Every action goes through IAuditApi. Most calls run
 * on Task.Run and are wrapped in the IsBusy flag, which refreshes every command's CanExecute.
 * Numbers live in the form as editable text. Apply fills those text fields from a loaded or saved
 * SiemConfig and records it in _loaded. FromFields parses the text back into a SiemSettings object
 * for saving and testing. IsDirty compares the two through Signature.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Admin
{
    public sealed class SiemSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// The backend for every call. Save and RevokeKey call it on the calling thread; the other
        /// actions use Task.Run.
        /// </summary>
        private readonly IAuditApi _api;
        /// <summary>
        /// Receives the localized revoke question. Returning false leaves the key untouched.
        /// </summary>
        private readonly Func<string, bool> _confirm;
        /// <summary>A vágólap a nézeten (Clipboard.SetText) lakik; ez a
        /// widgetmentes határ, hogy a VM tesztelhető maradjon.</summary>
        private readonly Func<string, bool> _copy;

        private bool _isLoaded;
        private bool _busy;
        private bool _enabled;
        private string _host = "";
        /// <summary>
        /// Port, Facility and MaxQueue start as text that matches the fallbacks in FromFields (514,
        /// 13, 100000), so a fresh form compares equal to those defaults.
        /// </summary>
        private string _port = "514";
        private SiemTransport _transport;
        private SiemFormat _format;
        private string _ca = "";
        private string _fingerprint = "";
        private string _appName = "RDPConnManager";
        private string _facility = "13";
        private string _maxQueue = "100000";
        private string _status;
        private string _error;
        private string _testResult;
        private string _integrity;
        private bool _integrityOk;
        private string _newKeyName = "";
        private string _newSecret;
        /// <summary>
        /// Holds the first load task so that repeated EnsureLoadedAsync calls share one load
        /// instead of starting another.
        /// </summary>
        private Task _loading;

        /// <summary>
        /// The settings last applied from the server. IsDirty compares the form against this, and
        /// it starts as an empty SiemSettings until the first load.
        /// </summary>
        private SiemSettings _loaded = new SiemSettings();

        public SiemSettingsViewModel(IAuditApi api, Func<string, bool> confirm, Func<string, bool> copy)
        {
            _api = api;
            _confirm = confirm;
            _copy = copy;
            // Pairs each enum value with the display text from EnumText, for the combo boxes.
            Transports = Enum.GetValues<SiemTransport>()
                .Select(t => new Choice<SiemTransport>(t, EnumText(t))).ToList();
            Formats = Enum.GetValues<SiemFormat>()
                .Select(f => new Choice<SiemFormat>(f, EnumText(f))).ToList();

            // The wrapper throws away SaveAsync's bool result. Saving needs a completed load and
            // no running operation.
            SaveCommand = new AsyncRelayCommand(async () => await SaveAsync(),
                () => _isLoaded && !_busy);
            // Testing also needs a host that is not blank after trimming; the Host setter
            // refreshes commands so this re-evaluates as the user types.
            TestCommand = new AsyncRelayCommand(TestAsync,
                () => _isLoaded && !_busy && _host.Trim().Length > 0);
            RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !_busy);
            CreateKeyCommand = new AsyncRelayCommand(CreateKeyAsync,
                () => _isLoaded && !_busy && _newKeyName.Trim().Length > 0);
            // Only rows whose key is active can be revoked. A null row or one with no key disables
            // the command.
            RevokeKeyCommand = new RelayCommand<KeyRow>(RevokeKey,
                r => r != null && r.Key is { IsActive: true } && !_busy);
            // The copy callback gets the secret from the most recent key creation, and the command
            // is enabled only while a secret is present.
            CopySecretCommand = new RelayCommand(
                () => _copy(_newSecret ?? ""), () => _newSecret != null);
            VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => !_busy);
        }

        public sealed record Choice<T>(T Value, string Name);

        public IReadOnlyList<Choice<SiemTransport>> Transports { get; }
        public IReadOnlyList<Choice<SiemFormat>> Formats { get; }
        public ICommand SaveCommand { get; }
        public ICommand TestCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand CreateKeyCommand { get; }
        public ICommand RevokeKeyCommand { get; }
        public ICommand CopySecretCommand { get; }
        public ICommand VerifyCommand { get; }
        public ObservableCollection<KeyRow> Keys { get; } = new();

        public bool IsLoaded { get => _isLoaded; private set => Set(ref _isLoaded, value); }
        public bool IsBusy { get => _busy;
            // Every command's CanExecute reads _busy, so each change calls RelayCommand.Refresh to
            // update the buttons.
            private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); } }

        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }
        public string Host { get => _host;
            set { if (Set(ref _host, value ?? "")) RelayCommand.Refresh(); } }
        public string Port { get => _port; set => Set(ref _port, value ?? ""); }
        public SiemTransport Transport
        {
            get => _transport;
            // IsTls is derived from the transport, so it is announced whenever the transport
            // really changes.
            set { if (Set(ref _transport, value)) OnPropertyChanged(nameof(IsTls)); }
        }
        public SiemFormat Format { get => _format; set => Set(ref _format, value); }
        public bool IsTls => _transport == SiemTransport.Tls;
        public string CaCertificatePem { get => _ca; set => Set(ref _ca, value ?? ""); }
        public string PinnedFingerprint { get => _fingerprint; set => Set(ref _fingerprint, value ?? ""); }
        public string AppName { get => _appName; set => Set(ref _appName, value ?? ""); }
        public string Facility { get => _facility; set => Set(ref _facility, value ?? ""); }
        public string MaxQueue { get => _maxQueue; set => Set(ref _maxQueue, value ?? ""); }

        public string Status { get => _status; private set => Set(ref _status, value); }
        public string Error { get => _error; private set => Set(ref _error, value); }
        public string TestResult { get => _testResult; private set => Set(ref _testResult, value); }
        public string Integrity { get => _integrity; private set => Set(ref _integrity, value); }
        public bool IntegrityOk { get => _integrityOk; private set => Set(ref _integrityOk, value); }

        public string NewKeyName { get => _newKeyName;
            set { if (Set(ref _newKeyName, value ?? "")) RelayCommand.Refresh(); } }
        public string NewSecret { get => _newSecret;
            // Announces HasNewSecret and refreshes commands, because CopySecretCommand depends on
            // the secret being non-null.
            private set { if (Set(ref _newSecret, value)) { OnPropertyChanged(nameof(HasNewSecret));
                    RelayCommand.Refresh(); } } }
        public bool HasNewSecret => _newSecret != null;

        /// <summary>Mentetlen az űrlap: a mezők eltérnek a legutóbb betöltött
        /// beállításoktól.</summary>
        public bool IsDirty => _isLoaded
            && Signature(FromFields(validate: false)) != Signature(_loaded);

        /// <summary>
        /// Calls after the first reuse the cached task, even one that has already completed or
        /// failed; RefreshCommand calls LoadAsync directly instead.
        /// </summary>
        public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

        public async Task LoadAsync()
        {
            IsBusy = true;
            try
            {
                // Settings and keys are fetched one after the other, and the form changes only
                // after both succeed, so a failed key fetch leaves the fields as they were.
                var config = await Task.Run(() => _api.GetSiemSettings());
                var keys = await Task.Run(() => _api.GetSiemApiKeys());
                Apply(config);
                Keys.Clear();
                // Active keys come first, then each group is ordered by the CreatedAt value,
                // descending.
                foreach (var key in keys.OrderByDescending(k => k.IsActive).ThenByDescending(k => k.CreatedAt)) Keys.Add(new KeyRow(key));
                Integrity = null;
                Error = null;
                // A successful load also clears the previous integrity result and error.
                IsLoaded = true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                // Only these four exception types are caught here; any other exception passes
                // through the command.
                Error = L.F("audit62.ui.loadFailed", ("error", ex.Message));
                IsLoaded = false;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// _loaded is set before the setters run, so IsDirty already sees the new baseline while
        /// the fields change.
        /// </summary>
        private void Apply(SiemConfig config)
        {
            var s = config.Settings;
            _loaded = s;
            Enabled = s.Enabled;
            Host = s.Host ?? "";
            // The numbers are written with the invariant culture, for example 514 becomes "514".
            Port = s.Port.ToString(CultureInfo.InvariantCulture);
            Transport = s.Transport;
            Format = s.Format;
            CaCertificatePem = s.CaCertificatePem ?? "";
            PinnedFingerprint = s.PinnedFingerprint ?? "";
            AppName = s.AppName;
            Facility = s.Facility.ToString(CultureInfo.InvariantCulture);
            MaxQueue = s.MaxQueue.ToString(CultureInfo.InvariantCulture);

            var st = config.Status;
            // Picks one of three status texts: off when disabled, otherwise the error text when
            // LastError is set, otherwise the sent, backlog, last-sent and dropped counters.
            Status = !s.Enabled ? L.T("audit62.ui.statusOff")
                : st.LastError != null
                    ? L.F("audit62.ui.statusError", ("error", st.LastError),
                        ("at", Local(st.LastErrorAt)), ("backlog", st.Backlog))
                    : L.F("audit62.ui.statusOk", ("sent", st.SentId),
                        ("backlog", st.Backlog), ("at", Local(st.LastSentAt)), ("dropped", st.Dropped));
        }

        /// <summary>A formából — hibát dobva, ha egy szám nem az.</summary>
        private SiemSettings FromFields(bool validate = true)
        {
            // When validate is true, text that does not parse throws a FormatException that names
            // the field. When it is false, the default is used instead, so "abc" in Port gives 514
            // for the dirty check.
            int Number(string text, int fallback, string field)
            {
                // NumberStyles.Integer accepts surrounding spaces and a leading sign, so " 6514 "
                // parses as 6514.
                if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n)) return n;
                if (validate) throw new FormatException(L.F("audit62.ui.badNumber", ("field", field)));
                return fallback;
            }

            // Host, CA and fingerprint are trimmed and become null when blank, which matches the
            // nulls that come back from the server.
            return new SiemSettings
            {
                Enabled = _enabled,
                Host = _host.Trim().Length == 0 ? null : _host.Trim(),
                Port = Number(_port, 514, L.T("audit62.ui.port")),
                Transport = _transport,
                Format = _format,
                CaCertificatePem = _ca.Trim().Length == 0 ? null : _ca.Trim(),
                PinnedFingerprint = _fingerprint.Trim().Length == 0 ? null : _fingerprint.Trim(),
                AppName = _appName.Trim(),
                Facility = Number(_facility, 13, L.T("audit62.ui.facility")),
                MaxQueue = Number(_maxQueue, 100000, L.T("audit62.ui.maxQueue")),
            };
        }

        /// <summary>Összehasonlító alak: skaláris mezők + a kettőspontok nélküli,
        /// kisbetűs ujjlenyomat.</summary>
        private static string Signature(SiemSettings s) => s == null ? ""
            : $"{s.Enabled}|{s.Host}|{s.Port}|{s.Transport}|{s.Format}|{s.CaCertificatePem}|{s.PinnedFingerprint?.Replace(":", "").ToLowerInvariant()}"
            + $"|{s.AppName}|{s.Facility}|{s.MaxQueue}";

        /// <summary>Ugyanaz, mint a <see cref="SaveCommand"/>, de a hívó
        /// várhat rá.</summary>
        public async Task<bool> SaveAsync()
        {
            SiemSettings settings;
            // Validation runs before IsBusy is set, so a bad number only shows an error and never
            // disables the page.
            try { settings = FromFields(); }
            catch (FormatException ex) { Error = ex.Message; return false; }
            IsBusy = true;
            try
            {
                // The server's reply is applied, not the submitted values, so the form and the
                // IsDirty baseline show what was really stored.
                Apply(await Task.Run(() => _api.SaveSiemSettings(settings)));
                Error = null;
                TestResult = L.T("audit62.ui.saved");
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                Error = L.F("audit62.ui.saveFailed", ("error", ex.Message));
                return false;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// A blocking version of SaveAsync that does not touch IsBusy or TestResult. A
        /// FormatException message is shown as it is, while API failures are wrapped in the
        /// saveFailed text.
        /// </summary>
        public bool Save()
        {
            try
            {
                var settings = FromFields();
                Apply(_api.SaveSiemSettings(settings));
                Error = null;
                return true;
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException
                or UnauthorizedAccessException or IOException or HttpRequestException)
            {
                Error = ex is FormatException ? ex.Message
                    : L.F("audit62.ui.saveFailed", ("error", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Tests the unsaved field values, not the stored settings, and leaves _loaded unchanged.
        /// </summary>
        private async Task TestAsync()
        {
            SiemSettings settings;
            try { settings = FromFields(); }
            catch (FormatException ex) { Error = ex.Message; return; }

            IsBusy = true;
            TestResult = L.T("audit62.ui.testing");
            try
            {
                var result = await Task.Run(() => _api.TestSiem(settings));
                TestResult = result.Message;
                // A failed test shows the server's message both as the test result and as the
                // error.
                Error = result.Ok ? null : result.Message;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                TestResult = null;
                Error = L.F("audit62.ui.testFailed", ("error", ex.Message));
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// The name was trimmed before the call, and the enabling rule has already excluded a blank
        /// one.
        /// </summary>
        private async Task CreateKeyAsync()
        {
            var name = _newKeyName.Trim();
            IsBusy = true;
            try
            {
                var created = await Task.Run(() => _api.CreateSiemApiKey(name));
                // The new key goes to the top of the list without a reload. Its secret is kept in
                // NewSecret so it can be copied, and the name box is cleared.
                Keys.Insert(0, new KeyRow(created.Key));
                NewSecret = created.Secret;
                NewKeyName = "";
                Error = null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                Error = L.F("audit62.ui.keyFailed", ("error", ex.Message));
            }
            finally { IsBusy = false; }
        }

        private void RevokeKey(KeyRow row)
        {
            // Nothing happens unless the user confirms in the question that names the key.
            if (row == null || !_confirm(L.F("audit62.ui.revokeQuestion", ("name", row.Name)))) return;
            try
            {
                _api.RevokeSiemApiKey(row.Key.Id);
                var index = Keys.IndexOf(row);
                // After the server accepts the revoke, the local copy is stamped with the current
                // UTC time in round-trip "o" format, the same kind of text that Local parses.
                row.Key.RevokedAt = DateTime.UtcNow.ToString("o");
                // KeyRow raises no change notifications, so the row is swapped for a new one in
                // the same slot; the collection then signals a replace and the bindings re-read
                // the state.
                Keys[index] = new KeyRow(row.Key);
                Error = null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                Error = L.F("audit62.ui.keyFailed", ("error", ex.Message));
            }
        }

        /// <summary>
        /// Does not need a completed settings load; only a running operation blocks it.
        /// </summary>
        private async Task VerifyAsync()
        {
            IsBusy = true;
            try
            {
                var result = await Task.Run(() => _api.VerifyAuditIntegrity());
                if (result.Ok)
                {
                    IntegrityOk = true;
                    Integrity = L.F("audit62.ui.integrityOk", ("lines", result.Lines));
                }
                else
                {
                    IntegrityOk = false;
                    // A failed check shows the server's error text when one is present, otherwise
                    // the first bad sequence number and the count of invalid signatures.
                    Integrity = result.Error != null
                        ? L.F("audit62.ui.integrityError", ("error", result.Error))
                        : L.F("audit62.ui.integrityFail",
                            ("seq", result.FirstBadSeq), ("invalid", result.InvalidSignatures));
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or IOException or HttpRequestException)
            {
                IntegrityOk = false;
                Integrity = L.F("audit62.ui.integrityError", ("error", ex.Message));
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Reflection finds the enum's field by name and reads its LocalizedDescriptionAttribute.
        /// If the attribute is missing, the plain enum name is shown.
        /// </summary>
        private static string EnumText<T>(T value) where T : struct, Enum
        {
            var raw = typeof(T).GetField(value.ToString())?
                .GetCustomAttributes(typeof(LocalizedDescriptionAttribute), false)
                .OfType<LocalizedDescriptionAttribute>().FirstOrDefault()?.Description;
            return raw ?? value.ToString();
        }

        /// <summary>
        /// Parses an ISO-style timestamp; RoundtripKind keeps a trailing Z as UTC so ToLocalTime
        /// shifts it correctly. Null or unparsable text gives "–".
        /// </summary>
        private static string Local(string at) =>
            DateTime.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var t) ? t.ToLocalTime().ToString("g") : "–";

        /// <summary>Egy kulcs-sora. A státuszt (<c>revokedAt</c>) a
        /// <see cref="SiemApiKey"/> hordozza.</summary>
        public sealed class KeyRow
        {
            /// <summary>
            /// Wraps one key. Every display property is computed from Key on each read.
            /// </summary>
            public KeyRow(SiemApiKey key) { Key = key; }

            public SiemApiKey Key { get; }
            public string Name => Key.Name;
            /// <summary>
            /// Appends an ellipsis to the stored prefix.
            /// </summary>
            public string Prefix => Key.Prefix + "…";
            public string Created => L.F("audit62.ui.keyCreated",
                ("at", SiemSettingsViewModel.Local(Key.CreatedAt)), ("by", Key.CreatedBy ?? "–"));

            /// <summary>Revokált vagy aktív + legutóbbi használat.</summary>
            public string State =>
                !Key.IsActive ? L.F("audit62.ui.keyRevoked",
                        ("at", SiemSettingsViewModel.Local(Key.RevokedAt)), ("by", Key.RevokedBy ?? "–"))
                : Key.LastUsedAt != null ? L.F("audit62.ui.keyUsed",
                        ("at", SiemSettingsViewModel.Local(Key.LastUsedAt)))
                    : L.T("audit62.ui.keyNeverUsed");

            /// <summary>
            /// Exposes the wrapped key's active flag directly, for bindings and styling.
            /// </summary>
            public bool IsActive => Key.IsActive;
        }
    }
}
