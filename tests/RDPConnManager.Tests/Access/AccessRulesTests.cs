using System.Text;
using RDPConnManager.Models;

namespace RDPConnManager.Tests.Access;

/// <summary>Who may read and edit knowledge articles, over the access an account loads from the store; and which attachments pass.</summary>
public sealed class AccessRulesTests : AccessTreeTest
{
    [Fact]
    public void ArticlesFollowTheClientOrAPinnedNodeThatStillSitsUnderIt()
    {
        var (ewa, tree) = SignIn("ewa");
        var pinned = new KbArticle { ClientId = _acme.Id, NodeId = _site.Id };
        var general = new KbArticle { ClientId = _acme.Id };
        var stale = new KbArticle { ClientId = _acme.Id, NodeId = _moved.Id };
        var notAClient = new KbArticle { ClientId = _site.Id, NodeId = _srv.Id };

        // Ewa can read only the article pinned to a node that is still under the client. An
        // article with no node fails, as does one whose node has moved away and one whose client
        // id belongs to a site.
        Assert.Equal([true, false, false, false], new[] { pinned, general, stale, notAClient }.Select(a => KbAccess.CanRead(ewa, tree, a)));
        Assert.Equal([true, false, false], new[] { _site.Id, null, _moved.Id }.Select(n => KbAccess.CanEdit(ewa, tree, _acme.Id, n)));

        var (ola, _) = SignIn("ola");
        Assert.False(KbAccess.CanEdit(ola, tree, _acme.Id, _site.Id));
        Assert.True(KbAccess.CanRead(AccessPolicy.Unrestricted, tree, general));
        Assert.True(KbAccess.CanEdit(AccessPolicy.Unrestricted, tree, _acme.Id, null));
    }

    [Fact]
    public void AttachmentsNeedAnAllowedExtensionAndContentThatBelongsToIt()
    {
        Assert.Equal([true, false, false, false], new[] { "Raport.PDF", "setup.exe", "noext", null }.Select(AttachmentPolicy.IsAllowed));

        Assert.True(AttachmentPolicy.ContentMatches("scan.pdf", "%PDF-1.7"u8));
        Assert.False(AttachmentPolicy.ContentMatches("scan.pdf", "PK\x03\x04"u8));
        Assert.True(AttachmentPolicy.ContentMatches("scan.TIFF", [0x4D, 0x4D, 0x00, 0x2A, 0x00]));
        Assert.False(AttachmentPolicy.ContentMatches("setup.exe", "MZ"u8));

        // Text files are judged by their content. A UTF-16 byte-order mark makes the zero bytes
        // acceptable. A NUL near the start fails, but one after 8192 letters passes, so only a
        // leading stretch is scanned.
        Assert.False(AttachmentPolicy.ContentMatches("notes.txt", "MZ"u8));
        Assert.True(AttachmentPolicy.ContentMatches("notes.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("ok")).ToArray()));
        Assert.False(AttachmentPolicy.ContentMatches("notes.txt", "a\0b"u8));
        Assert.True(AttachmentPolicy.ContentMatches("notes.log", Encoding.ASCII.GetBytes(new string('a', 8192) + "\0")));
    }
}
