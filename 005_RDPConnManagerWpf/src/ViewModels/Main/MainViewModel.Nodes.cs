using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Link;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Lógica de la ventana principal: árbol, acciones sobre los nodos, edición de conexiones/carpetas
/// y notas del panel de detalles.
/// </summary>
public sealed partial class MainViewModel : WindowViewModel
{
    public event Action? NotesTabRequested;

    #region Apariencia del árbol

    private void ApplyLook(TreeNodeItem item, HashSet<string> activeIds)
    {
        var node = item.Node;
        if (item.Name != node.Name) item.Name = node.Name;
        var look = NodeVisuals.For(node);
        var glyph = look.Glyph;
        var brush = look.Brush;
        // Locked nodes override the normal glyph and brush whatever their kind.
        if (node.Locked)
        {
            brush = NodeVisuals.NoEntryBrush;
            glyph = "\uECE4";
        }
        // Los nodos a los que no tienes acceso se muestran atenuados.
        item.Glyph = glyph;
        item.IconBrush = brush;
        // Dimmed when there is no access, or for a client whose status is anything other than
        // Active.
        item.IsDimmed = !_access.HasAccess(node) || node is
        {
            IsClient: true,
            Client.Status: not ClientStatus.Active
        };
        // Folders are never marked active, even if their Id appears in the session list.
        item.IsActive = !node.IsFolder && activeIds.Contains(node.Id);

        item.HasNotes = !string.IsNullOrWhiteSpace(node.Notes);

        item.IsFavorite = Favorites.Contains(node.Id);
        // Only the first line of the notes goes into the tooltip. It is null when Notes is null,
        // so a folder without notes gets an empty tip.
        var firstLine = node.Notes?.Split('\n', 2)[0].Trim();
        var baseTip = node.Locked
            ? L.T("main.tree.noAccessTip")
            : node.IsFolder
                ? firstLine ?? ""
                : string.IsNullOrEmpty(firstLine) ? node.Host ?? "" : $"{node.Host}\n{firstLine}";
        var tip = baseTip;

        // Sesiones abiertas ahora mismo en este nodo.
        var sessions = OtherSessionsOn(node);
        List<PresencePerson>? people = null;
        if (sessions.Count > 0)
            people = [.. sessions.Select(s => new PresencePerson(s.UserLogin, s.UserName ?? s.UserLogin)).DistinctBy(p => p.Login, StringComparer.OrdinalIgnoreCase)];
        // The current user counts as present on a connection with a local active session or one of
        // their own sessions, and is added only if the server list does not already hold their
        // login.
        if (!node.IsFolder && (item.IsActive || MySessionsOn(node)))
        {
            var myLogin = _db.UserLogin ?? Environment.UserName;
            people ??= [];
            if (!people.Any(p => string.Equals(p.Login, myLogin, StringComparison.OrdinalIgnoreCase)))
                people.Add(new PresencePerson(myLogin, string.IsNullOrWhiteSpace(_db.User?.DisplayName) ? myLogin : _db.User.DisplayName));
        }

        // The list is replaced only when its contents differ, when either side is null, or when
        // there is nobody present. An equal list keeps the existing instance, so the tree item is
        // not touched needlessly.
        if (people == null || item.PresencePeople == null || !people.SequenceEqual(item.PresencePeople)) item.PresencePeople = people;
        item.PresenceText = null;
        if (sessions.Count > 0)
            tip = (tip.Length > 0 ? tip + "\n\n" : "") + L.T("main.tree.connectedNow") + "\n"
                + string.Join("\n", sessions.Select(s => L.F("main.tree.connectedPerson", ("user", s.UserLabel), ("since", s.StartedLocal), ("machine", s.Machine))));

        // Túnel: el propio de la carpeta o el que pasa por esta entrada.
        var direct = TunnelFor(node);
        if (direct is not null)
        {
            // The tunnel state text is empty when there is no live state for this tunnel.
            var ts = _tunnels.FirstOrDefault(t => t.Tunnel.Id == direct.Id);
            var state = ts is null ? "" : NodeVisuals.TunnelStateText(ts);
            tip = (tip.Length > 0 ? tip + "\n" : "")
                + (node.IsFolder && direct.NodeId == node.Id
                    ? L.F("main.tree.tunnelOwnTip", ("name", direct.Name), ("kind", TunnelPresets.DisplayName(direct)), ("state", state))
                    : L.F("main.tree.tunnelViaTip", ("name", direct.Name), ("state", state)));

            // En conexiones, indica la dirección real cuando el host pasa por el mapeo del túnel.
            if (!node.IsFolder)
            {
                // This applies only to connections whose host goes through the tunnel's address
                // map. A null hint adds nothing.
                string? hint = ClientNetActions.HintFor(direct.Id, direct.AddressMap, node.Host);
                if (hint is not null)
                    tip += "\n" + L.F("main.tree.clientNetTip", ("real", Networks.ToReal(node.Host!.Trim(), direct.AddressMap)), ("mapped", hint));
            }
        }

        // Insignia del túnel propio de la carpeta.
        if (node.IsFolder && Api is not null)
        {
            var own = _tunnels.FirstOrDefault(t => t.Tunnel.NodeId == node.Id);
            if (own is not null)
            {
                (item.TunnelText, item.TunnelBrush) = NodeVisuals.TunnelBadge(own);
            }
            else
            {
                item.TunnelText = null;
                item.TunnelBrush = null;
            }
        }
        else
        {
            item.TunnelText = null;
            item.TunnelBrush = null;
        }

        if (AdminState.GroupHints.TryGetValue(node.Id, out var hint2))
            tip = (tip.Length > 0 ? tip + "\n" : "") + L.F("main.tree.groupsTip", ("groups", hint2));

        ApplyReachability(item, node, ref tip);

        item.ToolTip = tip;
        ApplyStatusBadges(item);
        ApplyWorkBadge(item);
    }

