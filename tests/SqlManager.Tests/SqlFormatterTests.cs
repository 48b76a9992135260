using SqlManager;

namespace SqlManager.Tests;

public class SqlFormatterTests
{
    private const string Query = "select a.Id, b.Name from dbo.A a inner join dbo.B b on b.Id = a.BId where a.X = 'it''s' and b.Y > 2 order by a.Id";

    private static string Squeeze(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    [Fact]
    public void FormatLaysOutABatchAndKeepsEveryToken()
    {
        var formatted = SqlFormatter.Format(Query);

        Assert.Equal("SELECT\n    a.Id,\n    b.Name\nFROM dbo.A a\n    INNER JOIN dbo.B b ON b.Id = a.BId\nWHERE a.X = 'it''s'\n    AND b.Y > 2\nORDER BY a.Id",
            formatted.Replace(Environment.NewLine, "\n"));
        // Comparing with all whitespace removed, ignoring case, shows the formatter only moves
        // whitespace and changes case, never dropping or adding tokens.
        Assert.Equal(Squeeze(Query), Squeeze(formatted), ignoreCase: true);
        Assert.Contains("'it''s'", formatted);
    }

    [Fact]
    public void OptionsChangeCaseCommasAndIndentAndBadValuesAreClamped()
    {
        var options = new SqlFormatOptions { UppercaseKeywords = false, CommaFirst = true, IndentSize = 2 };

        // Comma-first puts each comma at the start of the next column's line, and lowercase
        // keywords stay lowercase.
        Assert.StartsWith("select\n  a.Id\n  , b.Name\nfrom dbo.A a\n  inner join", SqlFormatter.Format(Query, options).Replace(Environment.NewLine, "\n"));
        var wide = new SqlFormatOptions { OneColumnPerLine = false, IndentSize = 99 };
        // IndentSize 99 is clamped to 16, as the 16-space AND line shows. OneColumnPerLine false
        // keeps the select list on one line.
        Assert.Equal("SELECT a, b\nFROM t\nWHERE x = 1\n" + new string(' ', 16) + "AND y = 2",
            SqlFormatter.Format("select a, b from t where x = 1 and y = 2", wide).Replace(Environment.NewLine, "\n"));
    }

    [Fact]
    public void LineEndingsAndTheTrailingBreakFollowTheInput()
    {
        var formatted = SqlFormatter.Format("IF @a = 1\r\nBEGIN\r\n  update t set x = 1 where y = 2\r\nEND\r\n");

        // The output keeps the input's CRLF endings and trailing break. Each clause of the UPDATE
        // inside BEGIN gets its own line, one indent deep.
        Assert.Equal("IF @a = 1\r\nBEGIN\r\n    UPDATE t\r\n    SET x = 1\r\n    WHERE y = 2\r\nEND\r\n", formatted);
    }

    [Fact]
    public void EmptyOrUnformattableInputComesBackUnchanged()
    {
        // Null gives an empty string and whitespace-only text is returned as is.
        Assert.Equal("", SqlFormatter.Format(null!));
        Assert.Equal("  \n", SqlFormatter.Format("  \n"));
        // Text that cannot be tokenised, such as an unterminated comment, comes back unchanged
        // rather than partly formatted.
        Assert.Equal("select 1 /* unterminated", SqlFormatter.Format("select 1 /* unterminated"));
    }
}
