/*
 * Exercises Evaluation.parse, which turns rule text into an operator and operand, or None.
 * Evaluation.Matches, testUInt and testULong then judge a polled value against that pair. The
 * tests fix which operators ignore letter case and how numbers are matched as digit text. They
 * also cover how values of mismatched kinds compare and which inputs fail to parse.
 */
using System;
using System.Linq;
using Snmp;
using Xunit;

public class EvaluationTests
{
    static Tuple<Op, SnmpValue> Parse(string expr) => Evaluation.parse(expr).Value;

    /// <summary>
    /// Parses the rule twice. If parsing fails it throws, because None reaches C# as null.
    /// </summary>
    static bool Text(string expr, string value) => Evaluation.Matches(Parse(expr).Item1, Parse(expr).Item2, SnmpValue.NewString(value));

    static bool Number(string expr, double value) => Evaluation.Matches(Parse(expr).Item1, Parse(expr).Item2, SnmpValue.NewFloat(value));

    [Fact]
    public void ParsedRulesJudgePolledValues()
    {
        var above = Parse(">= 2.5");
        Assert.True(Evaluation.testUInt(above.Item1, above.Item2, 3));
        Assert.False(Evaluation.testULong(above.Item1, above.Item2, 2));
        Assert.True(Number("== 2.5", 2.5));
        // No space is needed after the operator, quotes let the operand hold a space, and equality
        // ignores case.
        Assert.True(Text("==\"link up\"", "Link Up"));
        // Whitespace around the whole expression is trimmed.
        Assert.True(Text("  startswith eth  ", "eth0"));
    }

    [Theory]
    [InlineData("== 5", "FTFFF")]
    [InlineData("!= 5", "TFTTT")]
    [InlineData("> 5", "FFTTT")]
    [InlineData(">= 5", "FTTTT")]
    [InlineData("< 5", "TFFFF")]
    [InlineData("<= 5", "TTFFF")]
    [InlineData("contains 5", "FTFTT")]
    [InlineData("startswith 5", "FTFFT")]
    [InlineData("endswith 5", "FTFTF")]
    public void EveryOperatorJudgesNumbers(string expr, string expected)
    {
        var rule = Parse(expr);
        // Against operand 5, the text operators read numbers as decimal digits: 15 ends with 5, 51
        // starts with it, and both contain it.
        var got = new uint[] { 4, 5, 6, 15, 51 }.Select(v => Evaluation.testUInt(rule.Item1, rule.Item2, v) ? 'T' : 'F');
        Assert.Equal(expected, string.Concat(got));
    }

    [Fact]
    public void TextCaseDependsOnOperator()
    {
        // ==, !=, startswith and endswith ignore letter case; contains alone is case-sensitive.
        Assert.True(Text("== up", "UP"));
        Assert.False(Text("!= up", "UP"));
        Assert.False(Text("!= up", "up"));
        Assert.True(Text("startswith LIN", "linux"));
        Assert.True(Text("endswith UX", "linux"));
        Assert.False(Text("contains NU", "linux"));
        Assert.True(Text("contains nu", "linux"));
    }

    [Fact]
    public void NumbersMatchAsTextAndOrderByCase()
    {
        Assert.True(Text("contains 23", "x234"));
        Assert.True(Number("endswith 4", 1234));
        // A numeric rule never equals the text "5". Mismatched kinds order by kind, not content:
        // any text value ranks above a numeric operand, and any number below a text operand.
        // Between two texts, "a" ranks above "B".
        Assert.False(Text("== 5", "5"));
        Assert.True(Text("> 5", "1"));
        Assert.True(Number("< abc", 1e9));
        Assert.True(Text("> B", "a"));
    }

    [Fact]
    public void LargeCountersRoundAbove2To53()
    {
        var rule = Parse("== 9007199254740992");
        // 2^53 + 1 cannot be held exactly as a double and rounds to 2^53, so the two compare
        // equal.
        Assert.True(Evaluation.testULong(rule.Item1, rule.Item2, 9007199254740993));
    }

    [Theory]
    [InlineData("")]
    [InlineData("=~ 5")]
    [InlineData("==")]
    [InlineData("== 5 6")]
    [InlineData("== \"open")]
    [InlineData(null)]
    public void BadExpressionsGiveNone(string expr)
    {
        Assert.Null(Evaluation.parse(expr));
    }
}
