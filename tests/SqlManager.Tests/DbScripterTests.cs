using SqlManager;

namespace SqlManager.Tests;

public class DbScripterTests
{
    private static readonly string Nl = Environment.NewLine;

    private static DbObject Table()
    {
        var t = new DbObject { Schema = "dbo", Name = "Order Lines", TypeCode = "U", Kind = DbObjectKind.Table };
        t.Columns.Add(new DbColumn { Name = "Id", Type = "int" });
        t.Columns.Add(new DbColumn { Name = "Note]x", Type = "nvarchar(50)", Nullable = true });
        return t;
    }

    private static DbObject Procedure()
    {
        var p = new DbObject { Schema = "app", Name = "Save", TypeCode = "P", Kind = DbObjectKind.Procedure };
        p.Parameters.Add(new DbParameter { Name = "@id", Type = "int" });
        p.Parameters.Add(new DbParameter { Name = "@total", Type = "money", IsOutput = true });
        return p;
    }

    [Fact]
    public void TableScriptsQuoteNamesAndLeaveValuesToFill()
    {
        var t = Table();

        // A ] inside a name is doubled within brackets.
        Assert.Equal($"SELECT TOP (50) [Id],{Nl}       [Note]]x]{Nl}FROM [dbo].[Order Lines];{Nl}", DbScripter.SelectScript(t, 50));
        // Values are left as NULL placeholders, each commented with the column name and type.
        Assert.Equal($"INSERT INTO [dbo].[Order Lines]{Nl}({Nl}    [Id],{Nl}    [Note]]x]{Nl}){Nl}VALUES{Nl}({Nl}    NULL /* Id int */,{Nl}    NULL /* Note]x nvarchar(50) */{Nl});{Nl}",
            DbScripter.InsertScript(t));
        // WHERE 1 = 0 means an unedited UPDATE touches no rows.
        Assert.EndsWith($"    [Note]]x] = NULL /* nvarchar(50) */{Nl}WHERE 1 = 0; -- uzupełnij warunek{Nl}", DbScripter.UpdateScript(t));
        Assert.Equal($"DROP TABLE IF EXISTS [dbo].[Order Lines];{Nl}GO{Nl}", DbScripter.DropScript(t));
    }

    [Fact]
    public void ExecScriptDeclaresOutputsAndReadsThemBack()
    {
        // Output parameters are declared, passed with OUTPUT and selected back alongside the
        // return code.
        Assert.Equal(
            $"DECLARE @total money;{Nl}DECLARE @RC int;{Nl}{Nl}EXEC @RC = [app].[Save]{Nl}    @id = NULL /* int */,{Nl}    @total = @total OUTPUT /* money */;{Nl}{Nl}SELECT @RC AS [Return Value], @total AS [@total];{Nl}",
            DbScripter.ExecScript(Procedure()));
    }

    [Fact]
    public void FunctionsAreCalledWithTheirArgumentsAndOtherKindsGiveNothing()
    {
        var tvf = new DbObject { Schema = "dbo", Name = "Lines", TypeCode = "IF", Kind = DbObjectKind.TableFunction };
        tvf.Parameters.Add(new DbParameter { Name = "@d", Type = "date" });
        var scalar = new DbObject { Schema = "dbo", Name = "Vat", TypeCode = "FN", Kind = DbObjectKind.ScalarFunction };
        var empty = new DbObject { Schema = "dbo", Name = "V", TypeCode = "V", Kind = DbObjectKind.View };

        // A table function is called in FROM with placeholder arguments. A view gets no exec
        // script.
        Assert.Equal($"SELECT * FROM [dbo].[Lines](NULL /* @d date */);{Nl}", DbScripter.ExecScript(tvf));
        Assert.Equal($"SELECT TOP (1000) *{Nl}FROM [dbo].[Lines](NULL /* @d date */);{Nl}", DbScripter.SelectScript(tvf));
        Assert.Equal($"SELECT [dbo].[Vat]() AS Wynik;{Nl}", DbScripter.ExecScript(scalar));
        Assert.Equal("", DbScripter.ExecScript(empty));
    }

    [Fact]
    public void ModuleScriptTurnsCreateIntoAlterAfterLeadingComments()
    {
        // The leading blank line is dropped and the comments are kept verbatim. CREATE OR ALTER
        // becomes ALTER only after them.
        var script = DbScripter.ModuleScript("Shop", "\r\n-- header\n/* note */CREATE OR ALTER VIEW dbo.V AS SELECT 1\r\n", ansiNulls: false, quotedId: true, alter: true);

        Assert.Equal($"USE [Shop];{Nl}GO{Nl}SET ANSI_NULLS OFF;{Nl}GO{Nl}SET QUOTED_IDENTIFIER ON;{Nl}GO{Nl}-- header\n/* note */ALTER VIEW dbo.V AS SELECT 1{Nl}GO{Nl}", script);
    }

    [Fact]
    public void QuoteIfNeededBracketsReservedWordsAndOddNames()
    {
        // Reserved words, spaces and a leading digit each force brackets.
        Assert.Equal("Orders", DbObject.QuoteIfNeeded("Orders"));
        Assert.Equal("[select]", DbObject.QuoteIfNeeded("select"));
        Assert.Equal("[Order Lines]", DbObject.QuoteIfNeeded("Order Lines"));
        Assert.Equal("[1st]", DbObject.QuoteIfNeeded("1st"));
    }

    [Fact]
    public void CatalogTypesAndQuotedNamesReadBackAsWritten()
    {
        // -1 means max. nvarchar length 100 is in bytes, so it becomes 50 characters. datetime2 at
        // its default scale 7 gets no suffix.
        Assert.Equal("varchar(max)", DbMetadata.FormatType("varchar", -1, 0, 0));
        Assert.Equal("nvarchar(50)", DbMetadata.FormatType("nvarchar", 100, 0, 0));
        Assert.Equal("decimal(18,2)", DbMetadata.FormatType("decimal", 9, 18, 2));
        Assert.Equal("datetime2", DbMetadata.FormatType("datetime2", 8, 27, 7));
        Assert.Equal("time(3)", DbMetadata.FormatType("time", 4, 12, 3));
        Assert.Equal("a]b", DbMetadata.Unquote(DbObject.Quote("a]b")));
        // A double-quoted name with outer spaces unquotes too.
        Assert.Equal("x", DbMetadata.Unquote(" \"x\" "));
    }
}