    /// <summary>Texto para el pill de presencia: el primer nombre y el resto en "+N".</summary>
    public static string PresenceLabel(IReadOnlyList<SessionInfo> sessions)
    {
        // Names are distinct ignoring case, falling back to the login when there is no display
        // name. For example, "Ana", "Luis" and "ana" give "Ana +1". An empty list gives "".
        List<string> names = [.. sessions.Select(s => string.IsNullOrWhiteSpace(s.UserName) ? s.UserLogin : s.UserName).Distinct(StringComparer.OrdinalIgnoreCase)];
        return names.Count == 0 ? "" : names.Count == 1 ? names[0] : $"{names[0]} +{names.Count - 1}";
    }

    #endregion

    /// <summary>Actualiza los indicadores visuales de un único nodo (sin reconstruir el árbol).</summary>
    private void UpdateTreeNode(RDPConnManager.Models.ConnectionNode node)
    {
        // Active ids are computed per call here. UpdateTreeIcons computes them once for the whole
        // tree.
        if (_items.TryGetValue(node.Id, out var item)) ApplyLook(item, ActiveSessionNodeIds());
        RefreshNodeHeader();
    }
    public void UpdateTreeIcons()
    {
        var activeIds = ActiveSessionNodeIds();
        foreach (var item in _items.Values) ApplyLook(item, activeIds);
        foreach (var item in _stationItems.Values) StationTreeLook.Apply(item, item.Station);
        RefreshFavorites();
        RefreshNodeHeader();
    }

    public IReadOnlyList<QuickEntry> FavoriteEntries() => QuickEntries([.. Favorites.Ids]);
    public IReadOnlyList<QuickEntry> RecentEntries() => QuickEntries(_config.RecentFor(_db.Store.ProfileKey));

    /// <summary>
    /// Ids that no longer resolve or are not accessible are silently dropped, keeping the given
    /// order.
    /// </summary>
    private List<QuickEntry> QuickEntries(List<string> ids) =>
        [.. ids.Select(_tree.Get).OfType<ConnectionNode>().Where(_access.HasAccess)
            .Select(node =>
            {
                var client = ClientOf(node);
                return new QuickEntry(
                    node.Name + (client is not null && client != node ? $"   ({client.Name})" : ""),
                    _tree.PathOf(node) + (node.Host is { } h ? $"\n{h}" : ""),
                    () =>
                    { if (node.IsFolder) SelectInTree(node.Id); else Connect(node, false); });
            })];

