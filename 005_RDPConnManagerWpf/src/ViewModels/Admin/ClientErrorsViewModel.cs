/*
 * Admin window model that loads grouped client error reports from the API, narrows them by
 * free-text words and lets the admin copy or delete them. Reload fetches on a worker thread and
 * stores the full list in _all. Show then rebuilds the visible Rows from _all and the current
 * Filter, keeping the selected group where it can. Delete asks for confirmation, calls the API and
 * then reloads. _loading gates the refresh and delete commands, _closed suppresses messages and
 * redraws once the window is gone, and _preview makes OnLoaded skip the server load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Admin
{
    /// <summary>
    ///     Client error reports: what RDPConnManager clients throw, grouped by type and place.
    /// </summary>
    public sealed class ClientErrorsViewModel : WindowViewModel
    {
        private readonly ApiConnectionStore _api;
        /// <summary>
        /// Every group from the last load or preview; Rows is a filtered, sorted projection of it,
        /// and the totals in InfoText are taken from this full list.
        /// </summary>
        private List<ClientErrorGroup> _all = [];
        private ErrorRow? _selected;
        private bool _loading;
        private bool _closed;
        private bool _preview;
        private List<ErrorRow> _rows = [];
        private string _filter = "";
        private string _infoText = "";

        public ClientErrorsViewModel(ApiConnectionStore api)
        {
            _api = api;
            RefreshCommand = new RelayCommand(Reload, () => !_loading);
            CopyCommand = new RelayCommand(() =>
            {
                ErrorRow? row = Selected;
                if (row != null)
                {
                    SecretClipboard.SetText(Describe(row.Group));
                }
            }, () => Selected != null);
            // A single delete passes a one-element id list with all false, while DeleteAll passes
            // a null id list with all true; either list goes unchanged to DeleteClientErrors.
            DeleteCommand = new RelayCommand(() => { ErrorRow? row = Selected; Delete(row == null ? null : [row.Group.Id], false); }, () => Selected != null && !_loading);
            DeleteAllCommand = new RelayCommand(() => Delete(null, true), () => _all.Count > 0 && !_loading);
        }

        public InfoBarState Info { get; } = new();

        public List<ErrorRow> Rows { get => _rows; private set => Set(ref _rows, value); }

        public ErrorRow? Selected
        {
            get => _selected;
            set
            {
                // Set returns false when the value is unchanged, so the dependent notifications
                // are skipped.
                if (!Set(ref _selected, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(Detail));
                OnPropertyChanged(nameof(HasSelection));
                // Copy and Delete depend on Selected, so their CanExecute must be re-evaluated.
                RelayCommand.Refresh();
            }
        }

        public bool HasSelection => Selected != null;

        public string Detail => Selected == null ? "" : Describe(Selected.Group);

        public string Filter
        {
            get => _filter;
            // A filter change only re-runs Show against _all and does not contact the server.
            set { if (Set(ref _filter, value)) { Show(); } }
        }

        public string InfoText
        {
            get => _infoText;
            private set => Set(ref _infoText, value);
        }

        public bool IsLoading
        {
            get => _loading;
            private set => Set(ref _loading, value);
        }

        /// <summary>
        /// IsEmpty is computed, so Show raises its change notification itself.
        /// </summary>
        public bool IsEmpty => _rows.Count == 0 && !_loading;

        public ICommand RefreshCommand { get; }

        public ICommand CopyCommand { get; }

        public ICommand DeleteCommand { get; }

        public ICommand DeleteAllCommand { get; }

        public override void OnLoaded()
        {
            if (!_preview)
            {
                Reload();
            }
        }

        public override void OnClosed()
            => _closed = true;

        /// <summary>Shows the given groups; loading from the server on open is then skipped.</summary>
        public void Preview(List<ClientErrorGroup> groups)
        {
            // The flag is set before Show so that a later OnLoaded does not replace these groups
            // with server data.
            _preview = true;
            _all = groups;
            Show();
        }

        private async void Reload()
        {
            IsLoading = true;
            InfoText = L.T("admin.clientErrors.loading");
            RelayCommand.Refresh();
            try
            {
                // The API call runs on a thread-pool thread so the window stays responsive.
                List<ClientErrorGroup> groups = await Task.Run(_api.GetClientErrors);
                _all = groups;
                Info.Close();
            }
            catch (Exception ex) when (ex is System.InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.IOException or System.Threading.Tasks.TaskCanceledException)
            {
                // If the load fails, _all keeps its previous groups; the error bar appears only
                // while the window is still open.
                if (!_closed)
                {
                    Info.Show(InfoBarSeverity.Error, L.T("admin.clientErrors.loadFailed"), ex.Message);
                }
            }
            finally
            {
                IsLoading = false;
            }

            // Show runs after both success and failure, so the list and the info text reflect
            // whatever _all now holds.
            if (!_closed)
            {
                Show();
            }
        }

        private void Show()
        {
            // The selected group's id is remembered so the selection survives the rebuild of Rows.
            string? keep = Selected?.Group.Id;
            // A group passes only if every filter word occurs, ignoring case, in its type,
            // message, location, users or versions. For example, "null login" needs both words. An
            // empty filter gives no words, so All is true and every group is shown.
            string[] words = Filter.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            // LastSeen is compared as a string with ordinal comparison, not parsed as a date.
            Rows = [.. _all
                .Where(g => words.All(w => $"{g.Type} {g.Message} {g.Location} {string.Join(" ", g.Users)} {string.Join(" ", g.Versions)}".Contains(w, System.StringComparison.CurrentCultureIgnoreCase)))
                .OrderByDescending(g => g.LastSeen, System.StringComparer.Ordinal)
                .Select(g => new ErrorRow(g))];
            // If the old selection was filtered out, the first row is chosen, or null when no rows
            // remain.
            Selected = Rows.FirstOrDefault(r => r.Group.Id == keep) ?? Rows.FirstOrDefault();
            int total = _all.Sum(g => g.Count);
            // With groups whose counts are 2, 5 and 1, this reports three kinds and a total of 8.
            // The "shown" suffix is added only when the filter hides some groups.
            InfoText = _all.Count == 0 ? L.T("admin.clientErrors.info.none") : L.N("admin.clientErrors.info.kinds", _all.Count, ("total", total)) + (Rows.Count != _all.Count ? " · " + L.F("admin.clientErrors.info.shown", ("count", Rows.Count)) : "");
            OnPropertyChanged(nameof(IsEmpty));
            RelayCommand.Refresh();
        }

        private async void Delete(List<string>? ids, bool all)
        {
            string what = all ? L.F("admin.clientErrors.delete.allQuestion", ("count", _all.Count)) : L.T("admin.clientErrors.delete.question");
            if (!Dialogs.Ask(what, L.T("admin.clientErrors.title"), destructive: true))
            {
                return;
            }

            IsLoading = true;
            try
            {
                // A failed delete shows an error bar, but the reload below still runs.
                await Task.Run(() => _api.DeleteClientErrors(ids));
            }
            catch (Exception ex) when (ex is System.InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.IOException or System.Threading.Tasks.TaskCanceledException)
            {
                Info.Show(InfoBarSeverity.Error, L.T("admin.clientErrors.delete.failed"), ex.Message);
            }
            finally
            {
                IsLoading = false;
            }

            Reload();
        }

        /// <summary>
        /// Builds the text used both for Detail and for the clipboard copy; the machines line
        /// appears only when the group lists any machines.
        /// </summary>
        internal static string Describe(ClientErrorGroup g)
            => g.Type + ": " + g.Message + "\n"
               + L.F("admin.clientErrors.describe.location", ("location", g.Location)) + "\n"
               + L.F("admin.clientErrors.describe.report", ("where", g.Where), ("count", g.Count), ("first", g.FirstSeen), ("last", g.LastSeen)) + "\n"
               + L.F("admin.clientErrors.describe.versions", ("versions", string.Join(", ", g.Versions))) + "\n"
               + L.F("admin.clientErrors.describe.accounts", ("accounts", string.Join(", ", g.Users)))
               + (g.Machines.Count > 0 ? "\n" + L.F("admin.clientErrors.describe.machines", ("machines", string.Join(", ", g.Machines))) : "")
               + "\n\n" + L.T("admin.clientErrors.describe.sample") + "\n" + g.Sample;

        public sealed record ErrorRow(ClientErrorGroup Group)
        {
            /// <summary>
            /// Keeps the last dot-separated part of the type name, so "System.IO.IOException"
            /// becomes "IOException".
            /// </summary>
            public string Title => Group.Type.Split('.').Last();

            /// <summary>
            /// Falls back to Where when the group has an empty message.
            /// </summary>
            public string Message => Group.Message.Length > 0 ? Group.Message : Group.Where;

            /// <summary>
            /// A count of 12 is shown as "12×".
            /// </summary>
            public string Count => $"{Group.Count}×";

            public string LastSeen => Group.LastSeen;

            public string Versions => string.Join(", ", Group.Versions);

            public string Users => string.Join(", ", Group.Users);
        }
    }
}
