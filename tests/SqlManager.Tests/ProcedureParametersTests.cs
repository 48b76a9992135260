namespace SqlManager.Tests;

public class ProcedureParametersTests
{
    [Fact]
    public void HeaderParsingReadsTypesDefaultsAndOutputUpToTheBody()
    {
        // The ;2 procedure-number suffix must be skipped. @Inner after AS belongs to the body and
        // must not become a parameter.
        var ps = ProcedureParameters.ParseHeader("""
            CREATE OR ALTER PROCEDURE [dbo].[Report];2
                @From date,
                @Amount decimal(10, 2) = 1.5,
                @Name nvarchar(20) = N'it''s',
                @Total int OUTPUT
            AS
            SELECT @Inner = 1
            """);

        Assert.Equal(["@From", "@Amount", "@Name", "@Total"], ps.Select(p => p.Name));
        Assert.False(ps[0].HasDefault);
        // Spacing inside the type text is not normalised, so spaces are stripped before comparing.
        Assert.Equal("decimal(10,2)", ps[1].TypeText!.Replace(" ", ""));
        Assert.True(ps[3].IsOutput);
        // The N prefix is dropped and the doubled quote is unescaped.
        Assert.Equal((true, "it's"), ProcedureParameters.DefaultConstant(ps[2].DefaultText));
    }

    [Fact]
    public void FunctionParameterListEndsAtReturnsAndTextWithoutCreateGivesNone()
    {
        // For a function the list ends at the closing parenthesis before RETURNS.
        var ps = ProcedureParameters.ParseHeader("CREATE FUNCTION dbo.F(@a int, @b varchar(5) = 'x') RETURNS TABLE AS RETURN SELECT 1 AS c");
        Assert.Equal(["@a", "@b"], ps.Select(p => p.Name));
        Assert.Empty(ProcedureParameters.ParseHeader("SELECT @x = 1"));
    }

    [Fact]
    public void DefaultConstantAcceptsLiteralsAndRejectsExpressions()
    {
        Assert.Equal((true, (string?)null), ProcedureParameters.DefaultConstant("NULL"));
        // Wrapping parentheses and the space after the sign are removed. A function call is never
        // treated as a constant.
        Assert.Equal((true, "-1"), ProcedureParameters.DefaultConstant("(- 1)"));
        Assert.Equal((false, (string?)null), ProcedureParameters.DefaultConstant("GETDATE()"));
    }
}
