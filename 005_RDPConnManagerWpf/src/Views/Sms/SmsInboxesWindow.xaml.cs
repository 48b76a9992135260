/*
 * Hosts the SMS inbox list and the editor for the selected inbox as an admin page, passing page
 * activation and leave checks to the view model.
 */
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.ViewModels.Sms;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.Views.Sms;

/// <summary>Ventana de buzones SMS: lista de buzones y editor del buzon seleccionado.</summary>
public partial class SmsInboxesWindow : AdminWindow
{
    private readonly SmsInboxesViewModel _vm;

    public SmsInboxesWindow(ISmsApi api, IEnumerable<SmsInboxesViewModel.Choice> clients, string? selectId = null)
    {
        InitializeComponent();
        _vm = AdminUi.Bind(this, Root, new SmsInboxesViewModel(api, clients, null, selectId));
        // Replays the editor's entrance animation each time the view model shows an inbox.
        _vm.InboxShown += () => Motion.PlayEntrance(Editor, 8);
        List.SelectionChanged += (_, _) =>
        {
            // Scrolls the newly selected inbox into view. A cleared selection is skipped.
            if (List.SelectedItem is not null) List.ScrollIntoView(List.SelectedItem);
        };
    }

    public SmsInboxesViewModel Model { get { return _vm; } }

    public override void PageActivated()
    {
        _vm.PageActivated();
    }

    public override bool CanLeave()
    {
        return _vm.CanLeave();
    }
}
