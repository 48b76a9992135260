using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.SecurityUi;

namespace RDPConnManager.Wpf.Views.SecurityUi;

public partial class AuthenticatorListView : UserControl
{
    private readonly AuthenticatorListViewModel _vm;

    // ── Construction ────────────────────────────────────────────────────────

    public AuthenticatorListView(ApiConnectionStore api,
        Func<IReadOnlyList<(string Id, string Name)>> places, bool isAdmin, string? scopeNodeId)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind<AuthenticatorListViewModel>(this,
            new AuthenticatorListViewModel(api, places, isAdmin, scopeNodeId));

        // A scoped list has no add menu, so AddMenuRequested below finds no menu and does nothing.
        if (_vm.IsScoped) AddButton.ContextMenu = null;
        _vm.AddMenuRequested += () =>
        {
            var menu = AddButton.ContextMenu;
            if (menu is null) return;
            menu.PlacementTarget = AddButton;
            menu.IsOpen = true;
        };

        _vm.EmptyShown += () => Controls.Motion.PlayEntrance(Empty, 8d);

        // The countdown timer runs only while the control is loaded; Unloaded stops it so a
        // removed view keeps no ticking timer.
        Loaded += (_, _) => _vm.StartTimer();
        Unloaded += (_, _) => _vm.StopTimer();
        // Visibility is passed on separately because a loaded view can still be hidden.
        IsVisibleChanged += (_, e) => _vm.IsViewVisible = e.NewValue is true;

        // ── Gestures ────────────────────────────────────────────────────────
        SearchBox.PreviewKeyDown += SearchBox_PreviewKeyDown;
        Rows.MouseLeftButtonDown += Rows_MouseLeftButtonDown;
        Rows.MouseLeftButtonUp += Rows_MouseLeftButtonUp;
        Rows.MouseRightButtonDown += Rows_MouseRightButtonDown;
        Rows.KeyDown += Rows_KeyDown;
    }

    internal void ShowEntries(List<AuthenticatorEntry> entries,
        Dictionary<string, AuthenticatorCode>? codes = null) => _vm.ShowEntries(entries, codes);

    internal void PreviewCopied(string entryId) => _vm.PreviewCopied(entryId);

    public void Reload() => _vm.Reload();

    // ── Hit-testing ─────────────────────────────────────────────────────────
    // Rows-level handlers work off these: the click/key target is translated
    // into a row and an action instead of wiring per-button handlers.

    private static AuthenticatorEntryItem? RowOf(object? source)
        => (source as FrameworkElement)?.DataContext as AuthenticatorEntryItem
        ?? (source as FrameworkContentElement)?.DataContext as AuthenticatorEntryItem;

    /// <summary>Whether <paramref name="source"/> sits inside an element tagged <paramref name="tag"/>
    /// before reaching the card itself - so a click counts as landing on that part of the row.</summary>
    private static bool Within(object? source, string tag)
    {
        for (var el = source as DependencyObject; el is not null; el = ParentOf(el))
        {
            // The tag is checked before the card name, so a tag on the card element itself still
            // counts.
            if (el is FrameworkElement { Tag: string s } && s == tag) return true;
            // Stops at the row's card so a tag on an outer container never matches a click inside
            // a row.
            if (el is FrameworkElement { Name: "Card" }) return false;
        }
        return false;
    }

    /// <summary>Visual tree first, then logical: template parts live in the former while
    /// headers/footers hosting data-bound content live in the latter.</summary>
    private static DependencyObject? ParentOf(DependencyObject current)
        => current is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(current)
            : LogicalTreeHelper.GetParent(current);

    /// <summary>The template root of a row - the one element per entry that can take keyboard focus.</summary>
    private FrameworkElement? CardOf(AuthenticatorEntryItem row)
    {
        // Null while the row has no generated container, e.g. when it has been virtualised away;
        // callers then skip focusing.
        DependencyObject? container = Rows.ItemContainerGenerator.ContainerFromItem(row);
        return container is not null && VisualTreeHelper.GetChildrenCount(container) > 0
            ? VisualTreeHelper.GetChild(container, 0) as FrameworkElement
            : null;
    }

    // ── Mouse ───────────────────────────────────────────────────────────────

    private void Rows_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        AuthenticatorEntryItem? row = RowOf(e.OriginalSource);
        if (row is null) return;

        _vm.Select(row);
        // Focusing the card moves keyboard focus into the list, so Rows_KeyDown receives the
        // following arrow, Enter and Delete keys.
        CardOf(row)?.Focus();

        // Double-click opens the editor - but not when it happened on the
        // code, where it's presumably two single clicks aimed at copying.
        if (e.ClickCount == 2 && !Within(e.OriginalSource, "CodeArea"))
        {
            e.Handled = true;
            _vm.EditSelected();
        }
    }

    private void Rows_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        AuthenticatorEntryItem? row = RowOf(e.OriginalSource);
        // Copying happens on button-up and only over the digits, so a press that starts elsewhere
        // on the row just selects it.
        if (row is null || !Within(e.OriginalSource, "Digits")) return;

        e.Handled = true;
        row.CopyCommand.Execute(null);
    }

    private void Rows_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        AuthenticatorEntryItem? row = RowOf(e.OriginalSource);
        // Selecting on right-click makes a context menu act on the row under the pointer rather
        // than the earlier selection.
        if (row is not null) _vm.Select(row);
    }

    // ── Keyboard ────────────────────────────────────────────────────────────

    private void Rows_KeyDown(object sender, KeyEventArgs e)
    {
        AuthenticatorEntryItem? row = RowOf(e.OriginalSource);
        if (row is null) return;

        // Ctrl+C is matched only with Control alone held; Ctrl+Shift+C is not treated as copy.
        if (e.Key is Key.Enter or Key.Space || e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The key is left unhandled when Activate returns false, so it can still reach other
            // handlers.
            if (_vm.Activate(row)) e.Handled = true;
        }
        else if (e.Key == Key.Delete)
        {
            e.Handled = true;
            _vm.DeleteSelected();
        }
        else if (e.Key is Key.Up or Key.Down)
        {
            // Rows() is indexed in its current order; the arrows step through that order and stop
            // at either end without wrapping.
            List<AuthenticatorEntryItem> rows = _vm.Rows().ToList();
            int next = rows.IndexOf(row) + (e.Key == Key.Down ? 1 : -1);
            if (next >= 0 && next < rows.Count)
            {
                e.Handled = true;
                _vm.Select(rows[next]);
                FrameworkElement? card = CardOf(rows[next]);
                if (card is not null)
                {
                    card.Focus();
                    // Brings the newly focused card into view so arrow navigation keeps it on
                    // screen.
                    card.BringIntoView();
                }
            }
        }
    }

    // ── Search box ──────────────────────────────────────────────────────────

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Down moves focus into the list rather than the caret.
        if (e.Key == Key.Down)
        {
            AuthenticatorEntryItem? first = _vm.Rows().FirstOrDefault();
            // On an empty list Down stays unhandled and behaves as usual in the box.
            if (first is null) return;
            e.Handled = true;
            _vm.Select(first);
            CardOf(first)?.Focus();
        }
    }
}
