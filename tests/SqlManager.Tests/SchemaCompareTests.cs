namespace SqlManager.Tests;

public class SchemaCompareTests
{
    private static SchemaColumn Col(int id, string name, string type, bool nullable = true)
        => new() { ColumnId = id, Name = name, TypeText = type, BaseType = type.Split('(')[0], IsNullable = nullable };

    private static SchemaTable Orders(params SchemaColumn[] columns)
    {
        var t = new SchemaTable { Schema = "dbo", Name = "Orders" };
        t.Columns.AddRange(columns);
        return t;
    }

    private static SchemaSnapshot Snapshot(string db, SchemaTable table, string procBody)
    {
        var s = new SchemaSnapshot { Server = "srv", Database = db };
        s.Schemas.Add("dbo");
        // Tables and Modules are keyed by SchemaCompare.Key(schema, name), so lookups must build
        // keys the same way.
        s.Tables[SchemaCompare.Key("dbo", table.Name)] = table;
        s.Modules[SchemaCompare.Key("dbo", "GetOrders")] = new SchemaModule
        {
            Schema = "dbo", Name = "GetOrders", Type = SchemaObjectType.Procedure,
            Definition = "CREATE PROCEDURE dbo.GetOrders AS\n" + procBody,
        };
        return s;
    }

    [Fact]
    public void CompareListsTableAndModuleDifferencesAndSyncScriptAltersTarget()
    {
        // The source adds a nullable Note column, and its procedure body differs from the target's
        // in one line.
        var src = Snapshot("Src", Orders(Col(1, "Id", "int", false), Col(2, "Note", "nvarchar(50)")), "SELECT Id, Note FROM dbo.Orders;");
        var tgt = Snapshot("Tgt", Orders(Col(1, "Id", "int", false)), "SELECT Id FROM dbo.Orders;");

        var result = SchemaCompare.Compare(src, tgt, new SchemaCompareOptions { ColumnOrder = true });

        // The added column is the table's only change, even with ColumnOrder on.
        var table = Assert.Single(result.Items, i => i.Type == SchemaObjectType.Table);
        Assert.Equal(SchemaDiffStatus.Different, table.Status);
        var change = Assert.Single(table.Changes);
        Assert.Equal(('+', "Note"), (change.Kind, change.Name));
        Assert.Contains(result.Items, i => i.Type == SchemaObjectType.Procedure && i.Summary.Contains("+1"));

        var script = SchemaSyncScript.Build(src, tgt, result.Items, "test");
        // The added column is scripted with explicit NULL taken from IsNullable.
        Assert.Contains("ALTER TABLE [dbo].[Orders] ADD [Note] nvarchar(50) NULL", script);
        // Modules are scripted as CREATE OR ALTER, so the script works whether or not the target
        // has the module.
        Assert.Contains("CREATE OR ALTER PROCEDURE dbo.GetOrders", script);
    }

    [Fact]
    public void AChangedTableIsAlteredInsideItsOwnTransaction()
    {
        // Only Note's nullability differs, which the sync script handles as an ALTER COLUMN
        // between BEGIN and COMMIT TRANSACTION.
        var src = Snapshot("Src", Orders(Col(1, "Id", "int", false), Col(2, "Note", "nvarchar(50)", false)), "SELECT 1;");
        var tgt = Snapshot("Tgt", Orders(Col(1, "Id", "int", false), Col(2, "Note", "nvarchar(50)")), "SELECT 1;");

        var script = SchemaSyncScript.Build(src, tgt, SchemaCompare.Compare(src, tgt, new SchemaCompareOptions()).Items, "test");

        Assert.Matches(@"BEGIN TRANSACTION;[\s\S]*ALTER COLUMN \[Note\] nvarchar\(50\) NOT NULL;[\s\S]*COMMIT TRANSACTION;", script);
    }

    [Fact]
    public void IgnoringWhitespaceAndCaseMakesReformattedModulesIdentical()
    {
        var table = Orders(Col(1, "Id", "int", false));
        var src = Snapshot("Src", table, "select   Id\nFROM dbo.Orders;");
        var tgt = Snapshot("Tgt", table, "SELECT Id FROM dbo.Orders;");

        // By default the reformatted procedure is one difference. Loosely compared, both the table
        // and the procedure count as identical, so Identical is 2.
        Assert.Single(SchemaCompare.Compare(src, tgt, new SchemaCompareOptions()).Items);
        var loose = SchemaCompare.Compare(src, tgt, new SchemaCompareOptions { IgnoreWhitespaceAndCase = true });
        Assert.Empty(loose.Items);
        Assert.Equal(2, loose.Identical);
    }

    [Fact]
    public void LineDiffMarksRemovedAndAddedLinesWithTheirNumbers()
    {
        // The first list is the target side. "b" exists only there and is Removed with TargetNo 2.
        // "x" exists only in the source and is Added with SourceNo 2. Line numbers start at 1.
        var diff = SchemaCompare.LineDiff(["a", "b", "c"], ["a", "x", "c"]);
        Assert.Contains(diff, d => d is { Kind: DiffKind.Removed, Text: "b", TargetNo: 2, SourceNo: null });
        Assert.Contains(diff, d => d is { Kind: DiffKind.Added, Text: "x", SourceNo: 2, TargetNo: null });
        Assert.Equal(2, diff.Count(d => d.Kind == DiffKind.Same));
    }
}
