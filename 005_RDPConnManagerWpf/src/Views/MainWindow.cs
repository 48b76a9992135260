/*
 * Builds the main window's code-built UI and keeps it in step with the view model `_vm`. That UI
 * covers the title-bar right menu and account dropdown, the node details and notes panels, a modal
 * node property editor, node-page action forwarding and the session tab strip. Most methods read
 * state from `_vm` and push it into named controls, or hook control events back to `_vm` handlers,
 * so the view model owns data and commands while this code lays out controls and toggles their
 * visibility. Session tabs come from `_vm.Tabs`: collection changes move each tab's content on or
 * off `SessionHost`, and `SelectedTab` changes decide which content is visible. BuildRightMenu and
 * BuildTabMenu only append items, so each runs once per window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using RDPConnManager;
using RDPConnManager.Rdp;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.Views.Dashboard;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Wpf.Views;

public partial class MainWindow : Window, INodePageActions, IMainHost, IMainView, Reports.IConnectSecretsHost
{
    void BuildRightMenu()
    {
        var vm = _vm;
        // Азор — последним в ряду, после мастеров и обратной связи.
        var sydanor = new MenuItem
        {
            Tag = "sydanor",
            Command = vm.OpenFeatureCommand, CommandParameter = "help.sydanor",
            Header = GlyphIcon("\uE9CE"),
            ToolTip = L.T("main.menu.sydanorTip"),
            Style = (Style)FindResource("TitleRightItem"),
        };
        // The items are added in this order so that the sydanor item always ends up last in the row,
        // whichever of the optional items are present.
        if (vm.CanUseWizards)
            RightMenu.Items.Add(WizardsItem());
        // The feedback item is added only in API mode, so the row holds either two or three items
        // depending on `CanUseWizards` and `IsApi`.
        if (vm.IsApi) RightMenu.Items.Add(FeedbackItem());
        RightMenu.Items.Add(sydanor);

        // The account dropdown always opens with the header item and a separator, whatever mode
        // the window is in.
        _accountMenu.Items.Add(_accountHeader);
        _accountMenu.Items.Add(new Separator());
        if (vm.IsApi)
        {
            // The presence status menu and the profile, messages, team, TOTP and security-key
            // entries are added only in API mode.
            _accountMenu.Items.Add(PresenceService.StatusMenu);
            _accountMenu.Items.Add(new Separator());
            // The handler is kept in a local so the same delegate can be removed on Closed;
            // Dispatcher.Invoke runs UpdateOwnPresence on the window's UI thread whichever thread
            // raises Changed.
            Action onPresence = () => Dispatcher.Invoke(UpdateOwnPresence);
            PresenceService.Changed += onPresence;
            Closed += (_, _) => PresenceService.Changed -= onPresence;
            _accountMenu.Items.Add(Item(L.T("main.menu.myProfile"), vm.OpenFeatureCommand, "help.profile"));
            _accountMenu.Items.Add(Item(L.T("main.menu.messages"), vm.OpenFeatureCommand, "help.messages"));
            _accountMenu.Items.Add(Item(L.T("main.menu.team"), vm.OpenFeatureCommand, "help.team"));
            _accountMenu.Items.Add(Item(L.T("main.menu.totp"), vm.OpenFeatureCommand, "security.totp"));
            _accountMenu.Items.Add(Item(L.T("main.menu.securityKeys"), vm.OpenFeatureCommand, "security.keys"));
        }
        // One command with two labels: shared mode offers changing the user's own password,
        // otherwise the master password.
        _accountMenu.Items.Add(Item(L.T(vm.IsShared ? "main.menu.changeMyPassword" : "main.menu.changeMasterPassword"), vm.ChangePasswordCommand));
        _accountMenu.Items.Add(Item(L.T("main.menu.appearance"), vm.AppearanceCommand));
        _accountMenu.Items.Add(Item(L.T("main.menu.forgetPassword"), vm.ForgetPasswordCommand));
        if (vm.IsShared)
        {
            _accountMenu.Items.Add(new Separator());
            // Sign-out exists only in shared mode; the null is the command parameter, followed by
            // the shortcut text and the icon glyph.
            _accountMenu.Items.Add(Item(L.T("main.menu.signOut"), vm.LogoutCommand, null, "Ctrl+Shift+L", "\uE7E8"));
        }
        // Открытие меню стоит на самой кнопке профиля.
        _accountMenu.PlacementTarget = ProfileButton;


        // These toggles mirror the menu rules: the logout button is shown only in shared mode and
        // the presence dot only in API mode.
        LogoutButton.Visibility = vm.IsShared
            ? Visibility.Visible : Visibility.Collapsed;
        ProfileOnline.Visibility = vm.IsApi
            ? Visibility.Visible : Visibility.Collapsed;
    }

    void UpdateOwnPresence()
    {
        // Свой статус — в кружке, деталь — в подсказке.
        var my = PresenceService.Current;
        // A resource reference, not a fixed brush, so the dot's fill follows the brush key if the
        // theme swaps the resource.
        ProfileOnline.SetResourceReference(Shape.FillProperty,
            PresenceService.BrushKey(my.Status));
        // A null Text gives just the status name; otherwise the tooltip reads "name – text".
        ProfileOnline.ToolTip = MyPresence.NameOf(my.Status) +
            (my.Text == null ? "" : " – " + my.Text);
    }

    void ProfileButton_Click(object sender, RoutedEventArgs e)
    {
        // Меню по ширине кнопки профиля и открывается.
        _accountMenu.MinWidth = ProfileButton.ActualWidth;
        _accountMenu.IsOpen = true;
    }

    /// <summary>Пункт обратной связи — лампочка, свечение которой спокойно пульсирует
    /// и учащается при наведении.</summary>
    MenuItem FeedbackItem()
    {
        var bulb = new TextBlock
        {
            Text = "\uE82F", FontSize = 15, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(245, 180, 0)),
        };
        bulb.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        // A zero shadow depth centres the glow on the glyph as a halo; its opacity is the property
        // animated below.
        var glow = new DropShadowEffect { Color = Color.FromRgb(255, 196, 0), BlurRadius = 6, ShadowDepth = 0, Opacity = 0.5 };
        bulb.Effect = glow;
        var text = new TextBlock
        {
            Text = L.T("main.menu.feedbackShort"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var item = new MenuItem
        {
            Tag = FeedbackTag,
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { bulb, text },
            },
            Command = _vm.FeedbackCommand,
            Style = (Style)FindResource("TitleRightItem"),
            ToolTip = L.T("main.menu.feedbackTip"),
        };
        AutomationProperties.SetName(item, L.T("main.menu.feedbackName"));
        // With motion turned off the item keeps a steady glow at opacity 0.5 and no handlers are
        // attached.
        if (!Motion.Enabled) return item;

        // Each pulse runs opacity from 0.5 to 0.95 and back, so a full cycle lasts twice the
        // period: 10 s when calm, 2.2 s on hover.
        DoubleAnimation Pulse(double period) => new(0.5, 0.95, TimeSpan.FromSeconds(period))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
        };
        var calm = Pulse(5);
        var eager = Pulse(1.1);

        // The pulse starts on Loaded and is cleared on Unloaded (passing null removes the
        // animation), so it runs only while the item is in the tree.
        item.Loaded += (_, _) => bulb.Effect.BeginAnimation(DropShadowEffect.OpacityProperty, calm);
        item.Unloaded += (_, _) => bulb.Effect.BeginAnimation(DropShadowEffect.OpacityProperty, null);

        // Наведение — не перезапуск ритма, а разгон; уход — возврат к спокойному.
        item.MouseEnter += (_, _) => bulb.Effect.BeginAnimation(DropShadowEffect.OpacityProperty, eager);
        // The hover animation swaps to the eager pulse and leaving restores the calm one; both
        // target the same opacity property.
        item.MouseLeave += (_, _) => bulb.Effect.BeginAnimation(DropShadowEffect.OpacityProperty, calm);
        return item;
    }

    void UpdateAccountButton()
    {
        // `u` may be null, in which case the avatar gets a null login and relies on the display
        // name.
        var u = _vm.User;
        var name = _vm.AccountName;
        ProfileName.Text = name;
        ProfileDetail.Text = _vm.AccountDetail;
        // Screen readers get a localized name built from the account name, since the button's
        // visible content is an avatar and text blocks.
        AutomationProperties.SetName(ProfileButton, L.F("main.account.nameFor", ("name", name)));
        ProfileAvatar.Login = u?.Login;
        ProfileAvatar.DisplayName = name;
        ProfileButton.ToolTip = _vm.AccountToolTip + "\n" + L.T("main.account.clickHint");
        _accountHeader.Header = _vm.AccountHeader;
        // The title area is re-fitted because the new name and detail can change the width of the
        // profile button.
        QueueTitleFit();
    }

    /// <summary>Свойства и заметки выбранного узла; заметки папки показываются,
    /// только если она есть.</summary>
    void IMainView.ShowDetails(NodeDetails details)
    {
        // The grid is shown read-only when the details say the node cannot be edited.
        Properties.Show(details.Properties, !details.CanEdit);

        // Заметки папки и узла делят высоту на одном сплиттере
        // (без папки её строка и сплиттер получают высоту 0).
        var folderNode = details.ParentFolder;
        NodeNotes.Show(details.Node, details.NodeNotesTitle, details.NotesEditable);
        FolderNotes.Show(folderNode, details.FolderNotesTitle, details.CanEditFolder);
        // With a folder, the folder and node notes rows share the height as stars around a 6-pixel
        // splitter; without one, both rows collapse to 0 and the node notes take all the space.
        FolderNotesRow.Height = folderNode == null
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        NotesSplitterRow.Height = folderNode == null
            ? new GridLength(0)
            : new GridLength(6);
        FolderNotes.Visibility = folderNode == null ? Visibility.Collapsed : Visibility.Visible;

        // Наследуемые заметки — только при наличии текста.
        InheritedNotes.Text = details.InheritedNotes;
        // InheritedNotes is read for its Length, so the details must supply an empty string rather
        // than null when there is nothing inherited.
        InheritedNotesPanel.Visibility = details.InheritedNotes.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Сохраняет ожидающие заметки узлов по canEdit вызывателя. Возвращает
    /// узлы, заметки которых были записаны.</summary>
    IReadOnlyList<ConnectionNode> IMainView.ApplyNotes(Func<ConnectionNode, bool> canEdit)
    {
        var changed = new List<ConnectionNode>();
        // The folder editor is applied before the node editor, so the returned list keeps that
        // order.
        foreach (var editor in new[] { FolderNotes, NodeNotes })
        {
            var node = editor.Node;
            // Short-circuiting means canEdit is never called for an empty editor, and ApplyToNode
            // runs only for nodes the caller allows.
            if (node != null && canEdit(node) && editor.ApplyToNode()) changed.Add(node);
        }
        return changed;
    }

    /// <summary>Правится ли сейчас что-то в деталях.</summary>
    bool IMainView.IsEditingDetails =>
        FolderNotes.IsEditing || NodeNotes.IsEditing ||
        Properties.IsKeyboardFocusWithin || NodePage.Properties.IsKeyboardFocusWithin;

    /// <summary>
    /// Loaded priority defers focusing until pending layout is done, so the editor can take focus
    /// even if it was just made visible.
    /// </summary>
    void IMainView.FocusNotes() =>
        Dispatcher.BeginInvoke(() => NodeNotes.FocusEditor(), System.Windows.Threading.DispatcherPriority.Loaded);

    void WireDetails()
    {
        // Both property grids, the side panel and the node page, report edits to the same
        // view-model handler.
        Properties.PropertyValueChanged += _vm.OnPropertyEdited;
        NodePage.Properties.PropertyValueChanged += _vm.OnPropertyEdited;
        // Revealing passes true as the second argument to SecretOf; copying is handed straight to
        // the view model.
        NodePage.Properties.RevealSecret = name => _vm.SecretOf(name, true);
        NodePage.Properties.CopySecret = _vm.CopySecret;

        foreach (var editor in new[] { FolderNotes, NodeNotes })
        {
            // Every change marks notes dirty, and leaving an editor flushes them, so notes are
            // saved without an explicit save step.
            editor.Changed += (_, _) => _vm.OnNotesChanged();
            editor.LeftEditor += (_, _) => _vm.FlushNotes();
            editor.HistoryRequested += (sender, _) =>
                { if ((sender as NotesEditorView)?.Node is { } hn) _vm.ShowNodeHistory(hn); };
        }
        // The view model can ask for the notes tab to be brought to the front.
        _vm.NotesTabRequested += () => DetailTabs.SelectedItem = NotesTab;
        _vm.DetailsLayoutChanged += ApplyDetailsLayout;
        // Runs the layout once now, and again on every later DetailsLayoutChanged.
        _vm.ApplyDetailsLayout();
    }

    /// <summary>Настройка: вход — дерево, детали ставятся вторыми (рядом) или
    /// третьими (в подвале, под деревом). Раскладка пересобирается по месту.</summary>
    void ApplyDetailsLayout()
    {
        var under = _vm.DetailsUnderTree;
        // In the tree-side layout the splitter, divider and tabs are all hidden and the split row
        // shrinks to 0.
        DetailSplitter.Visibility = DetailDivider.Visibility = DetailTabs.Visibility =
            under ? Visibility.Visible : Visibility.Collapsed;
        SplitRow.Height = new GridLength(under ? 10 : 0);
        DetailRow.MinHeight = under ? 80 : 0;
        if (under)
        {
            // Доля дерева в столбце; крайние доли не принимаются (сброс/ошибка) —
            // вкладка деталей под деревом не должна исчезнуть.
            var ratio = RDPConnManager.Wpf.Services.WpfSettings.Current.LeftSplitRatio;
            // The negated range test also rejects NaN: a stored 0.05, 0.95 or NaN becomes 0.58,
            // giving the tree 0.58* and the details 0.42*.
            if (!(ratio > 0.1 && ratio < 0.9)) ratio = 0.58;
            // Доля — в дереве и вкладке, а не в пикселях под ними.
            TreeRow.Height = new GridLength(ratio, GridUnitType.Star);
            DetailRow.Height = new GridLength(1 - ratio, GridUnitType.Star);
        }
        else DetailRow.Height = new GridLength(0);

        // Заметки — во вкладке под деревом или в слоте страницы узла.
        if (under && NotesTab.Content != NotesHost)
        {
            // NotesHost can have only one parent, so the old slot is emptied before the host is
            // placed in the new one; each branch runs only when the host is not already where it
            // should be.
            NodePage.NotesSlot.Content = null;
            NotesTab.Content = NotesHost;
        }
        else if (!under && NodePage.NotesSlot.Content != NotesHost)
        {
            NotesTab.Content = null;
            NodePage.NotesSlot.Content = NotesHost;
        }
    }

    /// <summary>Монитор узла — в панели деталей.</summary>
    void IMainView.ShowNodePage(NodePageInfo info, object properties) =>
        NodePage.Show(info, properties, this);

    /// <summary>Окошко свойств узла — отдельным модальным окном с кнопкой «Готово» внизу.</summary>
    void IMainView.ShowNodeEditor(string title, Func<object> properties)
    {
        // The editor gets its own PropertyGridView; `properties` is a factory so the object can be
        // rebuilt when its shape changes.
        var grid = new PropertyGridView();
        var win = new Window
        {
            Title = title,
            Width = 620, Height = 720, MinWidth = 460, MinHeight = 360,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
        };
        win.SetResourceReference(Window.BackgroundProperty, "Rcm.Surface.Pane");

        grid.PropertyValueChanged += name =>
        {
            // Every edit is first reported to the view model, then handled locally for the two
            // names below.
            _vm.OnPropertyEdited(name);
            // Сменился протокол — изменился и набор страниц: страницу открывают заново.
            if (name == "Protocol")
                Dispatcher.BeginInvoke(() => grid.Show(properties(), false),
                    System.Windows.Threading.DispatcherPriority.Background);
            // Переименование живёт в шапке окошка: обновляем заголовок на лету.
            else if (name == "Name" && grid.SelectedObject is NodePropertiesBase n)
                win.Title = L.F("main.edit.title", ("name", n.Name));
        };

        // IsCancel makes Esc close the window as well as a click on the button.
        var done = new Button
        {
            Content = L.T("main.layout.editDone"), MinWidth = 96, IsCancel = true,
        };
        done.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        done.Click += (_, _) => win.Close();
        var hint = new TextBlock
        {
            Text = L.T("main.edit.hint"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };
        hint.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Caption");
        // A DockPanel fills the remaining space with its last child, so the hint takes what the
        // right-docked button leaves, and below, the grid fills everything above the footer.
        var footer = new DockPanel();
        DockPanel.SetDock(done, Dock.Right);
        footer.Children.Add(done);
        footer.Children.Add(hint);
        var footerBar = new Border { Child = footer };
        footerBar.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.DialogFooter");
        var bar = new DockPanel();
        DockPanel.SetDock(footerBar, Dock.Bottom);
        bar.Children.Add(footerBar);
        bar.Children.Add(grid);
        win.Content = bar;

        // ShowDialog blocks until the window closes; edits are already pushed to the view model as
        // they happen, so nothing is read back here.
        grid.Show(properties(), false);
        win.ShowDialog();
    }

    void IMainView.UpdateNodePageHeader(NodePageInfo info)
        => NodePage.UpdateHeader(info);

    void IMainView.ShowStartPage(StartPageData data) => StartPage.Show(data);

    /// <summary>
    /// These page actions forward to the view model; the ones that go through commands use Execute
    /// so a disabled command is skipped.
    /// </summary>
    void INodePageActions.Connect(bool external) => _vm.ConnectFromPage(external);
    void INodePageActions.OpenInBrowser() => _vm.OpenInBrowserFromPage();
    void INodePageActions.EditCitrix() => _vm.OpenCitrixSettings();
    void INodePageActions.OpenClientCard() => Execute(_vm.OpenClientCardCommand);
    void INodePageActions.ShowHistory() => Execute(_vm.ShowHistoryCommand);
    void INodePageActions.ToggleFavorite() => _vm.ToggleFavoriteFromPage();
    void INodePageActions.ToggleEdit() => Execute(_vm.ToggleNodeEditCommand);

    void INodePageActions.ShowMore(FrameworkElement anchor)
    {
        // Меню общее с деревом, открывается под кнопкой страницы.
        _treeMenu.Closed += OnTreeMenuClosed;
        // The shared tree menu is re-anchored to the page's button below it each time it opens.
        _treeMenu.PlacementTarget = anchor;
        _treeMenu.Placement = PlacementMode.Bottom;
        _treeMenu.IsOpen = true;
    }

    void INodePageActions.ShowDashboard() => _vm.ShowDashboard();
    void INodePageActions.ConnectAll() => _vm.ConnectAllFromPage();
    void INodePageActions.AddConnection() => _vm.AddNode(NodeKind.Connection);

    static void Execute(ICommand command)
    {
        // A command that cannot run is skipped without feedback; null is passed as the parameter
        // both times.
        if (command.CanExecute(null)) command.Execute(null);
    }

    void WireSessions()
    {
        _vm.Tabs.CollectionChanged += Tabs_CollectionChanged;
        // ShowSelectedTab двигает видимость холстов, которую привязкой не выразить.
        _vm.PropertyChanged += (_, e) =>
        {
            // Only SelectedTab changes are acted on; other view-model properties are left to
            // bindings.
            if (e.PropertyName == nameof(MainViewModel.SelectedTab)) ShowSelectedTab();
        };
    }

    void Tabs_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Убранная вкладка снимает хост сессии со слоя, добавленная — попадает на него
        // (погашена видимостью, пока ShowSelectedTab не переключит активную).
        foreach (var tab in e.OldItems?.OfType<SessionTab>() ?? [])
            SessionHost.Children.Remove(tab.Content);
        foreach (var tab in e.NewItems?.OfType<SessionTab>() ?? [])
        {
            // New content starts Hidden, which keeps it measured in the host while not drawn,
            // until ShowSelectedTab makes the chosen tab visible.
            tab.Content.Visibility = Visibility.Hidden;
            SessionHost.Children.Add(tab.Content);
        }
    }

    void ShowSelectedTab()
    {
        var selected = _vm.SelectedTab;
        // Exactly one tab's content ends up visible, or none when nothing is selected.
        foreach (var tab in _vm.Tabs)
            tab.Content.Visibility = tab == selected ? Visibility.Visible : Visibility.Hidden;
        if (selected != null)
        {
            // The strip scrolls so the selected tab header is on screen.
            TabStrip.ScrollIntoView(selected);

            // Вход в холст без RDP-сессии и без HwndHost — невесомый сдвиг.
            if (selected.Content is not RdpSessionView && !Motion.ContainsHwndHost(selected.Content))
                Motion.PlayEntrance(selected.Content, 8);
        }
    }

    /// <summary>СКМ по вкладке — закрыть её; ПКМ — меню. Меню общее на вкладки: целевая
    /// вкладка запоминается здесь и становится CommandParameter пунктов при каждом открытии.</summary>
    void TabItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only list items whose DataContext is a SessionTab are handled; other mouse-ups pass
        // through.
        if (sender is not ListBoxItem { DataContext: SessionTab tab }) return;
        if (e.ChangedButton == MouseButton.Middle)
        {
            // A middle-click closes the tab and marks the event handled so the click goes no
            // further.
            _vm.CloseTab(tab);
            e.Handled = true;
        }
        else if (e.ChangedButton == MouseButton.Right)
        {
            // The menu is shared by all tabs, so the target tab is stored and written into every
            // item's CommandParameter before opening.
            _tabMenuTab = tab;
            foreach (var item in _tabMenu.Items.OfType<MenuItem>())
                item.CommandParameter = tab;
            _tabMenu.PlacementTarget = (UIElement)sender;
            _tabMenu.IsOpen = true;
            e.Handled = true;
        }
    }

    void BuildTabMenu()
    {
        var vm = _vm;

        // The local helper both creates an item and appends it, so item order follows the call
        // order.
        MenuItem Add(string header, ICommand command)
        {
            var item = Item(header, command);
            _tabMenu.Items.Add(item);
            return item;
        }

        MenuItem reconnect = Add(L.T("main.menu.reconnect"), vm.TabReconnectCommand);
        MenuItem fullScreen = Add(L.T("main.menu.fullScreen"), vm.TabFullScreenCommand);
        MenuItem disconnect = Add(L.T("main.menu.disconnect"), vm.TabDisconnectCommand);
        MenuItem record = Add(L.T("main.menu.record"), vm.TabRecordCommand);
        MenuItem share = Add(L.T("main.menu.shareSession"), vm.TabShareCommand);
        share.Icon = GlyphIcon("\uE72D");
        record.Icon = GlyphIcon("\uE7C8");
        Add(L.T("main.menu.showInTree"), vm.TabShowInTreeCommand);
        _tabMenu.Items.Add(new Separator());
        Add(L.T("common.close"), vm.TabCloseCommand);
        Add(L.T("main.menu.closeOtherTabs"), vm.TabCloseOthersCommand);
        Add(L.T("main.menu.closeAllTabs"), vm.TabCloseAllCommand);

        _tabMenu.Opened += (_, _) =>
        {
            // With no right-clicked tab recorded, the menu acts on the selected tab.
            SessionTab? tab = _tabMenuTab ?? _vm.SelectedTab;
            bool connected = tab?.Session?.State == RdpSessionState.Connected;
            bool finished = tab?.Session?.State == RdpSessionState.Disconnected;
            // The connect info exists only once the session has dialled a node. Without one,
            // reconnect and full screen stay disabled.
            RdpConnectInfo? info = tab?.Session?.Info;
            // A tab with any session counts as RDP, enabling share and record regardless of the
            // session state.
            bool rdp = tab?.Session != null;
            // Пункт включён только когда действие выполнимо.
            share.IsEnabled = rdp;
            record.IsEnabled = rdp;
            reconnect.IsEnabled = info != null;
            // Full screen needs a connected session in the tab; a null info disables it.
            fullScreen.IsEnabled = info != null && connected;
            // Disconnect is enabled while connected and also once the session has already
            // disconnected.
            disconnect.IsEnabled = connected || finished;
            vm.TabCloseOthersCommand.CanExecuteChanged += TabCloseItems_CanChange;
            vm.TabCloseAllCommand.CanExecuteChanged += TabCloseItems_CanChange;
            // One immediate call syncs the two close items now, rather than waiting for a
            // CanExecuteChanged event.
            TabCloseItems_CanChange(null, EventArgs.Empty);
        };
    }

    /// <summary>The close-other and close-all items follow their commands for the tab the menu is on.</summary>
    private void TabCloseItems_CanChange(object? sender, EventArgs e)
    {
        // Only the close-others and close-all items are updated, each asked with its own stored
        // tab, so the answer matches the tab the menu opened on.
        foreach (var item in _tabMenu.Items.OfType<MenuItem>())
            if (item.Command is { } command && (command == _vm.TabCloseOthersCommand || command == _vm.TabCloseAllCommand))
                item.IsEnabled = command.CanExecute(item.CommandParameter);
    }

    (FrameworkElement, RdpSessionControl, Action<RdpConnectInfo>) IMainView.CreateRdpSession()
    {
        // Returns the view to host, its session control, and a callback that connects once the
        // view is ready.
        var view = new RdpSessionView();
        return (view, view.Session, view.ConnectWhenReady);
    }

    (FrameworkElement, IClientCard) IMainView.CreateClientCard(ConnectionNode client)
    {
        var card = new ClientCardView(this, client);
        return (card, new ClientCardAdapter(card));
    }

    void IMainView.DisposeTabContent(SessionTab tab)
    {
        // Only RDP session views need disposal; their WindowsFormsHost children are disposed
        // before the session itself.
        if (tab.Content is not RdpSessionView view) return;
        foreach (var host in view.Children.OfType<WindowsFormsHost>())
            host.Dispose();
        view.Session.Dispose();
    }

    /// <summary>
    /// Input priority queues the focus call behind the work already pending on the dispatcher, such
    /// as making the tab's content visible.
    /// </summary>
    void IMainView.FocusSession(RdpSessionControl session) =>
        Dispatcher.BeginInvoke(() => session.FocusSession(), System.Windows.Threading.DispatcherPriority.Input);

    public SidebarMode SidebarMode => _sidebarMode;
}
