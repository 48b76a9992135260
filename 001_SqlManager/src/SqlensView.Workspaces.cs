namespace SqlManager;

// Przestrzenie robocze: stan bieżącej przestrzeni (zakładki, połączenia, aktywny profil) i przełączenie na inną.
public partial class SqlensView
{
    /// <summary>Bieżące zakładki i połączenia jako przestrzeń (nazwa i ulubione uzupełnia wywołujący).</summary>
    private Workspace WorkspaceSnapshot() => new()
    {
        Tabs = CaptureTabs(),
        SelectedTab = CaptureSelectedTab(),
        Profiles = _sessions.Select(s => s.Name).ToList(),
        ActiveProfile = _active?.Name,
    };

    /// <summary>
    /// Zapisuje stan bieżącej przestrzeni, zamyka jej zakładki (z pytaniem o niezapisane),
    /// otwiera zakładki wybranej przestrzeni i łączy wszystkie jej profile (ConnectWorkspaceAsync).
    /// </summary>
    private async Task SwitchWorkspaceAsync(string name)
    {
        if (_busy || SqlensHost.Embedded) return;
        var list = WorkspaceStore.Load();
        if (WorkspaceStore.Find(list, name) is not { } target) return;
        if (WorkspaceStore.Find(list, _settings.Workspace) is { } current)
        {
            var state = WorkspaceSnapshot();
            current.Tabs = state.Tabs;
            current.SelectedTab = state.SelectedTab;
            current.Profiles = state.Profiles;
            current.ActiveProfile = state.ActiveProfile;
        }
        foreach (var tab in AllTabs.ToList())
            if (!CloseTab(tab)) return;
        target.LastUsed = DateTime.Now;
        WorkspaceStore.Save(list);
        _settings.Workspace = target.Name;
        // CloseTab leaves one empty tab; it gives way to the workspace's own tabs.
        var empty = AllTabs.Where(t => t.Editor.Text.Length == 0).ToList();
        // Tabs of profiles not yet connected keep their server until ConnectWorkspaceAsync has tried them.
        _pendingWorkspaceProfiles.UnionWith(target.Profiles);
        foreach (var tab in target.Tabs) RestoreTab(tab);
        if (target.Tabs.Count > 0)
            foreach (var tab in empty) { tab.Syntax?.Dispose(); RemoveEditorTab(tab.Tab); }
        RenumberTabCounter();
        var real = RealTabItems().ToList();
        if (real.Count > 0) EditorTabs.SelectedItem = real[Math.Clamp(target.SelectedTab, 0, real.Count - 1)];
        UpdateWorkspaceButton();
        SaveSettings(false);
        SetStatus("Przestrzeń robocza: " + target.Name);
        await ConnectWorkspaceAsync(target);
    }
}