    public TreeMenuState GetTreeMenuState()
    {
        var sel = SelectedNode;
        var owns = sel is not null && _access.HasAccess(sel);
        var client = ClientOf(sel);
        var apiMode = Api is not null;
        var admin = IsAdminUser;
        var isConn = sel is not null && !sel.IsFolder;
        var tunnel = sel is null ? null : TunnelFor(sel);
        var (tunHeader, tunReconnect) = ("", false);
        var tunConnectLabel = L.T("main.tree.tunnelConnect");
        var tunDisconnect = false;
        // Admins can always control tunnels. Other users can only when the tunnel allows it.
        var tunControl = admin || tunnel?.CanControl == true;
        if (tunnel is not null)
        {
            // A tunnel with no known state is treated as Down.
            var tunState = _tunnels.FirstOrDefault(s => s.Tunnel.Id == tunnel.Id)?.State ?? TunnelState.Down;
            tunHeader = L.F(
                tunState switch
                {
                    TunnelState.Up => "main.tree.tunnelHeaderUp",
                    TunnelState.Connecting => "main.tree.tunnelHeaderConnecting",
                    TunnelState.Failed => "main.tree.tunnelHeaderFailed",
                    _ => tunnel.KeepAlive ? "main.tree.tunnelHeaderDisconnected" : "main.tree.tunnelHeaderOnDemand"
                }, ("name", tunnel.Name));
            // Reconnect is offered only when the tunnel is neither connecting nor connected.
            // Disconnect is offered in exactly those two states.
            tunReconnect = tunControl && tunState is not TunnelState.Connecting and not TunnelState.Up;
            tunConnectLabel = tunState == TunnelState.Failed ? L.T("main.tree.tunnelReconnect") : L.T("main.tree.tunnelConnect");
            tunDisconnect = tunControl && tunState is TunnelState.Connecting or TunnelState.Up;
        }
        // New entries go into the selected folder, or beside the selected connection. With no
        // selection the value is null, meaning the root.
        var addParent = sel is null ? null : sel.IsFolder ? sel.Id : _tree.EffectiveParentId(sel);
        // Embedding is available only for RDP, SSH and VNC connections in API mode that the user
        // can access.
        var embeddable = apiMode && isConn && owns
            && sel!.Settings.Protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Ssh or ConnectionProtocol.Vnc;
        return new TreeMenuState(
            isConn,
            owns,
            embeddable,
            sel?.IsFolder == true,
            owns,
            client is not null,
            sel?.IsClient == true,
            client is not null,
            isConn,
            isConn && sel!.Settings.Protocol == ConnectionProtocol.Rdp && owns,
            apiMode && isConn && OtherSessionsOn(sel!).Count > 0,
            apiMode && tunnel is not null && owns,
            tunHeader,
            tunReconnect,
            tunConnectLabel,
            tunControl,
            tunDisconnect,
            apiMode && admin && sel?.IsFolder == true,
            sel is not null && _tunnels.Any(t => t.Tunnel.NodeId == sel.Id),
            apiMode && admin && sel?.IsFolder == true,
            sel is not null && owns,
            sel is not null,
            sel is not null && Favorites.Contains(sel.Id)
                ? L.T("main.favorites.remove") : L.T("main.tree.addFavorite"),
            sel is not null && Favorites.Contains(sel.Id),
            sel is not null,
            sel is not null && _db.Store.IsShared && IsAdminUser,
            sel is not null,
            sel is not null && _access.CanEdit(sel),
            sel?.Kind == NodeKind.Folder && client is null,
            sel is not null && _access.CanEdit(sel),
            _access.CanCreateIn(ClientParentFor(sel)),
            _access.CanCreateIn(addParent),
            isConn && _access.CanCreateIn(_tree.EffectiveParentId(sel!)),
            isConn,
            sel is not null && _access.IsEditor,
            client is not null,
            sel is not null && _access.CanEdit(sel),
            sel is not null && _access.CanDeleteOrMove(sel));
    }

    /// <summary>Se editó una propiedad en el panel de detalles: guarda y actualiza el árbol (o lo
    /// rehace si cambió el nombre).</summary>
    public void OnPropertyEdited(string name)
    {
        if (_shownNode is null) return;
        Save(_shownNode);
        // A rename requires a full rebuild on the UI thread. Any other property only refreshes
        // this node's look.
        if (name == "Name") _view.OnUiThread(() => RebuildTree(_shownNode?.Id));
        else UpdateTreeNode(_shownNode);
        if (name == "Protocol" && _shownNode is { } shown)
            // La vista depende del protocolo: se rehace en diferido si el nodo sigue mostrado.
            _view.OnUiThread(() => { if (shown == _shownNode) ShowNode(shown); });
    }

