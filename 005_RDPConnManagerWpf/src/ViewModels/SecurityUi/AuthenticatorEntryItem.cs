using System.Windows.Input;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>One entry row of the authenticator list: the entry, its revealed code with the
/// countdown, and the row verbs, which hand the row back to the list's view model.</summary>
public sealed class AuthenticatorEntryItem : ObservableObject
{
  private readonly AuthenticatorListViewModel _owner;
  private bool _isSelected;
  private bool _busy;
  private bool _showing;
  private bool _copied;
  private string _codeText = "";
  private double _secondsLeft;
  private int _period;

  public AuthenticatorEntryItem(AuthenticatorListViewModel owner, AuthenticatorEntry entry, bool showClient)
  {
    _owner = owner;
    Entry = entry;
    _period = entry.Period;
    ClientText = showClient && !entry.IsPersonal ? entry.NodeName : null;
    ShowCommand = new RelayCommand(() => _owner.ShowCode(this), () => Entry.CanGenerate);
    CopyCommand = new RelayCommand(() => { if (_showing) _owner.CopyFromRow(this); else _owner.ShowCode(this); },
                                   () => Entry.CanGenerate);
    RevealCommand = new RelayCommand(() => _owner.RevealFromMenu(this), () => Entry.CanGenerate);
    EditCommand = new RelayCommand(() => _owner.EditRow(this), () => Entry.CanEdit);
    DeleteCommand = new RelayCommand(() => _owner.DeleteRow(this), () => Entry.CanEdit);
  }

  public AuthenticatorEntry Entry { get; }
  public string Name => Entry.Name;
  /// <summary>Issuer and account, joined; empty when neither is known.</summary>
  public string Detail => string.Join(" · ", new[] { Entry.Issuer, Entry.Account }.Where(s => !string.IsNullOrWhiteSpace(s)));
  /// <summary>The client shown on the row of a scoped list; null when the group header says it.</summary>
  public string? ClientText { get; }
  public bool HasClient => ClientText is not null;

  public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

  /// <summary>A code is being fetched for this row.</summary>
  public bool Busy { get => _busy; set => Set(ref _busy, value); }

  /// <summary>Until when the row marks its code as copied.</summary>
  public DateTime Flash { get; set; }

  /// <summary>The row has a live code on screen.</summary>
  public bool Showing { get => _showing; private set => Set(ref _showing, value); }
  public bool Copied { get => _copied; private set => Set(ref _copied, value); }
  /// <summary>The code in two halves ("123 456"), as the user reads it out.</summary>
  public string CodeText { get => _codeText; private set => Set(ref _codeText, value); }
  public double SecondsLeft { get => _secondsLeft; private set => Set(ref _secondsLeft, value); }
  public int Period { get => _period; private set => Set(ref _period, value); }

  public ICommand ShowCommand { get; }
  public ICommand CopyCommand { get; }
  public ICommand RevealCommand { get; }
  public ICommand EditCommand { get; }
  public ICommand DeleteCommand { get; }

  /// <summary>Shows <paramref name="code"/> until <paramref name="expires"/>; null (or an expired
  /// code) closes the row's code.</summary>
  public void Update(AuthenticatorCode? code, DateTime expires)
  {
    var now = DateTime.UtcNow;
    var left = code is null ? 0 : (expires - now).TotalSeconds;
    Showing = code is not null && left > 0;
    CodeText = Showing ? Views.SecurityUi.OtpUi.Group(code!.Code) : "";
    SecondsLeft = Math.Max(0, left);
    if (code is not null) Period = code.Period;
    Copied = Showing && Flash > now;
  }
}
