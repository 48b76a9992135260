namespace SqlManager.Tests;

public class DeadlockHistoryTests
{
    /// <summary>
    /// Each process holds a key lock the other is waiting on; p2 is the victim.
    /// </summary>
    private const string Event = """
        <event name="xml_deadlock_report" timestamp="2024-03-01T10:00:00.000Z">
          <data name="xml_report"><value>
          <deadlock>
            <victim-list><victimProcess id="p2" /></victim-list>
            <process-list>
              <process id="p1" spid="51" hostname="PC1" loginname="anna" currentdbname="ERP" isolationlevel="serializable (4)" waitresource="KEY: 5:1 (a)" lockMode="X">
                <executionStack><frame procname="ERP.dbo.SaveOrder" line="12" /></executionStack>
                <inputbuf>
                  EXEC dbo.SaveOrder 1
                </inputbuf>
              </process>
              <process id="p2" spid="52" hostname="PC2" loginname="jan" currentdbname="ERP" isolationlevel="read committed (2)" waitresource="KEY: 5:2 (b)" lockMode="X">
                <inputbuf>UPDATE dbo.Orders SET Qty = 1</inputbuf>
              </process>
            </process-list>
            <resource-list>
              <keylock objectname="ERP.dbo.Orders" indexname="PK_Orders" mode="X">
                <owner-list><owner id="p2" mode="X" /></owner-list>
                <waiter-list><waiter id="p1" mode="X" requestType="wait" /></waiter-list>
              </keylock>
              <keylock objectname="ERP.dbo.OrderLines" indexname="PK_OrderLines" mode="X">
                <owner-list><owner id="p1" mode="X" /></owner-list>
                <waiter-list><waiter id="p2" mode="X" requestType="wait" /></waiter-list>
              </keylock>
            </resource-list>
          </deadlock>
          </value></data>
        </event>
        """;

    [Fact]
    public void ReportIsParsedIntoProcessesResourcesAndVictim()
    {
        var rep = DeadlockHistory.Parse(Event)!;

        // The timestamp is UTC; Time may be local, so it is compared in UTC.
        Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc), rep.Time.ToUniversalTime());
        // Letters follow the order of the process list.
        Assert.Equal(["A", "B"], rep.Processes.Select(p => p.Letter));
        Assert.Equal("p2", rep.Victim!.Id);
        // The numeric suffix of the isolation level is dropped, and the input buffer is trimmed.
        Assert.Equal("serializable", rep.Processes[0].Isolation);
        Assert.Equal("EXEC dbo.SaveOrder 1", rep.Processes[0].InputBuf);
        // The database prefix is stripped from procedure and table names.
        Assert.Equal(new DlFrame("dbo.SaveOrder", 12), rep.Processes[0].Frames[0]);
        Assert.Equal(["dbo.Orders", "dbo.OrderLines"], rep.Tables);
        Assert.Equal("ERP", rep.Resources[0].Database);
    }

    [Fact]
    public void StoryNamesWhoHeldAndWaitedAndAdviceFollowsTheLocks()
    {
        var rep = DeadlockHistory.Parse(Event)!;

        var story = DeadlockHistory.Story(rep);
        Assert.Contains("trzymaną przez: proces B", story[0]);
        Assert.Contains("proces B", story[^1]);
        var advice = DeadlockHistory.Advice(rep);
        // The SERIALIZABLE advice comes from p1's isolation level. The lock-order advice comes
        // from each waiting on the other's table.
        Assert.Contains(advice, a => a.Contains("SERIALIZABLE"));
        Assert.Contains(advice, a => a.Contains("odwrotnej kolejności"));
        Assert.StartsWith("<deadlock-list>", DeadlockHistory.ToXdl(rep));
    }

    [Fact]
    public void TextWithoutDeadlockGivesNoReport()
        => Assert.Null(DeadlockHistory.Parse("<event name=\"other\"><data /></event>"));
}