    /// <summary>Se teclea en el editor de notas: reinicia la pausa antes de guardar.</summary>
    public void OnNotesChanged()
    {
        // Stop then Start restarts the pause, so notes are saved only after typing stops.
        _notesTimer.Stop();
        _notesTimer.Start();
    }

    private void ShowNode(RDPConnManager.Models.ConnectionNode? node)
    {
        // Flush before _shownNode changes: ApplyNotes reads the editor text, and once _shownNode
        // points at the new node the pending notes of the previous one would be lost or shown
        // against the wrong entry.
        if (node != _shownNode) FlushNotes();       // del nodo anterior, antes de cambiar _shownNode
        _shownNode = node;
        // The inline edit mode is dropped when another node, or nothing, is shown.
        if (_editNodeId is not null && _editNodeId != node?.Id) _editNodeId = null;
        var editable = node is not null && _access.CanEdit(node);
        var props = node is null ? null : PropertiesFor(node);
        // Una conexión muestra también las Notas de su carpeta padre.
        var parentFolder = node is not null && !node.IsFolder ? _tree.Get(_tree.EffectiveParentId(node)) : null;
        // En Notas se ven también las de las carpetas de arriba, de raíz hacia abajo y sin repetir la
        // carpeta padre (que ya tiene su caja). Solo lectura.
        var inherited = node is null ? new List<string>()
            : [.. _tree.Ancestors(node).Reverse()
                .Where(a => a != parentFolder && !string.IsNullOrWhiteSpace(a.Notes))
                .Select(a => "── " + a.Name + " ──\r\n" + a.Notes!.Trim())];
        _view.ShowDetails(new NodeDetails(
            node, props, editable && IsEditingNode,
            node is null ? L.T("main.details.selectItem") : L.F(node.IsFolder ? "main.details.folderNotes" : "main.details.connectionNotes", ("name", node.Name)),
            parentFolder, parentFolder is null ? "" : L.F("main.details.folderNotes", ("name", _tree.PathOf(parentFolder))),
            parentFolder is not null && _access.CanEdit(parentFolder),
            string.Join("\r\n\r\n", inherited).ReplaceLineEndings("\r\n"),
            editable));

        ShowNodePage(node, props);

        // El contador cuenta las Notas efectivas del Detalle: la propia y la de la carpeta de arriba.
        UpdateNotesBadge();
        RaiseEditState();
    }

    /// <summary>Avisa en la pestaña de detalles cuántas notas llevan las entradas mostradas (propia + carpeta).</summary>
    private void UpdateNotesBadge()
    {
        var parentFolder = _shownNode is { IsFolder: false } ? _tree.Get(_tree.EffectiveParentId(_shownNode)) : null;
        // Counts 0 to 2: the shown node's own notes, and for a connection those of its effective
        // parent folder.
        var count = new[] { _shownNode, parentFolder }.Count(n => !string.IsNullOrWhiteSpace(n?.Notes));
        NotesBadge = count == 0 ? null : count.ToString();
    }

    /// <summary>Guarda ya (sin esperar a la pausa) las notas escritas en el panel de detalles.</summary>
    public void FlushNotes()
    {
        _notesTimer.Stop();
        // The timer is stopped first, so a pending tick cannot save afterwards even on this early
        // return.
        if (_discardingChanges || _view is null) return;             // no reportar/guardar cambios descartados
        // ApplyNotes devuelve los nodos cuyas Notas editables cambiaron: se guardan y refrescan igual.
        foreach (var saved in _view.ApplyNotes(_access.CanEdit))
        {
            Save(saved);
            UpdateTreeNode(saved);
        }
        UpdateNotesBadge();
    }

    private void ShowNotesTab()
    {
        // With details beside the tree, the home page is switched to the node. Otherwise the view
        // is asked to open the notes tab. Focus is deferred until the layout has changed.
        if (!DetailsUnderTree) { _homeShowsNode = true; ShowHome(); }
        else NotesTabRequested?.Invoke();
        _view.OnUiThread(_view.FocusNotes);
    }

