namespace SqlManager.Tests;

public class ObjectVersionStoreTests
{
    [Fact]
    public void ScriptTargetsSkipCommentsStringsAndServerTriggersAndKeepDropLists()
    {
        // The commented ALTER and the DROP inside a string give no target. A DROP list yields one
        // target per name, and an unqualified name gets a null schema. The ON DATABASE trigger and
        // the #-named trigger give none.
        var targets = ObjectVersionStore.FindModuleTargets(
            "-- ALTER PROC dbo.Old\nALTER PROCEDURE [Sales].[Post] AS SELECT 'DROP VIEW dbo.X'\nGO\nDROP VIEW IF EXISTS dbo.A, B;\nDROP TRIGGER Audit ON DATABASE;\nCREATE TRIGGER #t ON dbo.T AFTER INSERT AS SELECT 1");

        Assert.Equal([("PROCEDURE", "Sales", "Post"), ("VIEW", "dbo", "A"), ("VIEW", null, "B")], targets.Select(t => (t.Kind, t.Schema, t.Name)));
    }

    [Fact]
    public void ChangedDefinitionsBecomeVersionsThatListNewestFirstAndRestoreAsCreateOrAlter()
    {
        // Settings.Folder is static, so a fresh temp folder keeps ListAll from picking up files of
        // other runs.
        ObjectVersionStore.Settings.Folder = Directory.CreateTempSubdirectory("sqlens-versions-").FullName;

        var before = ObjectVersionStore.Save("db01", "ERP", "", "Post", "procedure", "CREATE PROCEDURE dbo.Post AS\nSELECT 1", ObjectVersionStore.ReasonBefore);
        // This text differs from the saved one only by trailing spaces and CRLF endings. It counts
        // as unchanged, so Save returns null.
        var same = ObjectVersionStore.Save("db01", "ERP", "dbo", "Post", "procedure", "CREATE PROCEDURE dbo.Post AS  \r\nSELECT 1\r\n", ObjectVersionStore.ReasonAfter);
        var after = ObjectVersionStore.Save("db01", "ERP", "dbo", "Post", "procedure", "ALTER PROCEDURE dbo.Post AS\nSELECT 2", ObjectVersionStore.ReasonAfter);

        Assert.Null(same);
        var versions = ObjectVersionStore.ListAll();
        Assert.Equal([after!.FilePath, before!.FilePath], versions.Select(v => v.FilePath));
        // The empty schema given on save is read back as dbo, and the kind is upper-cased.
        Assert.Equal(("db01", "ERP", "dbo", "Post", "PROCEDURE", ObjectVersionStore.ReasonBefore),
            (versions[1].Server, versions[1].Database, versions[1].Schema, versions[1].Name, versions[1].Kind, versions[1].Reason));
        Assert.Equal("CREATE PROCEDURE dbo.Post AS" + Environment.NewLine + "SELECT 1", ObjectVersionStore.ReadDefinition(versions[1]));
        // The restore script turns the stored ALTER into CREATE OR ALTER, so it runs whether or
        // not the object exists.
        Assert.EndsWith("GO" + Environment.NewLine + "CREATE OR ALTER PROCEDURE dbo.Post AS" + Environment.NewLine + "SELECT 2" + Environment.NewLine + "GO" + Environment.NewLine,
            ObjectVersionStore.RestoreScript(versions[0]));
    }
}
