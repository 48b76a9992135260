using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Knowledge;

namespace RDPConnManager.Tests.Knowledge;

/// <summary>The knowledge base's shared article index, which the knowledge window and the hints read.</summary>
public class KnowledgeIndexTests
{
    [Fact]
    public async Task TheIndexIsAskedOnceWhileFreshAgainAfterInvalidationAndNeverAgainOfAServerWithoutIt()
    {
        var (store, server) = ChannelTests.SignedIn();
        server.Methods["GetKbIndex"] = _ => FakeApiServer.Ok(new[] { new KbArticle { Title = "VPN" } });
        int Asked(FakeApiServer s) => s.Calls.Count(c => c == "GetKbIndex");

        Assert.Equal("VPN", (await KnowledgeIndex.GetAsync(store)).Single().Title);
        await KnowledgeIndex.GetAsync(store);
        Assert.Equal(1, Asked(server));

        KnowledgeIndex.Invalidate();
        // A stale index stays on show until the next read has reloaded it.
        Assert.Single(KnowledgeIndex.Cached(store));
        await KnowledgeIndex.GetAsync(store);
        Assert.Equal(2, Asked(server));

        var (older, olderServer) = ChannelTests.SignedIn();
        Assert.Empty(await KnowledgeIndex.GetAsync(older));
        Assert.Empty(KnowledgeIndex.Cached(store));
        KnowledgeIndex.Invalidate();
        Assert.Empty(await KnowledgeIndex.GetAsync(older));
        Assert.Equal(1, Asked(olderServer));
    }
}
