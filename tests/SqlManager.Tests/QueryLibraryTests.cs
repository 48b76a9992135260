using SqlManager;

namespace SqlManager.Tests;

public class QueryLibraryTests
{
    [Fact]
    public void Parameters_become_declares_in_each_batch_that_uses_them()
    {
        var pars = new List<QueryParameter>
        {
            new() { Name = "Gid", Type = QueryParamType.Int },
            new() { Name = "Od", Type = QueryParamType.Date },
        };
        var values = new Dictionary<string, string> { ["Gid"] = "42", ["Od"] = "2024-03-05" };
        // Variables do not survive GO, so each batch gets DECLAREs only for the parameters it
        // references.
        var sql = "SELECT * FROM CDN.TraNag WHERE TrN_GIDNumer = @Gid\nGO\nSELECT @Od\n";

        var result = QueryLibrary.ApplyParameters(sql, pars, values);

        var batches = result.Split("GO");
        Assert.Contains("DECLARE @Gid int = 42;", batches[0]);
        Assert.DoesNotContain("@Od", batches[0]);
        // Dates become yyyyMMdd literals, which SQL Server reads the same under any language or
        // DATEFORMAT setting.
        Assert.Contains("DECLARE @Od date = '20240305';", batches[1]);
        Assert.DoesNotContain("DECLARE @Gid", batches[1]);
    }

    [Fact]
    public void An_invalid_value_is_refused_instead_of_pasted_into_sql()
    {
        var p = new QueryParameter { Name = "Gid", Type = QueryParamType.Int };
        // A value that does not parse as the parameter type throws FormatException instead of
        // being spliced into the SQL.
        Assert.Throws<FormatException>(() => QueryLibrary.DeclareLine(p, "abc"));
    }
}
