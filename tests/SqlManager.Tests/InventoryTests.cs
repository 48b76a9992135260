using SqlManager;

namespace SqlManager.Tests;

public class InventoryTests
{
    [Fact]
    public void Classify_tells_own_objects_from_the_vendors()
    {
        // Created and modified times are passed separately; the same value for both means the
        // object was never altered after creation.
        var created = new DateTime(2024, 1, 1);
        // An object in a non-vendor schema is Own whatever its timestamps.
        Assert.Equal(InvOrigin.Own, Inventory.Classify("galtevik", created, created));
        // A vendor-schema object changed two hours after creation still counts as the vendor's;
        // thirty days later it counts as modified. The schema match ignores case.
        Assert.Equal(InvOrigin.LikelyComarch, Inventory.Classify("CDN", created, created.AddHours(2)));
        Assert.Equal(InvOrigin.LikelyModified, Inventory.Classify("cdn", created, created.AddDays(30)));
        // Without a creation time the origin cannot be judged and stays Unknown.
        Assert.Equal(InvOrigin.Unknown, Inventory.Classify("CDN", null, created));
    }

    [Fact]
    public void Scripts_rebuild_index_and_column_from_the_inventory()
    {
        // Filter and Included are copied into the script verbatim, and the table is always
        // qualified with the CDN schema.
        var index = new InvIndex { Table = "TraNag", Name = "IX_Own", Type = "NONCLUSTERED", Unique = true,
            Columns = "TrN_Data2", Included = "TrN_GIDNumer", Filter = "([TrN_Data2]>(0))" };
        Assert.Equal("CREATE UNIQUE NONCLUSTERED INDEX [IX_Own] ON CDN.[TraNag] (TrN_Data2) INCLUDE (TrN_GIDNumer) WHERE ([TrN_Data2]>(0));",
            Inventory.IndexScript(index).TrimEnd());
        var column = new InvColumn { Table = "KntKarty", Name = "Knt_Own", Type = "varchar", Nullable = false, Default = "('')" };
        Assert.Equal("ALTER TABLE CDN.[KntKarty] ADD [Knt_Own] varchar NOT NULL DEFAULT ('');", Inventory.ColumnScript(column).TrimEnd());
    }

    [Fact]
    public void Markdown_hides_vendor_objects_unless_all_are_asked_for()
    {
        var r = new InventoryResult { Server = "srv", Database = "XL" };
        r.Objects.Add(new InvObject { Schema = "galtevik", Name = "sp_Own", Kind = "P", Origin = InvOrigin.Own });
        r.Objects.Add(new InvObject { Schema = "CDN", Name = "sp_Vendor", Kind = "P", Origin = InvOrigin.LikelyComarch });
        r.Errors.Add("zadania SQL Agenta: brak dostępu");

        // With all set to false only Own objects are listed, and the section count reflects the
        // filtered list. Read errors are still printed.
        var own = Inventory.Markdown(r, all: false);
        Assert.Contains("## Obiekty (1)", own);
        Assert.Contains("galtevik.sp_Own", own);
        Assert.DoesNotContain("sp_Vendor", own);
        Assert.Contains("> Nieodczytane: zadania SQL Agenta: brak dostępu", own);
        Assert.Contains("CDN.sp_Vendor", Inventory.Markdown(r, all: true));
    }

    [Fact]
    public void Definition_script_uses_the_stored_text_or_says_it_is_missing()
    {
        var r = new InventoryResult { Database = "XL" };
        r.Definitions[7] = "CREATE PROCEDURE galtevik.sp_Own AS SELECT 1";
        // Definitions are keyed by ObjectId. An id with no stored text gives a placeholder script
        // rather than an exception.
        var script = Inventory.DefinitionScript(r, new InvObject { ObjectId = 7, Schema = "galtevik", Name = "sp_Own" });
        Assert.StartsWith("USE [XL];", script);
        Assert.Contains("CREATE PROCEDURE galtevik.sp_Own AS SELECT 1", script);
        Assert.Contains("definicja niedostępna", Inventory.DefinitionScript(r, new InvObject { ObjectId = 8, Schema = "dbo", Name = "x" }));
    }

    [Fact]
    public void Compat_reports_prefixed_columns_outside_comments_variables_and_aliases()
    {
        var o = new InvObject { Schema = "galtevik", Name = "sp_Own", TypeCode = "P" };
        var def = "CREATE PROCEDURE galtevik.sp_Own @Zz_Param int AS\n-- Zz_Komentarz\nSELECT Zz_Kolumna, Zz_Kolumna AS Zz_Alias, #Zz_Tmp.x\n/* Zz_Blok\n */ FROM ZzTabela WHERE Zz_Inna = 1";
        var prefixes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase) { ["Zz"] = ["ZzTabela"] };

        // InDatabase is true only for tokens present in the known-column set passed here.
        var found = Inventory.Compat(o, def, prefixes, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Zz_Inna" })
            .OrderBy(c => c.Line).ToList();

        Assert.Equal(["Zz_Kolumna", "Zz_Inna"], found.Select(c => c.Token));
        Assert.Equal((3, 2, false), (found[0].Line, found[0].Count, found[0].InDatabase));
        Assert.Equal((5, true), (found[1].Line, found[1].InDatabase));
    }
}