    public bool Save(ConnectionNode node)
    {
        try
        {
            _db.Store.Upsert(node);
            _tree.Set(node);
            // Saving can change inherited groups, so access is recomputed before the data
            // signature. The signature includes the access state and is rebuilt from the updated
            // tree.
            _access.Recompute(_tree);   // ¿cambian los grupos heredados? → recalcula alcance
            _dataSignature = Signature(_tree.Nodes.Values) + AccessSignature();
            SetStatus(L.F("main.tree.saved", ("name", node.Name), ("at", DateTime.Now)), false);
            return true;
        }
        catch (ConcurrencyException cx)
        {
            var msg = cx.Deleted
                ? L.F("main.tree.conflictDeleted", ("name", node.Name))
                : L.F("main.tree.conflictChanged", ("name", node.Name), ("who", RDPConnManager.Wpf.ViewModels.ClientCard.ClientCardViewModel.WhoWhen(cx)));
            if (Dialogs.Ask(msg, L.T("main.tree.conflictTitle"), false, DialogKind.Warning))
            {
                // Reintenta guardando encima de lo que haya.
                try { node.Version = cx.Deleted ? 0 : (_db.Store.GetNode(node.Id)?.Version ?? 0); return Save(node); }
                catch (Exception ex2) { ShowError(L.F("main.tree.saveFailed", ("name", node.Name)), ex2); return false; }
            }

            // No → descartar: recarga lo del servidor y recoloca el árbol y la vista en lo que sí se guardó.
            _discardingChanges = true;
            try { ReloadFromStore(true); } finally { _discardingChanges = false; }
            return false;
        }
        catch (Exception ex)
        {
            ShowError(L.F("main.tree.saveFailed", ("name", node.Name)), ex);
            return false;
        }
    }

    /// <summary>
    /// Guarda el nodo y rehace el árbol manteniendo la selección.
    /// </summary>
    public bool SaveAndRefresh(ConnectionNode node)
    {
        // On a failed save the tree is not rebuilt, since a discarded conflict has already
        // reloaded it.
        if (!Save(node)) return false;

        RebuildTree(SelectedNode?.Id);
        return true;
    }

    #region Edición de conexiones / carpetas
    /// <summary>Cliente al que pertenece el nodo: el propio si lo es, o el antepasado cliente más
    /// cercano, o null si no pertenece a ninguno.</summary>
    public ConnectionNode? ClientOf(ConnectionNode? node) => node is null ? null :
        node.IsClient ? node : _tree.Ancestors(node).FirstOrDefault(a => a.IsClient);

    /// <summary>Carpeta donde cae una entrada nueva si se añade desde un nodo dentro de un cliente.</summary>
    private string? ClientParentFor(ConnectionNode? selected)
    {
        // A null selection, or one inside a client, places the new entry beside the client, that
        // is, in the client's effective parent. Null means the root.
        if (selected is null || ClientOf(selected) is not null)
        {
            var client = ClientOf(selected);
            return client is null ? null : _tree.EffectiveParentId(client);
        }

        // Outside any client, a folder receives the entry itself, and a connection passes it to
        // its effective parent.
        return selected.IsFolder ? selected.Id : _tree.EffectiveParentId(selected);
    }

    public void AddNode(NodeKind kind)
    {
        // In some modes adding a connection creates a station instead, and nothing more is done
        // here.
        if (kind == NodeKind.Connection && AddStationInsteadOfConnection()) return;

        var selected = SelectedNode;
        var parent = kind == NodeKind.Client ? ClientParentFor(selected)
            : selected is null ? null : selected.IsFolder ? selected.Id : _tree.EffectiveParentId(selected);

        // A null parent means the root, which is checked the same way.
        if (!_access.CanCreateIn(parent))
        {
            Dialogs.Info(_access.IsEditor ? L.T("main.tree.addOnlyAssigned") : L.T("main.tree.roleConnectOnly"), WindowTitle);
            return;
        }

        ConnectionNode node = new()
        {
            Kind = kind,
            Name = kind == NodeKind.Folder ? L.T("main.tree.newFolderName") : kind == NodeKind.Client ? L.T("main.tree.newClientName") : L.T("main.tree.newConnectionName"),
            ParentId = parent,
            // Una entrada nueva usa por defecto las credenciales heredadas.
            InheritCredentials = true
        };
        if (kind == NodeKind.Connection) node.Settings = new RdpSettings();
        if (kind == NodeKind.Client)
        {
            node.Client = new();
        }

        if (!Save(node))
            return;

        // Una entrada que el filtro escondería parecería perdida: limpia la búsqueda y avisa si
        // queda fuera de la vista.
        if (SearchText.Length > 0) SearchText = "";
        RebuildTree(node.Id);
        WarnIfOutsideView(node);
        // Un cliente nuevo va a su ficha para rellenar los datos.
        if (kind == NodeKind.Client)
        {
            OpenClientCard(node, true);
            return;
        }

        _view.OnUiThread(() => { _view.FocusTree(); BeginRename(false, true); });
    }

