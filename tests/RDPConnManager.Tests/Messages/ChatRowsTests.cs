using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Tests.Messages;

public class ChatRowsTests
{
    /// <summary>
    /// The id doubles as the minute of SentAt, so ids keep messages in time order; only
    /// single-digit ids make a valid time.
    /// </summary>
    private static UserMessage M(string id, string from, string? readAt = null) =>
        new() { Id = id, FromUserId = from, SentAt = "2026-12-13T10:0" + id + ":00Z", ReadAt = readAt };

    [Fact]
    public void ReceiptsMarkTheLastOwnMessagesOnlyWhileTheOtherPersonHasNotAnswered()
    {
        // Read up to the second, the third still unread: seen on 1, sent on 2.
        Assert.Equal((2, 1), ChatThreadViewModel.ReceiptPositions([M("0", "me"), M("1", "me", "x"), M("2", "me")], "me"));
        // All read: no sent marker.
        Assert.Equal((-1, 1), ChatThreadViewModel.ReceiptPositions([M("0", "me", "x"), M("1", "me", "x")], "me"));
        // The other person wrote last: no markers at all.
        Assert.Equal((-1, -1), ChatThreadViewModel.ReceiptPositions([M("0", "me", "x"), M("1", "you")], "me"));
    }

    [Fact]
    public void LatestPageKeepsOlderLoadedMessagesAndReplacesTheRest()
    {
        List<UserMessage> current = [M("1", "a"), M("2", "a"), M("3", "a")];
        // Messages older than the page stay; those the full page covers are replaced by the page's
        // copies.
        var merged = ChatThreadViewModel.MergeLatest(current, [M("2", "a"), M("3", "a"), M("4", "a")], limit: 3);
        Assert.Equal(["1", "2", "3", "4"], merged.Select(m => m.Id));
        // A short page is the whole conversation.
        Assert.Equal(["4"], ChatThreadViewModel.MergeLatest(current, [M("4", "a")], limit: 3).Select(m => m.Id));
    }

    [Fact]
    public void ASkinToneStaysWithItsEmojiAndIsNotCountedAsAnother()
    {
        // The tone modifier joins the preceding emoji's segment, which holds the base emoji alone.
        Assert.Equal([new EmojiSegment("\U0001F44D", true), new EmojiSegment(" ok", false)], EmojiCatalog.Segments("\U0001F44D\U0001F3FD ok"));
        // Three toned emoji count as three emoji, so the text is emoji-only.
        Assert.True(EmojiCatalog.IsEmojiOnly("\U0001F44D\U0001F3FD\U0001F44D\U0001F3FD\U0001F44D\U0001F3FD"));
    }

    [Fact]
    public async Task ProfileSaveWaitsForTheStoredProfileSoItIsNotErased()
    {
        var (api, server) = ChannelTests.SignedIn();
        server.Methods["GetMyProfile"] = _ => FakeApiServer.Ok(new MyProfile { Email = "jan@example.org" });
        string? savedEmail = null;
        server.Methods["SaveMyProfile"] = args =>
        {
            savedEmail = args.GetProperty("profile").Deserialize<MyProfile>(ApiCrypto.Json)!.Email;
            return FakeApiServer.Ok(null);
        };
        var vm = new MyProfileViewModel(api, isAdmin: false);

        // Save pressed before the profile has loaded writes nothing.
        await vm.SaveCommand.ExecuteAsync();
        // A save before the load would send an empty profile and erase stored fields, so it sends
        // nothing.
        Assert.DoesNotContain("SaveMyProfile", server.Calls);

        vm.OnLoaded();
        // Waits up to about 20 seconds for the load to finish.
        for (var i = 0; vm.IsLoading && i < 2000; i++) await Task.Delay(10);
        await vm.SaveCommand.ExecuteAsync();
        Assert.Equal("jan@example.org", savedEmail);
    }
}
