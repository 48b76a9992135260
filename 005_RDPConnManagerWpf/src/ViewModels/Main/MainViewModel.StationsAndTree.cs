/*
 * Keeps the main window's sidebar tree and its station entries in step with the connection tree
 * and the server. Station lists are fetched off the UI thread once at start and then on a
 * 30-second dispatcher timer. They flow into SetStations, which either rebuilds the whole tree
 * when the station identity fingerprint changes or patches existing station items in place.
 * RebuildTree recreates every item from the connection tree, applying access, the search filter
 * and favorites, and restores expansion and selection; the _rebuilding flag mutes selection events
 * meanwhile. Station commands call the server in background tasks and then call RefreshStations so
 * the tree shows the server's values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.ViewModels.Stations;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Stations;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main
{
  /// <summary>
  /// ViewModel of main window.
  /// </summary>
  public sealed partial class MainViewModel : WindowViewModel
  {
    /// <summary>
    /// Groups stations per client ID (ordinal) with each group sorted by name, ignoring case, then
    /// decides between a full rebuild and an in-place update.
    /// </summary>
    public void SetStations(IEnumerable<StationInfo> stations)
    {
      // Materialized once because the input is enumerated several times below.
      var list = stations.ToList();
      _stationsByClient = list
        .GroupBy(s => s.ClientId, StringComparer.Ordinal)
        .ToDictionary(
          g => g.Key,
          g => g.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
          StringComparer.Ordinal);
      // The fingerprint covers only Id, ClientId, Name, Hostname and User, sorted by Id, so input
      // order does not matter. A renamed station or a new host forces a rebuild, while a change in
      // online state or mode keeps the same fingerprint and takes the in-place path.
      var structure = string.Join("|", list.OrderBy(s => s.Id, StringComparer.Ordinal).Select(s =>
        $"{s.Id}/{s.ClientId}/{s.Name}/{s.Hostname}/{s.User}"));
      if (structure != _stationStructure)
      {
        // Stored before the edit check, so a rebuild skipped while editing is not retried on a
        // later refresh with the same fingerprint; the tree keeps its old layout until the next
        // structural change or another RebuildTree call.
        _stationStructure = structure;
        // Do not rebuild the tree as that cancels edit element (drop-down opens/closes itself)
        if (_selectedItem is { IsEditing: true } || _stationItems.Values.Any(i => i.IsEditing))
          return;
        RebuildTree();
        return;
      }
      // Only change properties in place; do not touch selection/scroll/edit
      foreach (var s in list)
      {
        // Stations without a tree item (filtered out, or with no node showing them) are skipped
        // here.
        if (!_stationItems.TryGetValue(s.Id, out var item))
          continue;
        item.RebindStation(s);
        StationTreeLook.Apply(item, s);
        // The detail page is re-shown only for the selected item, and only when no page exists or
        // the page holds a station other than s.
        if (item == _selectedItem && (StationPage?.Station != s))
          ShowStation(s);
      }
    }

    /// <summary>Station inventory and online state: every 30 seconds.</summary>
    private void StartStationRefresh()
    {
      // Calling this twice starts no second timer, and without an API there is nothing to poll.
      if (Api == null || _stationTimer != null)
        return;
      _stationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
      _stationTimer.Tick += (_, _) => RefreshStations();
      _stationTimer.Start();
      // Loads at once instead of waiting for the first 30-second tick.
      RefreshStations();
    }

    /// <summary>
    /// async void, so every failure must be handled inside; GetStations runs on the thread pool and
    /// the rest continues on the caller's synchronization context.
    /// </summary>
    public async void RefreshStations()
    {
      if (Api == null)
        return;
      try
      {
        var list = await Task.Run(() => Api.GetStations());
        // Cleared on success so that the next outage is reported in the status bar again.
        _stationsUnavailable = false;
        SetStations(list);
        // Re-evaluates CanExecute of all commands, because flags such as Enrolled or CanEdit of
        // the selected station may have changed.
        if (SelectedStation != null)
          RelayCommand.Refresh();
      }
      catch (Exception ex) when (ex is not (NullReferenceException or OutOfMemoryException))
      {
        ErrorLog.Write("MainViewModel.refreshStations", ex);
        // Reports only the first failure of an outage; later timer ticks that fail are only
        // logged.
        if (!_stationsUnavailable)
        {
          _stationsUnavailable = true;
          SetStatus(L.F("stations.tree.unavailable", ("server", Api.Url)), false);
        }
      }
    }

    public void OpenStation(StationInfo station, string kind)
    {
      Features.OpenStationSession(_view.Host, station, kind);
    }

    /// <summary>
    /// Client node of a station, looked up by its ClientId; null when the tree holds no node with
    /// that ID.
    /// </summary>
    private ConnectionNode StationClient(StationInfo station) => _tree.Get(station.ClientId);

    /// <summary>
    /// Created on first access; a null parameter opens the "desktop" kind, and only enrolled
    /// stations can be opened.
    /// </summary>
    public ICommand StationOpenCommand =>
      _stationOpenCommand ?? (_stationOpenCommand = new RelayCommand<string>(
        kind => OpenStation(SelectedStation, kind ?? "desktop"),
        _ => SelectedStation is { Enrolled: true }));
    /// <summary>
    /// Started without awaiting; UpdateStationAsync reports its own errors.
    /// </summary>
    public ICommand StationModeCommand =>
      _stationModeCommand ?? (_stationModeCommand = new RelayCommand<StationAccessMode>(
        mode => _ = UpdateStationAsync(SelectedStation, mode: mode),
        _ => SelectedStation is { CanEdit: true }));
    /// <summary>
    /// Passes newItem = true, which gets past the ask/newItem check in BeginRename.
    /// </summary>
    public ICommand StationRenameCommand =>
      _stationRenameCommand ?? (_stationRenameCommand = new RelayCommand(
        () => BeginRename(false, true),
        () => SelectedStation is { CanEdit: true }));
    public ICommand StationDeleteCommand =>
      _stationDeleteCommand ?? (_stationDeleteCommand = new RelayCommand(
        DeleteSelectedStation,
        () => SelectedStation is { CanEdit: true }));
    public ICommand StationManageCommand =>
      _stationManageCommand ?? (_stationManageCommand = new RelayCommand(
        () => Open("stations.manager", StationClient(SelectedStation)),
        () => SelectedStation != null));
    /// <summary>
    /// Needs an API and a client resolved from the selected node that the user may edit.
    /// </summary>
    public ICommand ClaimStationCommand =>
      _claimStationCommand ?? (_claimStationCommand = new RelayCommand(
        () => _ = ClaimStationAsync(),
        () => Api != null && ClientOf(SelectedNode) is { } claimClient && _access.CanEdit(claimClient)));

    /// <summary>Linking without selecting in tree: Station code -> wizard.</summary>
    public ICommand ConnectByCodeCommand =>
      _connectByCodeCommand ?? (_connectByCodeCommand = new RelayCommand(
        () => Features.OpenStationByCode(_view.Host, _ =>
        {
          // Clears the outage flag so the refresh below can report a new failure and
          // AddStationInsteadOfConnection is no longer blocked.
          _stationsUnavailable = false;
          RefreshStations();
        }),
        () => Api != null));

    /// <summary>
    /// Returns null when no station is selected; otherwise a snapshot of the flags the context menu
    /// needs.
    /// </summary>
    public StationMenuState GetStationMenuState()
    {
      var station = SelectedStation;
      if (station == null)
        return null;
      return new StationMenuState(station.Enrolled, station.Online, station.CanEdit, station.Mode);
    }

    /// <summary>Saves changed Station properties to the Server; updates list afterwards.</summary>
    private async Task UpdateStationAsync(
      StationInfo station, string name = null, StationAccessMode? mode = null)
    {
      // Captured once so the background call and the status text use the same store even if Api
      // changes during the await.
      var api = Api;
      if (api == null)
        return;
      try
      {
        await Task.Run(() => api.UpdateStation(station.Id, name, mode: mode));
        // A null name means a mode change; the mode text falls back to the station's current mode
        // when no mode was passed.
        SetStatus(name == null
          ? L.F("stations.tree.modeChanged", ("name", station.Name), ("mode", StationTreeLook.ModeText(mode ?? station.Mode)))
          : L.F("stations.tree.renamed", ("name", name)), false);
      }
      catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
        or HttpRequestException or IOException)
      {
        Dialogs.Error(L.T("stations.tree.updateFailed"), ex);
      }
      // Runs after both success and handled failure, so the tree is reloaded from the server
      // either way, including after the name set in RenameStation.
      RefreshStations(); // Revert to values from server also on success
    }

    /// <summary>Renames a Station from the tree.</summary>
    private void RenameStation(TreeNodeItem item, StationInfo station, string name)
    {
      // The tree shows the new name at once, before the server has answered.
      item.Name = name;
      _ = UpdateStationAsync(station, name: name);
    }

    /// <summary>Deletes the selected Station on the server.</summary>
    private async void DeleteSelectedStation()
    {
      // Both the station and the API are captured before the dialog, so the later call is
      // unaffected by selection changes.
      if (SelectedStation is not { } station || Api is not { } api)
        return;
      // Declining the warning dialog ends here without contacting the server.
      if (!Dialogs.Ask(L.F("stations.manager.deleteQuestion", ("name", station.Name)),
            L.T("common.delete"), true, DialogKind.Warning))
        return;
      try
      {
        await Task.Run(() => api.DeleteStation(station.Id));
        SetStatus(L.F("stations.tree.deleted", ("name", station.Name)), false);
      }
      catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
        or HttpRequestException or IOException)
      {
        Dialogs.Error(L.T("stations.tree.updateFailed"), ex);
      }
      // Refreshes after success and after a handled error alike.
      RefreshStations();
    }

    /// <summary>Station code claim for selected Client.</summary>
    private async Task ClaimStationAsync()
    {
      if (Api is not { } api || ClientOf(SelectedNode) is not { } client)
        return;
      // A null result leaves the tree and status untouched.
      var station = await StationCodeFlow.ClaimAsync(Dialogs, api, client);
      if (station != null)
      {
        _stationsUnavailable = false;
        RefreshStations();
        // "?" stands in for a station without a known hostname in the status text.
        SetStatus(L.F("stations.claim.done",
          ("name", station.Name), ("host", station.Hostname ?? "?"), ("client", client.Name)), false);
      }
    }

    /// <summary>
    /// When set, this delegate replaces the modal NewConnectionKindWindow; it receives the model
    /// and returns the dialog result.
    /// </summary>
    public System.Func<NewConnectionKindViewModel, bool?> NewConnectionKindPrompt { get; set; }

    /// <summary>
    /// Offers adding a Station instead of a connection when the user can edit a Client; true when handled here.
    /// </summary>
    private bool AddStationInsteadOfConnection()
    {
      // Returning false lets the caller continue with adding a normal connection, which also
      // happens while stations are unavailable.
      if (Api is not { } api || _stationsUnavailable)
        return false;
      // Only client nodes the user can both access and edit are offered as targets.
      var clients = _tree.Nodes.Values
        .Where(n => n.IsClient && _access.HasAccess(n) && _access.CanEdit(n)).ToList();
      if (clients.Count == 0)
        return false;
      // The client of the currently selected item, if any, is passed as the preselection.
      var model = new NewConnectionKindViewModel(clients, ClientOf(_selectedItem?.Node));
      var confirmed = NewConnectionKindPrompt != null
        ? NewConnectionKindPrompt(model)
        : Dialogs.ShowDialog(new NewConnectionKindWindow(model));
      // A cancelled or closed dialog counts as handled: true is returned and neither a station nor
      // a connection is added.
      if (!(confirmed ?? false))
        return true;
      if (model.Result == NewConnectionKindViewModel.Choice.Connection)
        return false;
      // Started without awaiting, so true is returned before the server call finishes.
      _ = AddStationAsync(api, model);
      return true;
    }

    /// <summary>
    /// Either creates a new enrollment and opens the Station Manager for it, or claims an existing
    /// station by code and selects it in the tree.
    /// </summary>
    private async Task AddStationAsync(ApiConnectionStore api, NewConnectionKindViewModel model)
    {
      var client = model.SelectedClient.Node;
      try
      {
        if (model.Result == NewConnectionKindViewModel.Choice.StationCode)
        {
          // The entered name is trimmed before it is sent.
          var name = model.StationName.Trim();
          // The enrollment returned by the server is handed to the Station Manager through the
          // context.
          var enrollment = await Task.Run(() => api.CreateStation(client.Id, name, model.Mode));
          // Opens Station Manager for the new enrollment.
          Features.Open("stations.manager", Context(client, null, enrollment));
        }
        else
        {
          var code = model.NormalizedCode;
          // The normalized form of the entered code is sent, with no name.
          var station = await Task.Run(() => api.ClaimStation(client.Id, code, null, model.Mode));
          SetStatus(L.F("stations.claim.done",
            ("name", station.Name), ("host", station.Hostname ?? "?"), ("client", client.Name)), false);
          _stationsUnavailable = false;
          // Builds the current list with any older entry of the same ID replaced by the claimed
          // station, so SetStations can show and select it before the server refresh arrives.
          var all = new List<StationInfo>();
          all.AddRange(_stationsByClient.Values.SelectMany(l => l).Where(s => s.Id != station.Id));
          all.Add(station);
          SetStations(all);
          // The item exists only if SetStations rebuilt the tree and a node shows this station;
          // its ancestors are expanded so the selection is visible.
          if (_stationItems.TryGetValue(station.Id, out var fresh))
          {
            for (var p = fresh.Parent; p != null; p = p.Parent)
              p.IsExpanded = true;
            fresh.IsSelected = true;
          }
        }
        // Reached only after success in either branch; a failure goes to the dialog below without
        // refreshing.
        RefreshStations();
      }
      catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
        or HttpRequestException or IOException)
      {
        // Shows the exception message as text and the dialog's title as caption.
        Dialogs.Error(ex.Message, L.T("stations.newKind.title"));
      }
    }
    // --- Sidebar tree --------------------------------------------------

    public ConnectionNode SelectedNode => _selectedItem is { IsStation: true } ? null : _selectedItem?.Node;

    /// <summary>Currently selected tree item; <c>null</c> if none.</summary>
    public TreeNodeItem SelectedItem => _selectedItem;

    /// <summary>All items of tree (by node ID).</summary>
    public IReadOnlyDictionary<string, TreeNodeItem> Items => _items;
    /// <summary>
    /// Null becomes an empty string, and the tree is rebuilt only when Set reports a real change.
    /// </summary>
    public string SearchText
    {
      get => _searchText;
      set
      {
        if (Set(ref _searchText, value ?? ""))
          RebuildTree();
      }
    }

    /// <summary>
    /// Empty state of the tree view, shown when the tree has no items.
    /// </summary>
    public bool TreeEmptyVisible
    {
      get => _treeEmptyVisible;
      private set
      {
        // TreeStartVisible depends on this value, so its change is raised too.
        Set(ref _treeEmptyVisible, value);
        OnPropertyChanged(nameof(TreeStartVisible));
      }
    }

    public string TreeEmptyGlyph { get => _treeEmptyGlyph; private set => Set(ref _treeEmptyGlyph, value); }
    public string TreeEmptyTitle { get => _treeEmptyTitle; private set => Set(ref _treeEmptyTitle, value); }
    public string TreeEmptyDescription
    {
      get => _treeEmptyDescription;
      private set => Set(ref _treeEmptyDescription, value);
    }

    public string NotesBadge
    {
      get => _notesBadge;
      private set => Set(ref _notesBadge, value);
    }

    /// <summary>
    /// Tree selection changed. byUser: chosen by the user, not restored at startup.
    /// </summary>
    public void OnTreeSelectionChanged(TreeNodeItem item, bool byUser)
    {
      // RebuildTree clears and re-adds items, and the events that causes must not replace
      // _selectedItem or the detail view.
      if (_rebuilding) // Selection changes during a rebuild are ignored
        return;
      _selectedItem = item;
      // Only a selection made by the user sets _homeShowsNode; a selection restored at startup
      // leaves it unchanged.
      if (item != null && byUser)
        _homeShowsNode = true;
      ShowItem(item);
      RelayCommand.Refresh();
    }

    /// <summary>Selects an element by ID in the tree and focuses the tree.</summary>
    public void SelectInTree(string id) => SelectInTree(id, true);

    /// <summary>
    /// Selects an element by ID in the tree; <paramref name="focusTree"/> decides whether focus moves to the tree.
    /// </summary>
    public void SelectInTree(string id, bool focusTree)
    {
      // IDs unknown to the tree are ignored before the search text is touched.
      if (_tree.Get(id) == null)
        return;
      // Setting SearchText rebuilds the tree, so an item hidden by a filter such as "srv" exists
      // again afterwards.
      if (SearchText.Length > 0)
        SearchText = ""; // Reset filtering, if it hides item
      // The item can still be missing, for example when favorites-only mode or access hides it.
      if (!_items.TryGetValue(id, out var item))
        return;
      // All ancestors are expanded so the selected item is visible.
      for (var p = item.Parent; p != null; p = p.Parent)
        p.IsExpanded = true;
      item.IsSelected = true;
      // The node is shown only when the selection really changed.
      if (_selectedItem != item)
      {
        _selectedItem = item;
        ShowNode(item.Node);
      }
      {
        // Focus moves through the view's UI-thread dispatch.
        if (focusTree)
          _view.OnUiThread(_view.FocusTree);
      }
    }

    /// <summary>Opens or connects the item; false if nothing was done.</summary>
    public bool ActivateItem(TreeNodeItem item)
    {
      // While the name is being edited, activation does nothing and false is returned.
      if (item.IsEditing)
        return false;
      // Stations are checked first, so a station item opens a desktop session even though it
      // belongs to a node.
      if (item.Station is { } station)
      {
        OpenStation(station, "desktop");
        return true;
      }
      if (!item.Node.IsFolder)
      {
        Connect(item.Node, false);
        return true;
      }
      if (item.Node.IsClient)
      {
        OpenClientCard(item.Node, false);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Edit mode applies only while the node marked for editing is the one shown; showing another
    /// node ends it without clearing _editNodeId.
    /// </summary>
    public bool IsEditingNode => _editNodeId != null && _editNodeId == _shownNode?.Id;

    public bool CanEditShownNode => _shownNode != null && _access.CanEdit(_shownNode);

    public string EditNodeText =>
      IsEditingNode ? L.T("main.layout.editDone") : L.T("main.layout.edit");

    public string EditNodeGlyph => IsEditingNode ? "\uE73E" : "\uE70F"; // CheckMark / Edit
    private void ToggleNodeEdit()
    {
      var node = _shownNode;
      if (node == null || !_access.CanEdit(node))
        return;
      // Toggles between that node and null, then re-shows the node so the view switches mode.
      _editNodeId = IsEditingNode ? null : node.Id;
      ShowNode(node);
    }

    /// <summary>
    /// Chooses the properties object by node kind: folder, Citrix connection, or any other
    /// connection, whose concurrency field is shown only when the API supports it.
    /// </summary>
    private object PropertiesFor(ConnectionNode node)
    {
      if (node.IsFolder)
        return new FolderProperties(node, _db.Crypto, _tree);
      if (node.Settings.Protocol == ConnectionProtocol.Citrix)
        return new CitrixProperties(node, _db.Crypto, _tree);
      return new ConnectionProperties(node, _db.Crypto, _tree) { ConcurrencyVisible = Api?.Supports62 == true };
    }

    public bool CanEditSelectedNode => SelectedNode is { } n && _access.CanEdit(n);
    public bool CanOpenTreeLayout => _access.IsEditor;

    /// <summary>
    /// Opens the properties of the selected element in a modal editor. If it differs from the displayed one,
    /// it is shown first; afterwards the displayed element is shown again.
    /// </summary>
    private void EditSelectedNode()
    {
      // Requires a selected node that the user may edit.
      if (SelectedNode is not { } node || !_access.CanEdit(node))
        return;
      // The editor works on the shown node, so the selected node is shown first if it differs.
      if (!ReferenceEquals(node, _shownNode))
        ShowNode(node);
      FlushNotes();
      // The view receives a factory, so the properties object is built from _shownNode when the
      // view calls it.
      _view.ShowNodeEditor(
        L.F("main.edit.title", ("name", node.Name)),
        () => _shownNode is { } n ? PropertiesFor(n) : null);
      // After the modal editor closes, the shown node is displayed again so edits made there
      // appear.
      if (_shownNode != null)
        ShowNode(_shownNode);
    }

    /// <summary>
    /// Raises all four edit properties together, because each is derived from _editNodeId,
    /// _shownNode and access.
    /// </summary>
    private void RaiseEditState()
    {
      OnPropertyChanged(nameof(IsEditingNode));
      OnPropertyChanged(nameof(CanEditShownNode));
      OnPropertyChanged(nameof(EditNodeText));
      OnPropertyChanged(nameof(EditNodeGlyph));
    }
    private void OpenTreeLayout()
    {
      if (!CanOpenTreeLayout)
        return;
      FlushNotes();
      // Passes every node the user can see, not only top-level nodes.
      var roots = _tree.Nodes.Values.Where(_access.CanSee).ToList();
      // SaveTreeLayout is handed to the editor as a callback; the editor receives its error text
      // or null.
      var editor = new TreeLayoutViewModel(roots, _access, SaveTreeLayout, SelectedNode?.Id);
      Dialogs.ShowDialog(new TreeLayoutWindow(editor));
    }

    /// <summary>Saves tree layout changes and refreshes tree; returns an error text, or null on success.</summary>
    public string SaveTreeLayout(TreeLayoutChanges changes)
    {
      try
      {
        if (changes.Upserts.Count > 0)
        {
          // With a server, upserts go to the server as an import; deletions go through the session's store,
          // which is then the server's.
          if (Api is { } api)
            api.ImportNodes(changes.Upserts, changes.Summary);
          else
            _db.Store.UpsertMany(changes.Upserts);
        }
        // Deletions are written to the store and audited with their count.
        if (changes.DeleteIds.Count > 0)
        {
          _db.Store.Delete(changes.DeleteIds);
          _db.Audit("node.delete", null, $"{L.T("main.layout.title")}: {changes.DeleteIds.Count} elem.");
        }
        // The in-memory tree is changed only after the store calls returned; an exception before
        // this point leaves it as it was.
        foreach (var n in changes.Upserts)
          _tree.Set(n);
        foreach (var id in changes.DeleteIds)
          _tree.Remove(id);
        // Access is recomputed because moved or deleted nodes can change what is visible and
        // editable.
        _access.Recompute(_tree);
        var oldShown = _shownNode?.Id;
        // The stored data signature is updated to match the tree just changed.
        _dataSignature = Signature(_tree.Nodes.Values) + AccessSignature();
        // The shown node is looked up again by ID, because Set may replace the instance; it
        // becomes null if it was deleted.
        _shownNode = oldShown != null ? _tree.Get(oldShown) : null;
        RebuildTree(_selectedItem?.Id);
        // The count is upserts plus deletions, for example 3 + 1 = 4.
        SetStatus(L.F("main.layout.saved", ("count", changes.Upserts.Count + changes.DeleteIds.Count)), false);
        return null;
      }
      catch (ConcurrencyException)
      {
        // On a concurrency conflict the data is reloaded from the store and the editor gets the
        // conflict text.
        ReloadFromStore(true);
        return L.T("main.layout.conflict");
      }
      catch (Exception ex)
      {
        // Any other error is returned as text and nothing is reloaded.
        return L.F("main.layout.saveFailed", ("error", ex.Message));
      }
    }

    /// <summary>Opens edit of selected element name on tree (from the tree's own keyboard/menu).</summary>
    public void BeginRename() => BeginRename(true, false);

    /// <summary>Starts renaming the selected element if it may be edited.</summary>
    public void BeginRename(bool ask, bool newItem = false)
    {
      // Station items need the station's CanEdit flag; other items need edit rights on their node.
      if (_selectedItem is not { } item || item.Station is { CanEdit: false }
          || item.Station == null && !_access.CanEdit(item.Node))
        return;
      // At least one of ask and newItem must be true; BeginRename() passes ask = true.
      if (!newItem && !ask)
        return;
      // The edit box starts with the station name for stations, otherwise the node name.
      item.EditText = item.Station?.Name ?? item.Node.Name;
      item.IsEditing = true;
    }

    /// <summary>Cancels renaming without saving.</summary>
    public void CancelRename(TreeNodeItem item) => item.IsEditing = false;

    /// <summary>
    /// Ends the name edit and saves a changed name, either on the server for stations or in the
    /// local node.
    /// </summary>
    public void CommitRename(TreeNodeItem item)
    {
      if (!item.IsEditing)
        return;
      // IsEditing is cleared first, so a second commit of the same edit returns at the check
      // above.
      item.IsEditing = false;
      var name = item.EditText.Trim();
      if (item.Station is { } station)
      {
        // An empty or unchanged station name is dropped without a server call.
        if (name.Length > 0 && name != station.Name)
          RenameStation(item, station, name);
        return;
      }
      var node = item.Node;
      if (string.IsNullOrWhiteSpace(name) || name == node.Name)
        return;
      node.Name = name;
      Save(node);
      // Rebuild after the edit has finished, keeping the renamed node selected.
      _view.OnUiThread(() => RebuildTree(node.Id));
    }

    /// <summary>Whether the item may be dragged to favorites (not while editing, no Stations).</summary>
    public bool CanDragToFavorites(TreeNodeItem item) => !item.IsEditing && !item.IsStation;

    // --- Tree content -------------------------------------------------------------
    public TreeNodeItem ItemOf(string id) => id != null && _items.TryGetValue(id, out var i) ? i : null;

    /// <summary>
    /// Rebuilds the tree; keeps expanded items and selects <paramref name="selectId"/> (default: current selection).
    /// </summary>
    public void RebuildTree(string selectId = null)
    {
      // With no ID given, the current selection is kept.
      selectId ??= _selectedItem?.Id;
      PruneFavorites();
      // Expanded IDs are captured before the items are cleared below.
      var expanded = _items.Values.Where(i => i.IsExpanded).Select(i => i.Id).ToHashSet();
      var filter = SearchText.Trim();
      var favoritesOnly = _favoritesOnly;
      // Favorites and visibility are cached per rebuild, since the filter check below visits
      // subtrees many times.
      var favoriteIds = Favorites.Ids.ToHashSet(StringComparer.Ordinal);
      var favoriteCache = new Dictionary<string, bool>();
      // Children grouped by effective parent ID; top-level nodes sit under the null key, which
      // ToLookup permits.
      var lookup = _tree.Nodes.Values.ToLookup(_tree.EffectiveParentId);
      var visibleCache = new Dictionary<string, bool>();
      // IDs of nodes with an open session, used for item looks and the concurrency badge.
      var activeIds = ActiveSessionNodeIds();
      TreeNodeItem toSelect = null;
      // The node and those below it that the user may see and that match the filter; a
      // free-station node also matches through the station it shows.
      IEnumerable<ConnectionNode> FilterMatches(ConnectionNode node) =>
        _tree.DescendantsAndSelf(node).Where(n =>
          (visibleCache.TryGetValue(n.Id, out var v) ? v : visibleCache[n.Id] = _access.CanSee(n))
          && (NodeMatchesFilter(n, filter)
            || n.Settings.Protocol == ConnectionProtocol.FreeStation && _tree.ClientOf(n) is { } client
              && _stationsByClient.TryGetValue(client.Id, out var shown)
              && shown.FirstOrDefault(s => s.Matches(n.Settings)) is { } station
              && StationTreeLook.Matches(station, filter)));
      // Set before clearing, and reset in finally even if building throws, so selection events
      // from the clear are ignored.
      _rebuilding = true;
      try
      {
        _items.Clear();
        _stationItems.Clear();
        Roots.Clear();
        // Recursively adds the children of parentNode to siblings.
        void Add(IList<TreeNodeItem> siblings, ConnectionNode parentNode, TreeNodeItem parent, int level)
        {
          // Outside favorites-only mode every node passes; inside it a node must be a favorite
          // that the user can see.
          bool Favorite(ConnectionNode n) => !favoritesOnly
            || (favoriteIds.Contains(n.Id) && (favoriteCache.TryGetValue(n.Id, out var f)
              ? f : favoriteCache[n.Id] = _access.CanSee(n)));
          // Called here only with GroupHeaderLevel.None, so items get the default tree brush.
          static Brush HeaderBrush(GroupHeaderLevel level)
          {
            var name = level switch
            {
              GroupHeaderLevel.Cancelled => "TreeCancelBrush",
              GroupHeaderLevel.Partial => "TreeWarnBrush",
              _ => "TreeDefaultBrush",
            };
            // TryFindResource returns null when the brush is not defined.
            return (Brush)Application.Current.TryFindResource(name);
          }
          // Siblings are ordered by the tree's sort key, ignoring case.
          foreach (var node in lookup[parentNode?.Id].OrderBy(_tree.SortKey, StringComparer.CurrentCultureIgnoreCase))
          {
            // A node is kept when it or any node below it is visible, matches the filter and
            // passes Favorite; a folder "Prod" stays for filter "db" if its child "db01" matches.
            if (!FilterMatches(node).Where(Favorite).Any())
              continue;
            var item = new TreeNodeItem(node, _tree, this, level,
              (kind: "", activePulse: 0), HeaderBrush(GroupHeaderLevel.None), 0);
            // A free-station node with a client ID is paired with the first station of that client
            // matching its settings; otherwise station is null.
            var station = (node.Settings.Protocol == ConnectionProtocol.FreeStation && item.StationClientId != null)
              ? _stationsByClient.TryGetValue(item.StationClientId, out var stations)
                ? stations.FirstOrDefault(s => s.Matches(node.Settings)) : null
              : null;
            if (station != null)
            {
              item.RebindStation(station);
              StationTreeLook.Apply(item, station);
            }
            else
            {
              // Nodes without a station get the normal look, and the concurrency badge only when
              // some session is open.
              ApplyLook(item, activeIds);
              item.Concurrency = activeIds.Count > 0 && SecondaryBadge(node, activeIds);
            }
            _items[node.Id] = item;
            // Station items are also indexed by ID so SetStations can update them in place.
            if (item.IsStation)
              _stationItems[item.Id] = item;
            siblings.Add(item);
            // Only the first item with the requested ID is kept for selection.
            if (toSelect == null && item.Id == selectId)
              toSelect = item;
            // While filtering everything is expanded; otherwise the previous state is restored.
            var restore = filter.Length > 0 || expanded.Contains(item.Id);
            // Every item is expanded while a filter is set; otherwise its previous state is
            // restored.
            item.IsExpanded = restore;
            Add(item.Children, node, item, level + 1);
          }
        }
        // Building starts at the null key of the lookup, which holds the top-level nodes.
        Add(Roots, null, null, 0);
      }
      finally
      {
        _rebuilding = false;
      }
      _treeInitialized = true;
      // CanOpenTreeLayout is raised here because access may have changed before the rebuild.
      OnPropertyChanged(nameof(CanOpenTreeLayout));
      UpdateTreeEmptyState(filter);
      RefreshFavorites();
      // The requested item's ancestors are expanded and it is selected and shown; if it no longer
      // exists, selection and the detail view are cleared.
      if (toSelect != null)
      {
        for (var p = toSelect.Parent; p != null; p = p.Parent)
          p.IsExpanded = true;
        _selectedItem = toSelect;
        toSelect.IsSelected = true;
        ShowItem(toSelect);
      }
      else
      {
        _selectedItem = null;
        ShowNode(null);
      }
      // Command availability depends on the new selection.
      RelayCommand.Refresh();
    }

    /// <summary>Whether the node's name, host, login or notes contain the filter; an empty
    /// filter matches every node.</summary>
    internal static bool NodeMatchesFilter(ConnectionNode node, string filter) =>
      filter.Length == 0
      || node.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
      || (node.Host?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)
      || (node.Username?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)
      || (node.Notes?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false);

    /// <summary>The concurrency badge: no session of this node is open here, but one of
    /// another node with the same host is, so the target is already being worked on.</summary>
    private bool SecondaryBadge(ConnectionNode node, HashSet<string> activeIds) =>
      !node.IsFolder && !activeIds.Contains(node.Id) && !string.IsNullOrWhiteSpace(node.Host)
      && activeIds.Any(id => _tree.Get(id)?.Host is { } host
        && string.Equals(host.Trim(), node.Host.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Updates empty state of tree (first start/search/favorites).</summary>
    private void UpdateTreeEmptyState(string filter)
    {
      // Favorites-only without a filter has the first say, then an active filter, then the generic
      // empty tree.
      if (Roots.Count > 0)
      {
        TreeEmptyVisible = false;
        return;
      }
      if (_favoritesOnly && filter.Length == 0)
      {
        TreeEmptyGlyph = "\uE734"; // Star
        TreeEmptyTitle = L.T("main.tree.emptyFavoritesTitle");
        TreeEmptyDescription = L.T("main.tree.emptyFavoritesText");
      }
      else if (filter.Length > 0)
      {
        TreeEmptyGlyph = "\uE721"; // Search
        TreeEmptyTitle = L.T("main.tree.emptySearchTitle");
        TreeEmptyDescription = L.F("main.tree.emptySearchText", ("filter", filter));
      }
      else
      {
        TreeEmptyGlyph = "\uE8F4"; // Computer
        TreeEmptyTitle = L.T("main.tree.emptyTitle");
        TreeEmptyDescription = L.T("main.tree.emptyText");
      }
      TreeEmptyVisible = true;
    }

  }

}
