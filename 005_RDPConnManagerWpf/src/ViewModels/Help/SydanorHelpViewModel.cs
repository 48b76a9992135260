using System.Windows.Input;

namespace RDPConnManager.Wpf.ViewModels.Help;

/// <summary>The bubble in the Sydanor window: a tip from the list or a random greeting, plus navigation buttons
/// (tutorial, keyboard shortcuts, user manual) that close the window and then run the callback given by the caller —
/// so the launched window doesn't end up modal above the closing one.</summary>
public sealed class SydanorHelpViewModel : WindowViewModel
{
    private static readonly string[] Tips =
    [
        "help.sydanor.tips.quickConnect", "help.sydanor.tips.mstsc", "help.sydanor.tips.favourites", "help.sydanor.tips.vpn", "help.sydanor.tips.recordings", "help.sydanor.tips.history", "help.sydanor.tips.manual", "help.sydanor.tips.account",
    ];

    private static readonly string[] Greetings =
    [
        "help.sydanor.greeting.help", "help.sydanor.greeting.fetch", "help.sydanor.greeting.duty", "help.sydanor.greeting.ready",
    ];

    /// <summary>
    /// This is static, so the tip position carries over between bubble windows in one process. Only
    /// the starting tip is random.
    /// </summary>
    private static int _tip = System.Random.Shared.Next(Tips.Length);
    private bool _isTip;
    /// <summary>
    /// Chosen once per window, so each opening may greet differently, while tips continue in
    /// sequence.
    /// </summary>
    private string _bubbleText = L.T(Greetings[System.Random.Shared.Next(Greetings.Length)]);

    public SydanorHelpViewModel(Action tutorial, Action shortcuts, Action manual)
    {
        TutorialCommand = new RelayCommand(() => CloseThen(tutorial));
        ShortcutsCommand = new RelayCommand(() => CloseThen(shortcuts));
        ManualCommand = new RelayCommand(() => CloseThen(manual));
        TipCommand = new RelayCommand(() =>
        {
            // The modulo keeps the index inside the array. Example: with 8 tips and _tip at 9,
            // Tips[1] is shown and _tip becomes 10.
            BubbleText = L.T(Tips[_tip++ % Tips.Length]);
            IsTip = true;
            // Raised after the text and mode are set, so handlers see the new tip.
            TipShown?.Invoke();
        });
    }

    /// <summary>A tip was shown in the bubble.</summary>
    public event Action? TipShown;

    public string BubbleText { get => _bubbleText; private set => Set(ref _bubbleText, value); }

    /// <summary>Is the bubble in "tip" mode or "chat" mode (a greeting)?</summary>
    public bool IsTip { get => _isTip; private set => Set(ref _isTip, value); }

    public ICommand TutorialCommand { get; }
    public ICommand ShortcutsCommand { get; }
    public ICommand ManualCommand { get; }

    /// <summary>Shows the next tip from the list.</summary>
    public ICommand TipCommand { get; }

    private void CloseThen(Action action)
    {
        // The order matters: closing first means the window opened by the callback is not left
        // modal above this one.
        RequestClose();
        action();
    }
}
