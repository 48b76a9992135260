using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

/// <summary>Team-vyn (VP37): alla personer i ett eget fönster.
/// Visa profil/Chatta delegeras till huvudfönstret via callbacks.</summary>
public partial class TeamWindow : Window
{
    private readonly TeamViewModel _vm;

    public TeamWindow(ApiConnectionStore api, string myId, Action<string> openChat, Action editProfile)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new TeamViewModel(api, myId, openChat, editProfile));
        Loaded += (_, _) => SearchBox.Focus();
    }

    /// <summary>Visa profil-panelen för en person (från #namn i chatten).</summary>
    public void ShowPerson(string userId)
    {
        // Before Load the cards may not be filled yet, so the id is parked for the view model to
        // select once loaded.
        if (IsLoaded)
            _vm.Selected = _vm.Cards.FirstOrDefault(c => c.Id == userId) ?? _vm.Selected;
        else
            _vm.ShowOnLoad = userId;
    }

    /// <summary>
    /// Fire-and-forget: the caller does not wait, and exceptions are not observed here.
    /// </summary>
    public void RefreshFromServer() => _ = _vm.RefreshAsync();
}
