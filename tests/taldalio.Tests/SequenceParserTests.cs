/*
 * Checks how SequenceParser expands IMAP-style sequence sets into numbers and into SQL conditions,
 * in two modes. Plain numbers are clamped to a maximum. Positions are mapped through a list of
 * items to their RecNo values.
 */
using taldalio.data;

namespace taldalio.Tests;

public class SequenceParserTests
{
    private readonly SequenceParser parser = new();

    /// <summary>
    /// Ends past max and "*" both stop at max, so "15:*" still yields max alone, while a reversed
    /// range such as "5:3" yields nothing.
    /// </summary>
    [Theory]
    [InlineData("2:4,9", 10, new long[] { 2, 3, 4, 9 })]
    [InlineData("8:*", 10, new long[] { 8, 9, 10 })]
    [InlineData("3:20", 5, new long[] { 3, 4, 5 })]
    [InlineData("5:3", 10, new long[0])]
    [InlineData("15:*", 10, new long[] { 10 })]
    public void GetNumbersFromSequenceExpandsRanges(string sequence, long max, long[] expected)
    {
        Assert.Equal(expected, parser.GetNumbersFromSequence(sequence, max));
    }

    [Theory]
    [InlineData("5, 8:*", false, "(Uid=5) OR (Uid BETWEEN 8 AND 10)")]
    [InlineData("2", true, "(RecNo=12)")]
    [InlineData("1:2", true, "(RecNo BETWEEN 11 AND 12)")]
    [InlineData("2:*", true, "(RecNo BETWEEN 12 AND 13)")]
    [InlineData("5:*", true, "(RecNo BETWEEN 13 AND 13)")]
    public void SequenceToSqlMapsPositionsToRecNos(string sequence, bool positions, string expected)
    {
        var items = new List<ImapItem> { new() { RecNo = 11 }, new() { RecNo = 12 }, new() { RecNo = 13 } };
        // With positions, numbers are 1-based indexes into items, so "2" becomes RecNo 12 and
        // "5:*" clamps to the last one, 13. Without positions they are Uid values capped at 10.
        Assert.Equal(expected, parser.SequenceToSql(sequence, positions ? items.Count : 10, positions ? items : null!));
    }

    [Theory]
    [InlineData("1:x")]
    [InlineData("4")]
    public void BadSequenceOrPositionThrows(string sequence)
    {
        var items = new List<ImapItem> { new() { RecNo = 11 } };
        var ex = Assert.Throws<Exception>(() => parser.SequenceToSql(sequence, 1, items));
        Assert.Equal("Error parsing the sequence", ex.Message);
    }
}
