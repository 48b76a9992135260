using SqlManager;

namespace SqlManager.Tests;

/// <summary>XlDocumentation keeps the active product in static state, so every class that switches it joins this collection.</summary>
[Collection(nameof(XlDocumentation))]
public class XlDocumentationTests
{
    [Fact]
    public void ActiveProductLooksUpATableWithItsKeyAndRelations()
    {
        // Activate changes static state shared by the whole collection, so each test sets the
        // product it needs first.
        XlDocumentation.Activate(ErpProduct.Bpm);

        var doc = XlDocumentation.GetTableDoc(new DbObject { Schema = "do", Name = "DF_WorkDS", TypeCode = "U", Kind = DbObjectKind.Table });

        Assert.NotNull(doc);
        Assert.True(doc.Columns["dws_id"].IsKey);
        Assert.Equal("int", doc.Columns["DWS_DWDId"].SqlType);
        var parent = Assert.Single(doc.Relations, r => r.Other == "DF_Work");
        Assert.False(parent.Outgoing);
        Assert.Equal("DWD_ID = DWS_DWDId", parent.Join);
        Assert.Contains(doc.Relations, r => r.Outgoing && r.Other == "DF_WorkDSAccess");
        // The same name under dbo finds nothing, so the lookup matches the schema as well as the
        // name.
        Assert.Null(XlDocumentation.GetTableDoc(new DbObject { Schema = "dbo", Name = "DF_WorkDS", TypeCode = "U", Kind = DbObjectKind.Table }));
    }

    [Theory]
    [InlineData(ErpProduct.Bpm)]
    [InlineData(ErpProduct.OptimaKonfig)]
    [InlineData(ErpProduct.Xl)]
    public async Task EveryIndexedTableHasItsPage(ErpProduct product)
    {
        XlDocumentation.Activate(product);

        var index = await XlDocumentation.GetIndexAsync();

        Assert.NotEmpty(index);
        // Names are compared ignoring case because an index entry and its page may differ in case.
        Assert.All(index, e => Assert.Equal(e.Name, XlDocumentation.GetTableDoc(e.Name)?.Name, ignoreCase: true));
    }

    [Fact]
    public void ABuilderPageGivesEachColumnTheGroupBeforeIt()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "TraNag.xml"), "<ROOT><table name=\"TraNag\" prefix=\"TrN\">"
            + "<group description=\"Klucz\"/><column sqlname=\"TrN_GIDNumer\" sqltype=\"INT\"/>"
            + "<group description=\"Daty\"/><column sqlname=\"TrN_Data2\" sqltype=\"INT\"/></table></ROOT>");
        XlDocumentation.Activate(ErpProduct.Xl);
        XlDocumentation.SetFolder(folder);
        try
        {
            // Each column takes the description of the nearest group element above it.
            Assert.Equal(["Klucz", "Daty"], XlDocumentation.GetTableDoc("TraNag")!.ColumnList.Select(c => c.Group));
        }
        finally
        {
            // Resetting the folder before deleting it keeps later tests from reading a removed
            // directory.
            XlDocumentation.SetFolder(null);
            Directory.Delete(folder, true);
        }
    }
}
