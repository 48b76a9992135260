using SqlManager;

namespace SqlManager.Tests;

public class SkeletonGeneratorTests
{
    [Fact]
    public void Report_skeleton_carries_the_standard_name_and_database()
    {
        var o = new SkeletonOptions { Kind = SkeletonKind.ReportPar, Name = "Raport sprzedaży", Database = "XL", Object = SkeletonGenerator.Objects[0] };
        var name = SkeletonGenerator.ObjectName(o);
        // Spaces are removed from the given name, Polish letters are kept, and the prefix depends
        // on the kind.
        Assert.Equal("sp_gc_SW_Raportsprzedaży", name);
        var text = SkeletonGenerator.Generate(o);
        Assert.StartsWith("USE [XL]", text);
        Assert.Contains("[" + name + "]", text);
        // A CrystalSelection name gets the _zaz suffix. No database or object is needed to build a
        // name.
        Assert.Equal("sp_gc_cr_Faktury_zaz", SkeletonGenerator.ObjectName(new SkeletonOptions { Kind = SkeletonKind.CrystalSelection, Name = "Faktury" }));
    }
}
