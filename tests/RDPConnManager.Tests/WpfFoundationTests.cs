using RDPConnManager.Link;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Tests;

public class WpfFoundationTests
{
    [Fact]
    public void RelayCommandRefreshRequeriesCanExecute()
    {
        var allowed = false;
        var ran = 0;
        var command = new RelayCommand(() => ran++, () => allowed);
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        command.CanExecuteChanged += handler;

        command.Execute(null);
        allowed = true;
        RelayCommand.Refresh();
        command.Execute(null);
        command.CanExecuteChanged -= handler;
        RelayCommand.Refresh();

        Assert.Equal(1, ran);
        Assert.Equal(1, raised);
        Assert.True(command.CanExecute(null));
    }

    [Fact]
    public void TypedRelayCommandConvertsXamlParameters()
    {
        var seen = new List<int>();
        var command = new RelayCommand<int>(seen.Add, i => i > 0);

        command.Execute("2");
        command.Execute(0);

        Assert.Equal([2], seen);
        Assert.False(command.CanExecute("0"));
    }

    [Fact]
    public async Task AsyncRelayCommandBlocksWhileRunningAndReportsErrors()
    {
        var gate = new TaskCompletionSource();
        Exception? reported = null;
        var command = new AsyncRelayCommand(async () =>
        {
            await gate.Task;
            throw new InvalidOperationException("boom");
        }, onError: ex => reported = ex);

        var run = command.ExecuteAsync();
        Assert.True(command.IsRunning);
        Assert.False(command.CanExecute(null));
        gate.SetResult();
        await run;

        Assert.False(command.IsRunning);
        Assert.True(command.CanExecute(null));
        Assert.Equal("boom", reported?.Message);
    }

    [Fact]
    public void InfoBarStateShowsReplacesAndCloses()
    {
        var info = new InfoBarState();
        var changed = new List<string?>();
        info.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        info.Show(InfoBarSeverity.Error, "Title", "first");
        info.Show(InfoBarSeverity.Success, "second");
        Assert.True(info.IsOpen);
        Assert.Equal(InfoBarSeverity.Success, info.Severity);
        Assert.Null(info.Title);
        Assert.Equal("second", info.Message);

        info.Close();
        Assert.False(info.IsOpen);
        Assert.Contains(nameof(InfoBarState.IsOpen), changed);
    }

    [Fact]
    public void AppLinksRoundTripAndForeignLinksAreRefused()
    {
        Assert.Equal(("connect", "node 1/a"), AppLink.Parse(AppLink.ConnectLink("node 1/a")));
        Assert.Equal("client", AppLink.Parse(AppLink.ClientLink("c1"))?.Verb);
        Assert.Equal(AppLink.NodeLink("x"), AppLink.FromArgs(["--flag", AppLink.NodeLink("x")]));
        Assert.Null(AppLink.Parse("https://connect/1"));
        Assert.Null(AppLink.Parse(AppLink.Scheme + "://connect/"));
        Assert.Null(AppLink.FromArgs(["plain"]));
    }
}
