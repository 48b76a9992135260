using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.ClientCard;
using RDPConnManager.Wpf.ViewModels.Registers;

namespace RDPConnManager.Wpf.Controls;

// The client card as a session tab: administrative data, predefined items, notes, connections,
// sessions, attachments, access policy, billing, owners and the inventory account, all bound to
// ClientCardViewModel, then the client's stations panel. The tab order matches the indices the view
// model selects (items 1, notes 2, attachments 5).
public sealed class ClientCardView : UserControl {
    readonly ClientCardViewModel _vm;
    readonly TextBox _nameBox;
    readonly TextBox _accessHoursBox;

    public ClientCardView(IMainHost host, ConnectionNode client) {
        // ViewBinding.Bind returns the view model kept in _vm. The event handlers below read _vm,
        // so it is assigned before any of them is attached.
        _vm = ViewBinding.Bind(this, new ClientCardViewModel(host, client));
        // The event is raised again with this view as the sender, so hosts get the control rather
        // than the view model.
        _vm.SaveClosed += (_, e) => CloseRequested?.Invoke(this, e);
        // Only the focus requests are handled here. Everything else reaches the controls through
        // bindings.
        _vm.PropertyChanged += OnModelChanged;

        var tabs = new TabControl { Margin = new Thickness(0, 8, 0, 0) };
        // Each tab's index is its insertion order below. The owners and inventory tabs are
        // collapsed rather than left out, so every later index stays stable whatever the user's
        // rights.
        tabs.SetBinding(Selector.SelectedIndexProperty, new Binding(nameof(ClientCardViewModel.SelectedTabIndex)) { Mode = BindingMode.TwoWay });

        // 0 · data
        var data = Form();
        // Kept so that OnModelChanged can move the focus here.
        _nameBox = Text(data, "common.name", nameof(ClientCardViewModel.Name));
        Text(data, "core.client.field.fullName", nameof(ClientCardViewModel.FullName));
        Text(data, "core.client.field.taxId", nameof(ClientCardViewModel.TaxId));
        Text(data, "core.client.field.address", nameof(ClientCardViewModel.Address));
        Text(data, "core.client.field.phone", nameof(ClientCardViewModel.Phone));
        Text(data, "core.client.field.email", nameof(ClientCardViewModel.Email));
        Text(data, "core.client.field.website", nameof(ClientCardViewModel.Website));
        Text(data, "core.client.field.accountManager", nameof(ClientCardViewModel.Manager));
        Choice(data, "core.client.field.status", nameof(ClientCardViewModel.StatusOptions), nameof(ClientCardViewModel.StatusIndex));
        Text(data, "core.client.field.contract", nameof(ClientCardViewModel.Contract));
        Text(data, "core.client.field.supportHours", nameof(ClientCardViewModel.SupportHours));
        Text(data, "core.client.field.systems", nameof(ClientCardViewModel.Systems));
        Text(data, "core.client.field.tags", nameof(ClientCardViewModel.Tags));
        Tab(tabs, "main.card.ui.tabData", Scroll(data));

        // 1 · predefined items
        var add = Act("common.add", null);
        // The menu is rebuilt on every click, so it always lists the current AddItemOptions. It
        // opens beside the button.
        add.Click += (_, _) => {
            var menu = new ContextMenu { PlacementTarget = add };
            foreach (var option in _vm.AddItemOptions) menu.Items.Add(new MenuItem { Header = option.Header, Command = option.Command });
            menu.IsOpen = true;
        };
        // The button has no command to disable it, so editability is bound directly.
        Bind(add, IsEnabledProperty, nameof(ClientCardViewModel.IsEditable));
        var items = Grid(nameof(ClientCardViewModel.Items), nameof(ClientCardViewModel.SelectedItemRow), _vm.EditItemCommand,
            ("common.name", "Title"), ("admin.users.login", "Login"), ("core.client.field.address", "Address"),
            ("core.client.field.phone", "Phone"), ("core.client.field.email", "Email"),
            ("main.card.ui.validUntil", "ValidUntil"), ("main.card.ui.description", "Description"));
        // While no row is selected the path does not resolve and the grid shows no tooltip.
        items.SetBinding(ToolTipProperty, new Binding("SelectedItemRow.ToolTip"));
        Tab(tabs, "main.card.ui.tabItems", Docked(Bar(add, Act("main.tree.edit", _vm.EditItemCommand), Act("common.delete", _vm.DeleteItemCommand),
            Act("main.card.ui.copyLogin", _vm.CopyLoginCommand), Act("main.card.ui.copySecret", _vm.CopySecretCommand),
            Act("main.menu.history", _vm.ItemHistoryCommand), Badge(nameof(ClientCardViewModel.ItemsBadge))), items));

        // 2 · notes
        var notes = new TextBox { AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalContentAlignment = VerticalAlignment.Top };
        notes.SetResourceReference(FontFamilyProperty, "Rcm.MonoFont");
        notes.SetBinding(TextBox.TextProperty, Two(nameof(ClientCardViewModel.Notes)));
        // Read-only rather than disabled, so the text can still be selected, copied and scrolled.
        Bind(notes, TextBoxBase.IsReadOnlyProperty, nameof(ClientCardViewModel.IsReadOnly));
        Tab(tabs, "main.menu.notes", notes);

        // 3 · connections
        var connections = Grid(nameof(ClientCardViewModel.Connections), null, null,
            ("common.name", "Name"), ("main.card.ui.host", "Host"), ("main.card.ui.folder", "Folder"), ("main.menu.notes", "Notes"));
        // A double click with no selected row does nothing, and so does one the command refuses.
        connections.MouseDoubleClick += (_, _) => {
            if (connections.SelectedItem is ClientCardViewModel.ConnectionRow row && _vm.ConnectCommand.CanExecute(row)) _vm.ConnectCommand.Execute(row);
        };
        var connect = Act("main.menu.connect", _vm.ConnectCommand);
        // The command parameter follows the grid selection, so the button's enabled state tracks
        // the selected row.
        connect.SetBinding(ButtonBase.CommandParameterProperty, new Binding(nameof(DataGrid.SelectedItem)) { Source = connections });
        Tab(tabs, "main.card.ui.tabConnections", Docked(Bar(connect, Act("main.menu.newConnection", _vm.AddConnectionCommand),
            Badge(nameof(ClientCardViewModel.ConnectionsBadge))), connections));

        // 4 · sessions (reloaded when the tab opens)
        var sessions = Grid(nameof(ClientCardViewModel.Sessions), nameof(ClientCardViewModel.SelectedSession), _vm.PlayRecordingCommand,
            ("reports.work.col.who", "Who"), ("reports.work.col.connection", "Node"), ("main.card.ui.rdpUser", "RdpUser"),
            ("main.card.ui.machine", "Machine"), ("reports.work.col.start", "Started"), ("main.card.ui.duration", "Duration"),
            ("main.card.ui.state", "State"), ("main.card.ui.recording", "Recording"));
        var sessionsTab = Tab(tabs, "main.card.ui.tabSessions", Docked(Bar(Act("common.refresh", _vm.RefreshSessionsCommand),
            Act("main.card.ui.monitor", _vm.MonitorCommand), Act("main.card.ui.playRecording", _vm.PlayRecordingCommand),
            Badge(nameof(ClientCardViewModel.SessionsBadge))), sessions));
        sessionsTab.SetBinding(ToolTipProperty, new Binding(nameof(ClientCardViewModel.SessionsToolTip)));
        // OneWayToSource only reports to the view model that the tab was opened. Selecting a tab
        // from code goes through SelectedTabIndex.
        sessionsTab.SetBinding(TabItem.IsSelectedProperty, new Binding(nameof(ClientCardViewModel.SessionsTabSelected)) { Mode = BindingMode.OneWayToSource });

        // 5 · attachments (files can be dropped on the list)
        var attachments = Grid(nameof(ClientCardViewModel.Attachments), nameof(ClientCardViewModel.SelectedAttachment), _vm.OpenAttachmentCommand,
            ("main.card.ui.file", "FileName"), ("common.size", "Size"), ("main.card.ui.description", "Description"), ("main.card.ui.addedBy", "AddedBy"));
        // Drop is always allowed on the grid, so editability is checked in the handler instead.
        attachments.AllowDrop = true;
        attachments.Drop += (_, e) => {
            // Only a file drop with a list of paths is used. Any other dragged data is ignored.
            if (_vm.IsEditable && e.Data.GetData(DataFormats.FileDrop) is string[] files) _vm.AddAttachments(files);
        };
        var attachmentsTab = Tab(tabs, "main.card.attachments", Docked(Bar(Act("common.add", _vm.AddAttachmentCommand),
            Act("main.card.ui.open", _vm.OpenAttachmentCommand), Act("main.card.ui.saveAs", _vm.SaveAttachmentCommand),
            Act("common.delete", _vm.DeleteAttachmentCommand), Badge(nameof(ClientCardViewModel.AttachmentsBadge))), attachments));
        // The bound header replaces the static text that Tab set, for example to show a count.
        attachmentsTab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(ClientCardViewModel.AttachmentsHeader)));

        // 6 · access policy
        var policy = Form();
        // The explanation is visible only while ConnectOnly is true.
        Info(policy, "main.card.connectOnlyInfo", nameof(ClientCardViewModel.ConnectOnly));
        // These policy switches are enabled by AdminChecksEnabled rather than by general
        // editability.
        foreach (var (key, path) in new[] {
            ("core.client.field.connectOnlyPasswords", nameof(ClientCardViewModel.ConnectOnly)),
            ("core.client.field.brokerOnly", nameof(ClientCardViewModel.BrokerOnly)),
            ("core.client.field.requireConnectReason", nameof(ClientCardViewModel.RequireReason)),
            ("core.client.field.requireWorkNote", nameof(ClientCardViewModel.RequireWorkNote)),
            ("core.client.field.recordSessions", nameof(ClientCardViewModel.RecordSessions)),
            ("core.client.field.recordingRequired", nameof(ClientCardViewModel.RecordingRequired)),
            ("main.card.ui.blockClipboard", nameof(ClientCardViewModel.BlockClipboard)),
            ("main.card.ui.blockDrives", nameof(ClientCardViewModel.BlockDrives)),
            ("main.card.ui.blockPrinters", nameof(ClientCardViewModel.BlockPrinters)),
            ("core.client.field.rdpWithoutNla", nameof(ClientCardViewModel.AllowNoNla)),
            ("core.client.field.connectCode", nameof(ClientCardViewModel.RequireConnectCode)),
            ("main.card.ui.noAiSummaries", nameof(ClientCardViewModel.NoAiSummaries)) })
            Check(policy, key, path, nameof(ClientCardViewModel.AdminChecksEnabled));
        // The MFA switch is shown only when HasEntra is true.
        Check(policy, "main.card.ui.requireEntraMfa", nameof(ClientCardViewModel.RequireEntraMfa), nameof(ClientCardViewModel.AdminChecksEnabled),
            nameof(ClientCardViewModel.HasEntra));
        _accessHoursBox = Text(policy, "core.client.field.accessHours", nameof(ClientCardViewModel.AccessHours));
        // This replaces the IsReadOnly binding that Text set on the same property, so the hours
        // follow their own rule.
        Bind(_accessHoursBox, TextBoxBase.IsReadOnlyProperty, nameof(ClientCardViewModel.AccessHoursReadOnly));
        var fps = Text(policy, "main.card.ui.recordFps", nameof(ClientCardViewModel.RecordFps));
        // Only IsEnabled is bound here. IsReadOnly still comes from the general binding set by
        // Text.
        Bind(fps, IsEnabledProperty, nameof(ClientCardViewModel.RecordFpsEnabled));
        Choice(policy, "main.card.ui.concurrency", nameof(ClientCardViewModel.ConcurrencyChoices), nameof(ClientCardViewModel.ConcurrencyIndex),
            nameof(ClientCardViewModel.ShowConcurrency));
        // The same flag both enables and shows the switch, so anyone who cannot manage it never
        // sees it.
        Check(policy, "core.client.field.clientPassword", nameof(ClientCardViewModel.RequireClientPassword), nameof(ClientCardViewModel.CanManageClientPassword),
            nameof(ClientCardViewModel.CanManageClientPassword));
        // The label and box are hidden together whenever CanManageClientPassword is false.
        Text(policy, "main.card.ui.newClientPassword", nameof(ClientCardViewModel.NewClientPassword), nameof(ClientCardViewModel.CanManageClientPassword));
        policy.Children.Add(Bar(Badge(nameof(ClientCardViewModel.ClientPasswordState)), Act("main.card.ui.showClientPassword", _vm.ShowClientPasswordCommand)));
        Text(policy, "main.card.ui.passwordMaxAge", nameof(ClientCardViewModel.PasswordMaxAge), nameof(ClientCardViewModel.ShowPasswordAge));
        Text(policy, "main.card.ui.passwordOwner", nameof(ClientCardViewModel.PasswordOwner), nameof(ClientCardViewModel.ShowPasswordAge));
        var backup = Text(policy, "main.card.ui.backupWarnHours", nameof(ClientCardViewModel.BackupWarnHours));
        backup.SetBinding(ToolTipProperty, new Binding(nameof(ClientCardViewModel.BackupWarnHoursHint)));
        Tab(tabs, "main.card.ui.tabPolicy", Scroll(policy));

        // 7 · billing
        var billing = Form();
        Text(billing, "core.client.field.hourlyRate", nameof(ClientCardViewModel.HourlyRate));
        Text(billing, "reports.work.col.currency", nameof(ClientCardViewModel.Currency));
        Text(billing, "core.client.field.roundMinutes", nameof(ClientCardViewModel.RoundMinutes));
        Text(billing, "core.client.field.minimumMinutes", nameof(ClientCardViewModel.MinimumMinutes));
        Text(billing, "core.client.field.monthlyBudget", nameof(ClientCardViewModel.BudgetHours));
        Text(billing, "main.card.ui.budgetAlert", nameof(ClientCardViewModel.BudgetAlert));
        Tab(tabs, "main.card.ui.tabBilling", Scroll(billing));

        // 8 · owners and review
        var owners = Form();
        // The empty Info text is replaced by the binding. Info with a null key leaves "" until the
        // binding resolves.
        Info(owners, null, null).SetBinding(TextBlock.TextProperty, new Binding(nameof(ClientCardViewModel.OwnersInfo)));
        // Each owner object is a binding source of its own. The user list and the enabled flags
        // still come from the card's data context.
        foreach (var owner in new[] { _vm.BusinessOwner, _vm.TechnicalOwner, _vm.CredentialsOwner }) {
            owners.Children.Add(new TextBlock { Text = owner.Label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
            var user = new ComboBox { DisplayMemberPath = nameof(UserChoice.Name) };
            user.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ClientCardViewModel.OwnerUsers)));
            user.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(owner.User)) { Source = owner, Mode = BindingMode.TwoWay });
            Bind(user, IsEnabledProperty, nameof(ClientCardViewModel.CanEditOwners));
            owners.Children.Add(user);
            // Text is called without a path, so these boxes carry no IsReadOnly binding. They bind
            // to the owner and to OwnersReadOnly here.
            foreach (var (key, path) in new[] { ("common.name", nameof(owner.Name)), ("main.card.ui.contact", nameof(owner.Contact)) }) {
                var box = Text(owners, key, null);
                box.SetBinding(TextBox.TextProperty, new Binding(path) { Source = owner, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                Bind(box, TextBoxBase.IsReadOnlyProperty, nameof(ClientCardViewModel.OwnersReadOnly));
            }
        }
        Text(owners, "main.card.ui.lastReview", nameof(ClientCardViewModel.LastReview));
        Text(owners, "main.card.ui.nextReview", nameof(ClientCardViewModel.NextReview));
        Text(owners, "main.card.ui.reviewMonths", nameof(ClientCardViewModel.ReviewMonths));
        Text(owners, "main.menu.notes", nameof(ClientCardViewModel.OwnersNotes));
        Info(owners, null, null).SetBinding(TextBlock.TextProperty, new Binding(nameof(ClientCardViewModel.OwnersGroups)));
        owners.Children.Add(Bar(Act("common.save", _vm.SaveOwnersCommand), Act("main.card.ui.startReview", _vm.StartReviewCommand),
            Act("certs.owners.openReview", _vm.OpenReviewsCommand), Act("main.card.ui.certificates", _vm.OpenCertificatesCommand)));
        var ownersTab = Tab(tabs, "main.card.ui.tabOwners", Scroll(owners));
        // Hidden rather than removed, so index 8 stays the owners tab.
        Bind(ownersTab, VisibilityProperty, nameof(ClientCardViewModel.ShowOwners), visibility: true);

        // 9 · inventory account
        var inventory = Form();
        Text(inventory, "admin.users.login", nameof(ClientCardViewModel.InventoryAccountUser));
        Text(inventory, "main.card.ui.domain", nameof(ClientCardViewModel.InventoryAccountDomain));
        var password = Text(inventory, "main.card.ui.password", nameof(ClientCardViewModel.InventoryAccountPassword));
        password.SetResourceReference(FontFamilyProperty, "Rcm.MonoFont");
        // A null enabledWhen makes Check fall back to IsEditable.
        Check(inventory, "main.card.ui.https", nameof(ClientCardViewModel.InventoryAccountHttps), null);
        Info(inventory, null, null).SetBinding(TextBlock.TextProperty, new Binding(nameof(ClientCardViewModel.InventoryAccountState)));
        var hostChoice = new ComboBox { DisplayMemberPath = nameof(ClientCardViewModel.InventoryHostChoice.Name), Margin = new Thickness(0, 8, 0, 0) };
        hostChoice.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ClientCardViewModel.InventoryAccountHosts)));
        hostChoice.SetBinding(Selector.SelectedItemProperty, Two(nameof(ClientCardViewModel.InventoryAccountHost)));
        inventory.Children.Add(hostChoice);
        inventory.Children.Add(Bar(Act("common.save", _vm.SaveInventoryAccountCommand), Act("common.delete", _vm.DeleteInventoryAccountCommand),
            Act("main.card.ui.test", _vm.TestInventoryAccountCommand), Act("remote.invAccount.scriptTitle", _vm.InventoryHostScriptCommand)));
        Info(inventory, null, null).SetBinding(TextBlock.TextProperty, new Binding(nameof(ClientCardViewModel.InventoryAccountTestResult)));
        var inventoryTab = Tab(tabs, "remote.invAccount.title", Scroll(inventory));
        // Hidden rather than removed, so index 9 stays the inventory tab.
        Bind(inventoryTab, VisibilityProperty, nameof(ClientCardViewModel.CanManageInventoryAccount), visibility: true);

        // 10 · the client's stations (with a server only)
        if (Features.CreateClientStations(host, client.Id) is { } stations) Tab(tabs, "stations.menu.stations", stations);

        // header: glyph, title, subtitle, warning and the card's own actions
        var glyph = new TextBlock { Text = _vm.ClientGlyph, FontSize = 26, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        glyph.SetResourceReference(FontFamilyProperty, "Rcm.IconFont");
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.ClientCardBrush");
        var title = new TextBlock();
        title.SetResourceReference(StyleProperty, "Rcm.Text.Subtitle");
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(ClientCardViewModel.Title)));
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(title);
        titles.Children.Add(Badge(nameof(ClientCardViewModel.Subtitle)));
        var warning = Badge(nameof(ClientCardViewModel.WarningText));
        warning.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Warning");
        titles.Children.Add(warning);
        var save = Act("common.save", _vm.SaveCommand);
        save.SetResourceReference(StyleProperty, "Rcm.Button.Primary");
        var actions = Bar(Badge(nameof(ClientCardViewModel.DirtyText)), save, Act("common.refresh", _vm.RefreshCommand),
            Act("main.menu.history", _vm.HistoryCommand), Act("main.card.ui.knowledge", _vm.KnowledgeCommand),
            Act("main.card.ui.sharedCredentials", _vm.SharedCredentialsCommand), Act("main.card.ui.authenticator", _vm.AuthenticatorCommand));
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        // A DockPanel gives its last child the remaining space. Titles therefore goes in after the
        // glyph and the actions and fills the width between them.
        var head = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(glyph);
        head.Children.Add(actions);
        head.Children.Add(titles);

        // Tabs is added after the docked header and fills the rest of the card.
        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        root.Children.Add(tabs);
        // While IsAvailable is false the whole card, header actions included, is disabled.
        Bind(root, IsEnabledProperty, nameof(ClientCardViewModel.IsAvailable));
        Content = root;

        // Ctrl+S saves without closing the card.
        InputBindings.Add(new KeyBinding(_vm.SaveKeyCommand, Key.S, ModifierKeys.Control));
    }

    /// <summary>
    /// The handlers are attached to the view model, so the sender they receive is not this view,
    /// unlike CloseRequested.
    /// </summary>
    public event EventHandler? TitleChanged { add => _vm.TitleChanged += value; remove => _vm.TitleChanged -= value; }
    /// <summary>Raised when the card saved and asks to be closed.</summary>
    public event EventHandler? CloseRequested;

    public string ClientId => _vm.ClientId;
    public bool IsDirty => _vm.IsDirty;
    public bool Save() => _vm.Save();
    public void ReloadAll(bool force = false) => _vm.ReloadAll(force);
    public void FocusName() => _vm.RequestNameFocus();
    public void Reveal(string kind, string id, string? entityType = null, string? entityId = null) => _vm.Reveal(kind, id, entityType, entityId);

    /// <summary>Who changed a record in the meantime and when, for conflict messages.</summary>
    public static string WhoWhen(ConcurrencyException ex) => ClientCardViewModel.WhoWhen(ex);

    /// <summary>
    /// FocusName and FocusAccessHours are handled only on a change to true. A change back to false
    /// is ignored.
    /// </summary>
    void OnModelChanged(object? sender, PropertyChangedEventArgs e) {
        // The focus requests are edges: only the change to true moves the focus, once the content exists.
        var target = e.PropertyName switch {
            nameof(ClientCardViewModel.FocusName) when _vm.FocusName => _nameBox,
            nameof(ClientCardViewModel.FocusAccessHours) when _vm.FocusAccessHours => _accessHoursBox,
            _ => null,
        };
        // The focus is deferred to Input priority, so a tab switched by the same change has built
        // its content first.
        if (target != null)
            Dispatcher.BeginInvoke(() => { target.Focus(); target.SelectAll(); }, System.Windows.Threading.DispatcherPriority.Input);
    }

    // ---- building blocks ----

    static StackPanel Form() => new() { Margin = new Thickness(0, 8, 0, 8), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 360 };
    static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// PropertyChanged pushes every keystroke, so dirty state and validation follow typing, not
    /// focus loss.
    /// </summary>
    static Binding Two(string path) => new(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };

    /// <summary>
    /// When visibility is set, false maps to Collapsed, so the element takes no space in the form.
    /// </summary>
    static void Bind(FrameworkElement element, DependencyProperty property, string path, bool visibility = false) {
        var binding = new Binding(path);
        if (visibility) binding.Converter = new BooleanToVisibilityConverter();
        element.SetBinding(property, binding);
    }

    static TabItem Tab(TabControl tabs, string key, UIElement content) {
        // The header is translated once, when the card is built.
        var tab = new TabItem { Header = L.T(key), Content = content };
        tabs.Items.Add(tab);
        return tab;
    }

    /// <summary>
    /// A null path leaves the box unbound and not read-only for the caller to wire. visibleWhen
    /// hides the label and the box together.
    /// </summary>
    static TextBox Text(Panel form, string key, string? path, string? visibleWhen = null) {
        var label = new TextBlock { Text = L.T(key), Margin = new Thickness(0, 8, 0, 2) };
        label.SetResourceReference(StyleProperty, "Rcm.FieldLabel");
        var box = new TextBox();
        if (path != null) {
            box.SetBinding(TextBox.TextProperty, Two(path));
            Bind(box, TextBoxBase.IsReadOnlyProperty, nameof(ClientCardViewModel.IsReadOnly));
        }
        if (visibleWhen != null) {
            Bind(label, VisibilityProperty, visibleWhen, visibility: true);
            Bind(box, VisibilityProperty, visibleWhen, visibility: true);
        }
        form.Children.Add(label);
        form.Children.Add(box);
        return box;
    }

    /// <summary>
    /// A combo box has no read-only state, so editability disables it instead.
    /// </summary>
    static void Choice(Panel form, string key, string itemsPath, string indexPath, string? visibleWhen = null) {
        var label = new TextBlock { Text = L.T(key), Margin = new Thickness(0, 8, 0, 2) };
        label.SetResourceReference(StyleProperty, "Rcm.FieldLabel");
        var combo = new ComboBox();
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        combo.SetBinding(Selector.SelectedIndexProperty, new Binding(indexPath) { Mode = BindingMode.TwoWay });
        Bind(combo, IsEnabledProperty, nameof(ClientCardViewModel.IsEditable));
        if (visibleWhen != null) {
            Bind(label, VisibilityProperty, visibleWhen, visibility: true);
            Bind(combo, VisibilityProperty, visibleWhen, visibility: true);
        }
        form.Children.Add(label);
        form.Children.Add(combo);
    }

    /// <summary>
    /// Without enabledWhen, the check box is enabled by IsEditable.
    /// </summary>
    static void Check(Panel form, string key, string path, string? enabledWhen, string? visibleWhen = null) {
        var check = new CheckBox { Content = L.T(key), Margin = new Thickness(0, 6, 0, 0) };
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        Bind(check, IsEnabledProperty, enabledWhen ?? nameof(ClientCardViewModel.IsEditable));
        if (visibleWhen != null) Bind(check, VisibilityProperty, visibleWhen, visibility: true);
        form.Children.Add(check);
    }

    /// <summary>
    /// A null key yields an empty text, meant for callers that bind Text afterwards.
    /// </summary>
    static TextBlock Info(Panel form, string? key, string? visibleWhen) {
        var text = new TextBlock { Text = key is null ? "" : L.T(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        text.SetResourceReference(StyleProperty, "Rcm.Caption");
        if (visibleWhen != null) Bind(text, VisibilityProperty, visibleWhen, visibility: true);
        form.Children.Add(text);
        return text;
    }

    static TextBlock Badge(string path) {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(StyleProperty, "Rcm.Caption");
        text.SetBinding(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// With a null command the button stays enabled unless the caller binds IsEnabled.
    /// </summary>
    static Button Act(string key, ICommand? command) {
        var button = new Button { Content = L.T(key), Command = command, Margin = new Thickness(0, 0, 6, 0) };
        button.SetResourceReference(StyleProperty, "Rcm.Button.Secondary");
        return button;
    }

    static StackPanel Bar(params UIElement[] children) {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        foreach (var child in children) bar.Children.Add(child);
        return bar;
    }

    /// <summary>
    /// Top is docked first. The child added last fills the rest.
    /// </summary>
    static DockPanel Docked(UIElement top, UIElement fill) {
        var panel = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);
        panel.Children.Add(fill);
        return panel;
    }

    /// <summary>A read-only grid over a view-model list; a double click runs <paramref name="open"/>.</summary>
    static DataGrid Grid(string itemsPath, string? selectedPath, ICommand? open, params (string Key, string Path)[] columns) {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, CanUserAddRows = false };
        grid.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // The selection is two-way so that commands in the view model see the current row.
        if (selectedPath != null) grid.SetBinding(Selector.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        foreach (var (key, path) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = L.T(key), Binding = new Binding(path) });
        if (open != null) grid.MouseDoubleClick += (_, _) => { if (open.CanExecute(null)) open.Execute(null); };
        return grid;
    }
}
