using RDPConnManager.Localization;
using RDPConnManager.Wpf.ViewModels.Help;

namespace RDPConnManager.Tests;

public class WpfHelpTests
{
    [Fact]
    public void SydanorTipsFollowInTurnAndAButtonClosesBeforeItsWindowOpens()
    {
        // steps records the order in which the close and the window callbacks run.
        var steps = new List<string>();
        var vm = new SydanorHelpViewModel(() => steps.Add("tutorial"), () => steps.Add("shortcuts"), () => steps.Add("manual"));
        vm.CloseRequested += _ => steps.Add("close");
        var shown = 0;
        vm.TipShown += () => shown++;
        Assert.False(vm.IsTip);

        var seen = new List<string>();
        // Nine presses cover the eight tips and wrap to the first; each press raises TipShown.
        for (var i = 0; i < 9; i++)
        {
            vm.TipCommand.Execute(null);
            seen.Add(vm.BubbleText);
        }
        Assert.True(vm.IsTip);
        Assert.Equal(9, shown);
        // Eight tips, then the first one again.
        Assert.Equal(8, seen.Take(8).Distinct().Count());
        Assert.Equal(seen[0], seen[8]);
        // A text starting with the key prefix would be a key shown untranslated.
        Assert.DoesNotContain(seen, text => text.StartsWith("help.sydanor", StringComparison.Ordinal));

        vm.ManualCommand.Execute(null);
        // The bubble closes before the manual's window is opened.
        Assert.Equal(["close", "manual"], steps);
    }

    [Fact]
    public void RequestToastSendsTheTrimmedNoteOrTheAnswersOwnMessage()
    {
        var sent = new List<(bool, string?)>();
        var closes = 0;
        RequestToastViewModel Toast()
        {
            var vm = new RequestToastViewModel("t", "b", (accepted, note) => sent.Add((accepted, note)));
            vm.CloseRequested += _ => closes++;
            return vm;
        }

        var blank = Toast();
        // A reply that is blank after trimming makes a refusal send the localized refuse message
        // instead.
        blank.Reply = "   ";
        blank.RefuseCommand.Execute(null);
        var noted = Toast();
        noted.Reply = "  be right there ";
        noted.AcceptCommand.Execute(null);
        // Closing alone answers nothing.
        Toast().CloseCommand.Execute(null);

        Assert.Equal([(false, L.T("help.request.refuseMessage")), (true, "be right there")], sent);
        // All three toasts close, but only the two that were answered send anything.
        Assert.Equal(3, closes);
    }
}
