using RDPConnManager.Data;

namespace RDPConnManager.Tests;

public class AuditChainTests
{
    [Fact]
    public void EntryHashChainsOnThePreviousHash()
    {
        // The first entry chains on an empty previous hash.
        var first = AuditChain.Entry("", "2026-01-01T00:00:00Z", "admin", "login", null, null);
        var second = AuditChain.Entry(first, "2026-01-01T00:01:00Z", "admin", "edit", "n1", "x");
        // Same fields as second but a different previous hash. The digest must differ, so an entry
        // cannot be moved onto another chain.
        var forged = AuditChain.Entry(new string('0', 64), "2026-01-01T00:01:00Z", "admin", "edit", "n1", "x");

        Assert.Equal(64, first.Length);
        Assert.NotEqual(second, forged);
        Assert.Equal(second, AuditChain.Entry(first, "2026-01-01T00:01:00Z", "admin", "edit", "n1", "x"));
    }
}
