/*
 * Wraps one directory person as a selectable row in the call picker; the owner tracks how many
 * rows are selected and how many slots are left.
 */
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.ViewModels.Calls;

public sealed class CallCandidate : ObservableObject
{
    private readonly CallPickerViewModel _owner;
    private bool _isSelected;

    public CallCandidate(CallPickerViewModel owner, DirectoryEntry person, bool inCall)
    {
        _owner = owner;
        Person = person;
        InCall = inCall;
    }

    public DirectoryEntry Person { get; }
    public string Id => Person.Id;
    public string Login => Person.Login;
    public string Name => Person.Name;
    public PresenceStatus Status => Person.Status;
    public string Detail => InCall ? L.T("calls.picker.inCall")
        : ContactsViewModel.DetailOf(Person, DateTime.Now);
    public bool InCall { get; }
    /// <summary>
    /// Enabled for people not already in the call, while slots remain or this row is selected so it
    /// can be unticked; with Left 2 and 2 picked, unselected rows are disabled.
    /// </summary>
    public bool IsEnabled => !InCall && (_isSelected || _owner.SelectedCount < _owner.Left);
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // A refused selection re-raises IsSelected so a bound checkbox returns to false.
            if (value && !IsEnabled) { OnPropertyChanged(nameof(IsSelected)); return; }
            if (Set(ref _isSelected, value)) _owner.SelectionChanged();
        }
    }

    internal void RefreshEnabled() => OnPropertyChanged(nameof(IsEnabled));
}