    /// <summary>La carpeta seleccionada pasa a ser cliente.</summary>
    private void ConvertToClient()
    {
        // Only folders can be converted, and only with edit rights. The client data starts empty
        // and is filled in the card that opens after the save.
        if (SelectedNode is not { Kind: NodeKind.Folder } carpeta || !_access.CanEdit(carpeta))
            return;
        if (!Dialogs.Ask(L.F("main.tree.makeClientQuestion", ("name", carpeta.Name)), WindowTitle, false, DialogKind.Question))
            return;
        carpeta.Kind = NodeKind.Client;
        carpeta.Client = new();
        if (!Save(carpeta))
            return;
        RebuildTree(carpeta.Id);
        OpenClientCard(carpeta, false);
    }

    private bool CanDuplicate()
    {
        var sel = SelectedNode;
        return sel is not null && !sel.IsFolder && _access.CanCreateIn(_tree.EffectiveParentId(sel));
    }

    private void DuplicateSelected()
    {
        var sel = SelectedNode;
        // Same checks as CanDuplicate, repeated because the command can run without re-evaluating
        // the menu state.
        if (sel is null || sel.IsFolder || !_access.CanCreateIn(_tree.EffectiveParentId(sel))) return;
        var copy = sel.Clone(L.F("main.tree.copyName", ("name", sel.Name)));
        Save(copy);
        RebuildTree(copy.Id);
    }

    private void DeleteSelected()
    {
        var sel = SelectedNode;
        if (sel is null || !_access.CanDeleteOrMove(sel)) return;

        var subtree = _tree.DescendantsAndSelf(sel);
        // Subtract one because DescendantsAndSelf includes the selected folder itself. The value
        // is only used in the folder question.
        var nested = subtree.Count(n => n.IsFolder) - 1;
        var msg = sel.IsFolder
            ? L.F("main.tree.deleteFolderQuestion", ("name", sel.Name),
                ("connections", L.N("main.tree.deleteConnections", subtree.Count(n => !n.IsFolder))),
                ("subfolders", L.N("main.tree.deleteSubfolders", nested)))
            : L.F("main.tree.deleteConnectionQuestion", ("name", sel.Name));
        if (!Dialogs.Ask(msg, L.T("common.delete"), true, DialogKind.Warning))
            return;

        try
        {
            // The store is deleted first. If it throws, the local tree and the view stay as they
            // were and only the error is shown.
            _db.Store.Delete([.. subtree.Select(n => n.Id)]);
            _db.Audit("node.delete", sel.Id, $"{_tree.PathOf(sel)} ({subtree.Count} elem.)");
            foreach (var n in subtree) _tree.Remove(n.Id);
            _shownNode = null;
            // Select the parent after the delete, falling back to the raw ParentId when no
            // effective parent resolves.
            RebuildTree(_tree.EffectiveParentId(sel) ?? sel.ParentId);
            SetStatus(L.F("main.tree.deleted", ("name", sel.Name)), false);
        }
        catch (Exception ex)
        {
            ShowError(L.T("main.tree.deleteFailed"), ex);
        }
    }

    /// <summary>Tras crear una entrada, avisa si queda fuera de lo que se está viendo y ofrece verlo todo.</summary>
    private void WarnIfOutsideView(ConnectionNode node)
    {
        // This applies only to limited views. Accepting switches to show-all so the entry can be
        // selected.
        if (!_access.LimitedView || _access.CanSee(node)) return;
        if (Dialogs.Ask(L.F("main.tree.outsideView", ("name", node.Name)), WindowTitle, false, DialogKind.Info))
        {
            SetAdminShowAll(true);
            SelectInTree(node.Id);
        }
    }

    /// <summary>Si el árbol de un admin con vista limitada muestra todo.</summary>
    public bool AdminShowAll => _adminShowAll;

    #endregion
}
