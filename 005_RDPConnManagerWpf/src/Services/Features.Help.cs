/*
 * Wires the help features into the main window: the first-run tutorial, the Sydanor Ping menu
 * helper and its speech bubble, bug reports with an unread badge, server-event toasts, avatar and
 * icon editing, knowledge-base hints, and opening features by id. AttachHelp is the entry point.
 * It subscribes to the host's server events and starts the delayed tutorial. Per-window state
 * comes from HelpStateOf, and the tutorial, helper popup and feedback badge methods read and clear
 * it. Server calls run on pool threads, and their results are applied back on the UI dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services.Knowledge;
using RDPConnManager.Wpf.Services.Registers;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Help;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using WinForms = System.Windows.Forms;
using RDPConnManager.Wpf.Views.Appearance;

namespace RDPConnManager.Wpf.Services;

// Nápověda hlavního okna: tutorial, Sydanor Ping, hlášení chyb, avatar a znalostní báze.
// Stav nápovědných oken si hlavní okno drží ve WeakTable.
public static partial class Features
{
    // Připojí k hlavnímu oknu nápovědu: Azora, hlášení chyb, serverové události a tutorial.
    private static void AttachHelp(IMainHost host)
    {
        AccentPalette.Attach();
        HelpAttachSydanor(host);
        HelpAttachFeedback(host);
        // Events arrive as a batch and are handled in order. Any type other than the three listed
        // is ignored, because the switch has no default branch.
        host.ServerEvents += events =>
        {
            foreach (var serverEvent in events)
            {
                switch (serverEvent.Type)
                {
                    case "avatars":
                        AvatarStore.Load(host.Api, host.Owner);
                        break;
                    case "feedback":
                        HelpOnFeedbackEvent(host, serverEvent);
                        break;
                    case "access.response":
                    {
                        // Accepted is nullable, so a missing value is treated the same as a
                        // refusal.
                        var accepted = serverEvent.Accepted == true;
                        // Accepted and refused answers each get their own title text, colour and
                        // glyph. The sender's message is added as a second line only when it is
                        // not blank.
                        ToastWindow.ShowInfo(host.Owner,
                            L.F(accepted ? "help.access.accepted" : "help.access.refused", ("name", serverEvent.FromName)),
                            serverEvent.NodeName + (string.IsNullOrWhiteSpace(serverEvent.Message)
                                ? ""
                                : "\n" + L.F("help.access.message", ("message", serverEvent.Message))),
                            accepted ? NodeVisuals.BrushOf(0x16, 0xA3, 0x4A) : NodeVisuals.BrushOf(0xEA, 0x58, 0x0C),
                            null, 20, accepted ? "\uE73E" : "\uE823");
                        break;
                    }
                }
            }
        };

        // The 700 ms delay lets the main window finish showing first. If the window is not visible
        // and loaded at that moment, the tutorial is skipped rather than retried.
        if (host.Config.TutorialEnabled)
        {
            var delay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            delay.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire only once.
                delay.Stop();
                if (host.Owner is { IsVisible: true, IsLoaded: true })
                {
                    HelpShowTutorial(host);
                }
            };
            delay.Start();
            // Stops the pending timer if the window closes before the delay runs out.
            host.Owner.Closed += (_, _) => delay.Stop();
        }

        // Closes the tutorial and helper windows together with their owner.
        host.Owner.Closed += (_, _) =>
        {
            var state = HelpStateOf(host);
            state.Tutorial?.Close();
            state.Sydanor?.Close();
        };
    }

    private static void AttachMessages(IMainHost host)
    {
        MessengerService.Attach(host);
    }

    /// <summary>
    /// Reports only whether an action is registered for the id, not whether opening it would
    /// succeed.
    /// </summary>
    public static bool IsReady(string id) => Registry.Contains(id);

    /// <summary>
    /// A registered action runs directly. Only invalid-operation, access and I/O exceptions are
    /// logged and shown to the user, with the catalog title or the raw id as the feature name; any
    /// other exception propagates to the caller. An unregistered id opens a placeholder window
    /// instead.
    /// </summary>
    public static void Open(string id, FeatureContext context)
    {
        if (Registry.TryGet(id, out var action))
        {
            try
            {
                action(context);
            }
            catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException or IOException)
            {
                ErrorLog.Write("Features.Open " + id, error);
                Dialogs.Error(context.Owner, L.F("main.feature.openFailed", ("feature", FeatureCatalog.Find(id)?.Title ?? id)), error);
            }
            return;
        }

        PlaceholderWindow.ShowFor(id, context.Owner);
    }

    // MARK: Nápověda

    // Nápovědní okna si hlavní okno drží ve stavu u sebe.
    private static HelpState HelpStateOf(IMainHost host) =>
        HelpStates.GetValue(host.Owner, _ => new HelpState());

    // MARK: Tutorial

    // Ukáže tutorial hlavního okna; otevřený tutorial jen aktivuje.
    private static void HelpShowTutorial(IMainHost host)
    {
        var state = HelpStateOf(host);
        // If a tutorial is already open, it is brought to the front instead of opening a second
        // one.
        if (state.Tutorial is { IsLoaded: true })
        {
            state.Tutorial.Activate();
            return;
        }

        var owner = host.Owner;
        TutorialWindow? tutorial = null;
        tutorial = TutorialWindow.Show(owner, host.Config,
            Tutorials.MainWindowSteps(host),
            () => Tutorials.ScreenRect(Tutorials.SydanorItem(owner)));
        state.Tutorial = tutorial;
        tutorial.Closed += (_, _) =>
        {
            // The reference check stops a late Closed event from an older tutorial from clearing a
            // newer one stored in the state.
            if (ReferenceEquals(state.Tutorial, tutorial))
            {
                state.Tutorial = null;
            }
            // Odložený tutorial připomene Sydanor.
            if (tutorial.Docked)
            {
                HelpSydanorSays(owner, L.T("tutorial.sydanor.docked"));
            }
        };
    }

    // Tutorial startovního okna.
    public static TutorialWindow? ShowStartupTutorial(Window startup, AppConfig config,
        FrameworkElement local, FrameworkElement api, FrameworkElement skip, FrameworkElement open) =>
        TutorialWindow.Show(startup, config, Tutorials.Startup(local, api, skip, open));

    // MARK: Sydanor

    // Sydanor Ping v menu: postavička s tooltipem.
    private static void HelpAttachSydanor(IMainHost host)
    {
        // Without the Sydanor menu item there is nothing to decorate, and the menu stays as it is.
        if (Tutorials.SydanorItem(host.Owner) is not { } item)
        {
            return;
        }
        item.Tag = "sydanor";
        item.Header = new SydanorHeadView(); // postavička místo písmene
        item.Padding = new Thickness(6, 2, 6, 2);
        item.ToolTip = L.F("tutorial.sydanor.tooltip", ("name", "Sydanor Ping"));
    }

    // Okno Azora u jeho tlačítka v liště; druhý klik ho zavře.
    private static void HelpShowSydanorHelp(IMainHost host)
    {
        var state = HelpStateOf(host);
        // The helper acts as a toggle: a call while it is open closes it.
        if (state.Sydanor is { IsLoaded: true } open)
        {
            open.Close();
            return;
        }

        var owner = host.Owner;
        // The 400 ms window swallows the click that just closed the helper: closing by focus loss
        // sets SydanorClosed before the button click arrives, so without this check the same click
        // would reopen it.
        if (DateTime.UtcNow - state.SydanorClosed < TimeSpan.FromMilliseconds(400))
        {
            return; // právě se zavřelo: tentýž klik ho znovu neotevře
        }

        // If the menu item has no screen rectangle, a 40×30 slot is placed 60 px in from the
        // window's right edge at its top. For a window rectangle with Right 1200 and Top 100, that
        // gives (1140, 100, 40, 30).
        var slot = Tutorials.ScreenRect(Tutorials.SydanorItem(owner)) ?? new Rect(
            Tutorials.WindowRect(owner).Right - 60, Tutorials.WindowRect(owner).Top, 40, 30);
        // The three callbacks start the tutorial, open the shortcuts dialog modally, and open the
        // manual.
        var window = new SydanorHelpWindow(slot, Tutorials.WorkArea(owner),
            () => HelpShowTutorial(host),
            () => new ShortcutsWindow { Owner = owner }.ShowDialog(),
            () => Manual.Open(owner))
        {
            Owner = owner
        };
        // Records the closing time for the 400 ms check above. The state is cleared only if it
        // still points at this window.
        window.Closed += (_, _) =>
        {
            state.SydanorClosed = DateTime.UtcNow;
            if (ReferenceEquals(state.Sydanor, window))
            {
                state.Sydanor = null;
            }
        };
        // Show is not modal, so the method returns while the helper stays open. A later call finds
        // it in the state and closes it.
        state.Sydanor = window;
        window.Show();
        window.Activate();
    }

    // Bublina u Azora v liště; po 6 s zmizí.
    private static void HelpSydanorSays(Window window, string text)
    {
        // The bubble appears only when the Sydanor item is visible; otherwise the text is dropped.
        if (Tutorials.SydanorItem(window) is not { IsVisible: true } itemForSydanor)
        {
            return;
        }
        // StaysOpen keeps the tooltip up when the mouse moves away, so only the timer below closes
        // it.
        var bubble = new ToolTip
        {
            Content = new StackPanel
            {
                MaxWidth = 280,
                Children =
                {
                    new TextBlock { Text = "Sydanor Ping", FontWeight = FontWeights.SemiBold },
                    new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) }
                }
            },
            PlacementTarget = itemForSydanor,
            Placement = PlacementMode.Bottom,
            StaysOpen = true,
            IsOpen = true
        };
        // A one-shot timer: it stops itself on the first tick and hides the bubble after 6
        // seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            bubble.IsOpen = false;
        };
        timer.Start();
    }

    // MARK: Feedback & avatar

    // Nahlášení chyby; k textu se přidají údaje o systému.
    private static bool HelpReportFeedback(IMainHost host)
    {
        // Reports need a server connection. In local mode the user gets an explanation and the
        // method returns false.
        if (host.Api is not { } api)
        {
            Dialogs.Info(host.Owner, L.T("help.feedback.apiOnly"), L.T("help.feedback.windowTitle"));
            return false;
        }
        // The dialog's owner is the currently active window, so the dialog sits above whichever
        // window the user is working in.
        var window = new FeedbackSubmitWindow(api, host.Owner, HelpFeedbackSystemInfo(host, api), FeedbackKind.Bug)
        {
            Owner = WindowOwnership.ActiveWindow(host.Owner)
        };
        // ShowDialog returns a nullable bool, and only true counts as sent. A successful send
        // refreshes the unread badge.
        var sent = window.ShowDialog() == true;
        if (sent)
        {
            HelpUpdateFeedbackStatus(host);
        }
        return sent;
    }

    // Údaje o systému, které se přikládají k hlášení.
    private static string HelpFeedbackSystemInfo(IMainHost host, ApiConnectionStore api)
    {
        var window = host.Owner;
        // Uses the bounds of the monitor that holds the main window's handle, not the primary
        // screen.
        var screen = WinForms.Screen.FromHandle(new WindowInteropHelper(window).Handle).Bounds;
        // Converts the DPI factor to a percentage. For example, DpiScaleX 1.25 gives 125.
        var scale = (int)Math.Round(VisualTreeHelper.GetDpi(window).DpiScaleX * 100);
        return L.F("help.feedback.systemInfo",
            ("os", RuntimeInformation.OSDescription.Trim()),
            ("arch", RuntimeInformation.OSArchitecture),
            ("dotnet", Environment.Version),
            ("mode", host.Db.Store.ModeName),
            ("server", api.ServerHost),
            ("width", screen.Width),
            ("height", screen.Height),
            ("scale", scale),
            ("sessions", host.MySessionIds.Count));
    }

    // V režimu API: tlačítko do stavové lišty, položka v menu Nápověda a první načtení odznaku.
    private static void HelpAttachFeedback(IMainHost host)
    {
        // The badge button and the menu entry exist only in API mode. Without them,
        // HelpUpdateFeedbackStatus later returns early.
        if (host.Api is null)
        {
            return;
        }
        var state = HelpStateOf(host);

        // Starts collapsed and only becomes visible once the unread count is above zero.
        var button = new Button { Visibility = Visibility.Collapsed };
        button.SetResourceReference(Button.StyleProperty, "Rcm.LinkButton");
        button.SetResourceReference(Control.ForegroundProperty, "Rcm.Info");
        Ui.SetIcon(button, "\uED15");
        button.Click += (_, _) => HelpShowFeedbackList(host);
        // The state keeps the button so that later badge updates can find it.
        state.FeedbackStatus = button;
        host.AddStatusItem(button);

        // Položku seznamu hlášení vloží za položku hlášení v menu Nápověda, jinak na konec.
        if (host.Owner.FindName("MainMenu") is Menu { Items: { } items } &&
            items.OfType<MenuItem>().FirstOrDefault(item => item.Name == "MenuHelp") is { Items: { } helpItems })
        {
            var feedback = helpItems.OfType<MenuItem>().FirstOrDefault(item => item.Name == "MenuHelpFeedback");
            // Administrators and ordinary users get different menu captions, matching which
            // reports the list shows.
            var list = new MenuItem { Header = L.T(host.IsAdmin ? "help.feedback.menuAdmin" : "help.feedback.menuMine") };
            list.Click += (_, _) => HelpShowFeedbackList(host);
            // If the report item sits at index 2, the list item goes to index 3. If the report
            // item is not found, it is appended at the end.
            helpItems.Insert(feedback is not null ? helpItems.IndexOf(feedback) + 1 : helpItems.Count, list);
        }

        // The first badge load is queued at ApplicationIdle priority, so it runs only after
        // startup work has settled.
        _ = host.Owner.Dispatcher.BeginInvoke(new Action(() => HelpUpdateFeedbackStatus(host)), DispatcherPriority.ApplicationIdle);
        AvatarStore.Load(host.Api, host.Owner);
    }

    private static void HelpShowFeedbackList(IMainHost host)
    {
        // Opens the list through the feature registry with no node or article, then refreshes the
        // badge once Open returns.
        Open("admin.feedback-list", new FeatureContext(host, null, null));
        HelpUpdateFeedbackStatus(host);
    }

    // Odznak nepřečtených hlášení se načte ze serveru mimo UI vlákno.
    private static void HelpUpdateFeedbackStatus(IMainHost host)
    {
        // Both an API connection and the badge button are needed; the button exists only after
        // HelpAttachFeedback ran in API mode.
        if (host.Api is not { } api || HelpStateOf(host).FeedbackStatus is not { } button)
        {
            return;
        }
        // The admin flag, login and last-seen marker are read on the UI thread before the
        // background call starts.
        var admin = host.IsAdmin;
        var login = host.Db.User?.Login ?? "";
        var seen = host.Config.FeedbackSeenAt ?? "";
        // Při chybě serveru zůstane odznak na posledním známém stavu.
        _ = Task.Run(() => api.GetFeedback(mine: !admin))
            .ContinueWith(task => button.Dispatcher.BeginInvoke(() =>
            {
                // Marks every inner exception as handled, so a failed fetch does not surface as an
                // unobserved task exception.
                task.Exception?.Handle(_ => true);
                if (task.IsCompletedSuccessfully && task.Result is { } items)
                {
                    var unread = items.Count(report => report.IsUnread(login, seen));
                    // The count is formatted in the UI culture with a red marker after it. A count
                    // of zero clears the text and hides the button.
                    button.Content = unread > 0 ? unread.ToString(L.Culture) + " 🔴" : null;
                    button.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
                }
            }), TaskScheduler.Default);
    }

    // Událost hlášení ukáže upozornění a obnoví odznak.
    private static void HelpOnFeedbackEvent(IMainHost host, ServerEvent e)
    {
        // A new report and a reply to a report get different title and body texts. Clicking either
        // toast opens the report list.
        var isNew = ServerEventTexts.IsNewFeedback(e);
        ToastWindow.ShowInfo(host.Owner,
            isNew
                ? L.F("help.feedback.toast.newTitle", ("text", ServerEventTexts.Text(e)), ("from", e.FromName))
                : L.F("help.feedback.toast.replyTitle", ("from", e.FromName), ("name", e.NodeName)),
            isNew
                ? L.F("help.feedback.toast.newBody", ("name", e.NodeName))
                : e.Message ?? "",
            NodeVisuals.BrushOf(0x25, 0x63, 0xEB), () => HelpShowFeedbackList(host),
            20, "\uED15");
        // The status line uses a different wording for administrators, then the badge is recounted
        // from the server.
        host.SetStatus(L.F(host.IsAdmin ? "help.feedback.toast.statusAdmin" : "help.feedback.toast.statusMine", ("name", e.NodeName), ("message", e.Message), ("from", e.FromName)));
        HelpUpdateFeedbackStatus(host);
    }

    private static void HelpEditAvatar(IMainHost host)
    {
        // Editing needs a server connection and a logged-in user; otherwise nothing happens.
        if (host.Api is not { } api || host.Db.User is not { } user)
        {
            return;
        }
        // The display name falls back to the login. Avatars are reloaded only when the dialog
        // confirms a change.
        if (new AvatarWindow(api, user.Login, user.DisplayName ?? user.Login, AvatarStore.Of(user.Login))
            {
                Owner = WindowOwnership.ActiveWindow(host.Owner)
            }.ShowDialog() == true)
        {
            AvatarStore.Load(api, host.Owner);
        }
    }

    private static void HelpPickIcon(IMainHost host, ConnectionNode? node)
    {
        // With no node selected, the picker is not opened.
        if (node is null)
        {
            return;
        }

        string previewGlyph;
        System.Windows.Media.Brush previewColor;
        // The preview mirrors the node's default look: a building glyph for clients, an amber
        // folder glyph for folders, and the protocol glyph and colour for connections.
        if (node.IsClient)
        {
            previewGlyph = NodeVisuals.Glyph("building", "");
            previewColor = NodeVisuals.BrushOf(0x0D, 0x94, 0x88);
        }
        else
        {
            var present = node.IsFolder
                ? ("\uE8B7", (System.Windows.Media.Brush)NodeVisuals.BrushOf(0xD9, 0x9A, 0x06))
                : NodeVisuals.ForProtocol(node.Settings.Protocol);
            previewGlyph = present.Item1;
            previewColor = present.Item2;
        }

        var window = new IconPickerWindow(node.Name, node.Settings.Icon, node.Settings.IconColor, previewGlyph, previewColor)
        {
            Owner = WindowOwnership.ActiveWindow(host.Owner)
        };
        // Cancelling leaves the icon settings untouched and saves nothing.
        if (window.ShowDialog() != true)
        {
            return;
        }
        // Both the icon and its colour are overwritten with the picker's choice, then the node is
        // persisted through the host.
        node.Settings.Icon = window.SelectedIcon;
        node.Settings.IconColor = window.SelectedColor;
        host.SaveNode(node);
    }

    // MARK: Rozsah registrů

    // Rozsah importu: klient složky, ve které uzel leží (nebo samotné složky), jinak ta složka.
    public static ConnectionNode? ImportScope(IMainHost host, ConnectionNode? node)
    {
        if (node is null)
        {
            return null;
        }
        // A folder is its own scope. Any other node uses its effective parent.
        var scope = node.IsFolder ? node : host.Tree.Get(host.Tree.EffectiveParentId(node));
        // The scope widens to the client owning that folder; if there is no client, the folder
        // itself is used. A missing parent gives null.
        return scope is null ? null : host.Tree.ClientOf(scope) ?? scope;
    }

    // MARK: Znalostní báze

    // Proč znalostní bázi pro uzel nelze otevřít; null, když lze.
    public static string? KnowledgeDenied(IMainHost host, ConnectionNode? node)
    {
        // A client node stands for itself, and any other node uses its client. With no node, or no
        // client above it, the user is asked to select a client.
        var client = node is null ? null : node.IsClient ? node : host.Tree.ClientOf(node);
        if (client is null)
        {
            return L.T("knowledge.feature.selectClient");
        }
        // Access to either the client or the node itself is enough. The node cannot be null here,
        // because a non-null client requires a node.
        return host.Access.HasAccess(client) || host.Access.HasAccess(node!)
            ? null
            : L.T("knowledge.feature.noAccess");
    }

    // Otevře znalostní bázi pro uzel, případně rovnou článek.
    public static void OpenKnowledge(IMainHost host, ConnectionNode? node, string? articleId = null) =>
        Open("knowledge.base", new FeatureContext(host, node, articleId));

    // Při otevření uzlu upozorní na články jeho klienta, nejvýš jednou za KnowledgeHintInterval.
    private static async Task ShowKnowledgeHintAsync(IMainHost host, ConnectionNode node)
    {
        try
        {
            var shown = KnowledgeHintShown;
            // Hints are throttled per node id. If this node was hinted within
            // KnowledgeHintInterval, nothing is loaded.
            if (shown.TryGetValue(node.Id, out var staleSince) &&
                DateTime.UtcNow - staleSince < KnowledgeHintInterval)
            {
                return;
            }

            var articles = await KnowledgeIndex.GetAsync(host);
            var hits = KbScope.For(articles, host.Tree, node);
            // The time is recorded only after a hint is actually shown, so a node with no matching
            // articles or no client is checked again on every open.
            if (hits.Count == 0 || host.Tree.ClientOf(node) is not { } client)
            {
                return;
            }
            shown[node.Id] = DateTime.UtcNow;

            var specific = KbScope.SpecificCount(articles, host.Tree, node);
            // If some articles target this exact node, the text names the node and that count as
            // well as the client total.
            var lead = specific > 0
                ? L.N("knowledge.hint.textSpecific", hits.Count, ("client", client.Name), ("specific", specific), ("node", node.Name))
                : L.N("knowledge.hint.text", hits.Count, ("client", client.Name));
            // Articles tied to a node come first, then the newest by UpdatedAt compared as plain
            // strings. At most three titles are listed.
            var names = string.Join("\n", hits.OrderByDescending(a => a.NodeId is not null)
                .ThenByDescending(a => a.UpdatedAt, StringComparer.Ordinal).Take(3).Select(a => "• " + a.Title));
            ToastWindow.ShowInfo(host.Owner, L.T("knowledge.hint.title"),
                lead + "\n" + names + "\n\n" + L.T("knowledge.hint.click"),
                null, () => OpenKnowledge(host, node), 12, "\uE82D");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
        }
    }

    // MARK: Registry

    public static bool RegistriesAvailableNow =>
        _registryHost?.Api is { } api && Versions.ServerSupports62(api.LastInfo?.Version);

    /// <summary>
    /// The number of open reviews found by the last CheckMyReviewsAsync run. It stays 0 until that
    /// run succeeds.
    /// </summary>
    public static int MyPendingReviews => _myPendingReviews;

    // Spočítá moje otevřené žádosti o přístup a upozorní na ně.
    private static async Task CheckMyReviewsAsync(IMainHost host, IRegistryApi api)
    {
        try
        {
            // The registry call runs on a pool thread, with a null filter and true as its two
            // arguments.
            var reviews = await Task.Run(() => api.GetAccessReviews(null, true));
            var open = reviews.Where(r => r.State == AccessReviewState.Open).ToList();
            // The count is updated even when it is zero, so MyPendingReviews falls back to 0 once
            // reviews are closed.
            _myPendingReviews = open.Count;
            if (open.Count > 0)
            {
                // Clicking the toast opens the first open review in the list.
                ToastWindow.ShowInfo(host.Owner, L.T("certs.review.ui.title"),
                    L.N("certs.review.ui.toast", open.Count),
                    NodeVisuals.BrushOf(0x25, 0x63, 0xEB), () => OpenAccessReviews(host, open[0].Id, null),
                    20, "\uE9D5");
            }
        }
        catch (Exception error) when (RegistryText.IsExpected(error) || ApiErrors.IsUnknownMethod(error))
        {
        }
    }

    // Uzly, ke kterým má uživatel přístup, s cestou přes klienta, seřazené podle jména.
    private static List<RegistryNodeChoice> RegistryNodes(IMainHost host, bool clientsOnly = false)
    {
        // Only nodes the user can access are listed. Clients are always included, connections only
        // when clientsOnly is false, and folders never.
        var choices = new List<RegistryNodeChoice>();
        foreach (var node in host.Tree.Nodes.Values.Where(n =>
                     host.Access.HasAccess(n) && (n.IsClient || !clientsOnly && n.Kind == NodeKind.Connection)))
        {
            var client = node.IsClient ? null : host.Tree.ClientOf(node);
            // Non-client nodes are shown as "Client › Node". A node without a client is shown by
            // its own name.
            choices.Add(new RegistryNodeChoice(node.Id, client is null ? node.Name : client.Name + " › " + node.Name));
        }
        // The list is sorted by display name, case-insensitive, in the current culture.
        return choices.OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Tells the user why registries are unavailable: there is no server connection, or the server
    /// version is too old. It returns true only when neither applies.
    /// </summary>
    private static bool RegistryReady(IMainHost host, string title)
    {
        if (host.Api is null)
        {
            Dialogs.Info(host.Owner, L.T("certs.ui.needsServer"), title);
            return false;
        }
        if (!Versions.ServerSupports62(host.Api.LastInfo?.Version))
        {
            Dialogs.Info(host.Owner, L.T("certs.ui.serverTooOld"), title);
            return false;
        }
        return true;
    }
}
