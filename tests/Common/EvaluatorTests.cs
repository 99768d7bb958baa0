/*
 * Checks that expression evaluation honours precedence and rejects malformed or non-finite input.
 */
using TELVIBEX.Common.Evaluator;
using Xunit;

namespace TELVIBEX.Tests.Common;

public class EvaluatorTests
{
    [Fact]
    public void EvaluatesPrecedenceParenthesesAndPower()
    {
        // ^ binds first: 2*49/7 = 14.
        Assert.Equal(14.0, Evaluator.EvaluateExpression("2*(3+4)^2/7", out string? error));
        Assert.Null(error);
        // -2^2 gives -4, so the power binds before unary minus; surrounding spaces are ignored.
        Assert.Equal(-4.0, Evaluator.EvaluateExpression(" -2^2 ", out _));
    }

    [Theory]
    [InlineData("2*(3+")]
    [InlineData("1/0")]
    [InlineData("3 4")]
    public void MalformedOrNonFiniteGivesNullAndError(string text)
    {
        Assert.Null(Evaluator.EvaluateExpression(text, out string? error));
        Assert.False(string.IsNullOrEmpty(error));
    }
}
