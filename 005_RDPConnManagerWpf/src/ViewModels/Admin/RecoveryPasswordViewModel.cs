/*
 * Checks a recovery password entry: each change to Password, Repeat or Saved reruns Update, which
 * recomputes the length and match hints, their tones and CanOk. OK is allowed only when the
 * password has at least 12 characters, the repeat matches exactly and Saved is true. The command
 * then closes the window with true. The replace flag only picks the title and adds extra info
 * text.
 */
using System.Windows.Input;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Nové / zmenené heslo na záchranu: minimálna dĺžka (12), zhoda s opakovaním a potvrdenie uloženia.
/// </summary>
public sealed class RecoveryPasswordViewModel : WindowViewModel
{
    private const int MinLength = 12;

    private string _password = "";
    private string _repeat = "";
    private bool _saved;

    private string _lengthText = "";
    private string _matchText = "";
    private Tone _lengthTone;
    private Tone _matchTone;
    private bool _canOk;

    public RecoveryPasswordViewModel(bool replace)
    {
        Title = replace
            ? L.T("admin.recoveryPassword.titleChange")
            : L.T("admin.recoveryPassword.titleSet");
        InfoText =
            L.T("admin.recoveryPassword.info")
            + (replace ? "\n\n" + L.T("admin.recoveryPassword.infoReplace") : "");
        // The command's can-execute reads CanOk, which Update keeps current.
        OkCommand = new RelayCommand(() =>
        {
            RequestClose(true);
            return;
        }, () =>
        {
            return CanOk;
        });
        // Runs once up front so the hints and CanOk match the empty input: Muted length tone and
        // OK disabled.
        Update();
    }

    public string Title
    {
        get;
    }

    public string InfoText
    {
        get;
    }

    public string Password
    {
        get => _password;
        set
        {
            // Null becomes empty, and Update runs only when the value actually changed.
            if (Set(ref _password, value ?? ""))
            {
                Update();
            }
        }
    }

    public string Repeat
    {
        get => _repeat;
        set
        {
            if (Set(ref _repeat, value ?? ""))
            {
                Update();
            }
        }
    }

    public bool Saved
    {
        get => _saved;
        set
        {
            if (Set(ref _saved, value))
            {
                Update();
            }
        }
    }

    public string LengthText
    {
        get => _lengthText;
        private set => Set(ref _lengthText, value);
    }

    public Tone LengthTone
    {
        get => _lengthTone;
        private set => Set(ref _lengthTone, value);
    }

    public string MatchText
    {
        get => _matchText;
        private set => Set(ref _matchText, value);
    }

    public Tone MatchTone
    {
        get => _matchTone;
        private set => Set(ref _matchTone, value);
    }

    public bool CanOk
    {
        get => _canOk;
        private set => Set(ref _canOk, value);
    }

    public ICommand OkCommand
    {
        get;
    }

    private void Update()
    {
        // Length counts UTF-16 code units, not visible characters.
        var count = _password.Length;
        LengthText = count >= MinLength
            ? L.N("admin.recoveryPassword.length", count)
            : L.N("admin.recoveryPassword.lengthShort", count, ("min", MinLength));
        // Example: 0 characters gives Muted, 11 gives Warning and 12 gives Success.
        LengthTone = count == 0 ? Tone.Muted : count >= MinLength ? Tone.Success : Tone.Warning;

        // An empty repeat never matches, even if the password is also empty. The == comparison is
        // ordinal and case-sensitive.
        var match = _repeat.Length > 0 && _password == _repeat;
        MatchText = _repeat.Length == 0 ? "" : match ? L.T("admin.recoveryPassword.match") : L.T("admin.recoveryPassword.mismatch");
        // The tone is Error whenever there is no match, including when the repeat is empty and
        // MatchText is blank.
        MatchTone = match ? Tone.Success : Tone.Error;

        // All three conditions are required, so unchecking Saved disables OK again.
        CanOk = _saved && count >= MinLength && match;
    }
}
