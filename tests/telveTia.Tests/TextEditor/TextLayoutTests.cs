/*
 * Tests TextLayout, which turns text and optional styled runs into measured lines with the left
 * edge of each character, and maps between text indices and points. Measure does the line
 * breaking, HitTest and HitTestInLine map points back to indices, and PointOfCaret and Locate go
 * from an index to a position or a line. The cases cover hard and soft breaks, surrogate pairs,
 * empty text and a trailing newline, spacing and line-height rules, and the minimum advance of a
 * character.
 */
using Elvavio.TextEditor;
using SkiaSharp;
using Xunit;

namespace telveTia.Tests.TextEditor;

public class TextLayoutTests
{
    /// <summary>
    /// A default style at size 20. In these tests a maxWidth of 0 means no soft wrapping.
    /// </summary>
    private static readonly TextRun Style = new() { FontSize = 20f };

    [Fact]
    public void Layout_MeasureAndHitTest()
    {
        var layout = TextLayout.Measure("ab\ncd", null, Style, maxWidth: 0f);

        Assert.Equal(2, layout.Lines.Count);
        // EndIndex stops before the newline at index 2, so the second line starts at 3.
        Assert.Equal((0, 2, true), (layout.Lines[0].StartIndex, layout.Lines[0].EndIndex, layout.Lines[0].EndsWithNewline));
        Assert.Equal((3, 5, false), (layout.Lines[1].StartIndex, layout.Lines[1].EndIndex, layout.Lines[1].EndsWithNewline));
        Assert.True(layout.LineHeight > 0f);
        Assert.Equal(2 * layout.LineHeight, layout.TotalHeight);

        // The caret point of each index hits back to that index.
        for (int i = 0; i <= 5; i++)
        {
            var p = layout.PointOfCaret(i, 0f, 0f);
            // Probing half a line below the caret point keeps the hit inside that line instead of
            // on its border with the line above.
            Assert.Equal(i, TextLayout.HitTest(layout, new SKPoint(p.X, p.Y + layout.LineHeight / 2)));
        }
        // Points beyond the text clamp to the last line's end.
        Assert.Equal(5, TextLayout.HitTest(layout, new SKPoint(10000f, 10000f)));
        Assert.Equal(0, TextLayout.HitTest(layout, new SKPoint(-5f, -5f)));
    }

    [Fact]
    public void Layout_SurrogatePairIsOneSlotForCaretAndHitTest()
    {
        var layout = TextLayout.Measure("\U0001F600ab", null, Style, maxWidth: 0f);
        var line = layout.Lines[0];
        // CharCount counts slots: the emoji pair takes one and "a" and "b" one each, so 4 UTF-16
        // units give 3 slots.
        Assert.Equal(3, line.CharCount);

        // Index 2 sits after the pair, i.e. at the second slot edge, and every caret point hits back.
        Assert.Equal(line.CharLeft[1], layout.PointOfCaret(2, 0f, 0f).X);
        // Index 1 is left out because it falls inside the pair and has no slot edge of its own.
        foreach (int i in new[] { 0, 2, 3, 4 })
        {
            var p = layout.PointOfCaret(i, 0f, 0f);
            Assert.Equal(i, TextLayout.HitTest(layout, new SKPoint(p.X, p.Y + layout.LineHeight / 2)));
        }
    }

    [Fact]
    public void Measure_RunWithoutFontSizeUsesTheBaseSize()
    {
        // The run with font size 0 falls back to the size-20 base, so the line width matches the
        // unstyled layout to 3 decimals.
        var runs = new[] { new TextRun("a", 0f), new TextRun("b", 20f) };
        var layout = TextLayout.Measure("ab", runs, Style, 0f);
        Assert.Equal(TextLayout.Measure("ab", null, Style, 0f).Lines[0].Width, layout.Lines[0].Width, 3);
    }

    [Fact]
    public void Measure_SoftWrapsAtMaxWidth()
    {
        var free = TextLayout.Measure("aaaa", null, Style, 0f);
        // CharLeft[2] is the left edge of the third "a", which is the width of two characters. A
        // limit just above it fits exactly two characters on each line.
        float twoChars = free.Lines[0].CharLeft[2];
        var wrapped = TextLayout.Measure("aaaa", null, Style, twoChars + 0.01f);
        Assert.Equal(new[] { (0, 2), (2, 4) }, wrapped.Lines.Select(l => (l.StartIndex, l.EndIndex)));
        // At a soft-wrap boundary the index belongs to the next line.
        Assert.Equal((1, 0), wrapped.Locate(2));

        // A width below one character still puts one character on each line.
        Assert.Equal(4, TextLayout.Measure("abcd", null, Style, 0.01f).Lines.Count);
    }

    [Fact]
    public void Measure_EmptyAndTrailingNewlineLines()
    {
        var empty = TextLayout.Measure("", null, Style, 0f);
        Assert.Single(empty.Lines);
        // Empty text still yields one line, so the layout is one line tall.
        Assert.Equal(empty.LineHeight, empty.TotalHeight);

        var trailing = TextLayout.Measure("a\n", null, Style, 0f);
        Assert.Equal(2, trailing.Lines.Count);
        // A trailing newline opens a second, empty line that starts at index 2.
        Assert.Equal((2, 0), (trailing.Lines[1].StartIndex, trailing.Lines[1].CharCount));
    }

    [Fact]
    public void Measure_SpacingAndLineHeightRules()
    {
        float plain = TextLayout.Measure("ab", null, Style, 0f).Lines[0].Width;
        float spaced = TextLayout.Measure("ab", null, Style, 0f, charSpacing: 10f).Lines[0].Width;
        // The last character of a hard line gets no spacing.
        Assert.Equal(plain + 10f, spaced, 3);

        float lh = TextLayout.Measure("a", null, Style, 0f).LineHeight;
        // A multiple below 1 gives the same height as a multiple of 1, while 2 doubles the height.
        Assert.Equal(lh, TextLayout.Measure("a", null, Style, 0f, lineHeightMultiple: 0.5f).LineHeight);
        Assert.Equal(lh * 2f, TextLayout.Measure("a", null, Style, 0f, lineHeightMultiple: 2f).LineHeight, 3);

        // The base font size is the largest of the runs and the default.
        var runs = new[] { new TextRun("a", 12f), new TextRun("b", 40f) };
        Assert.Equal(40f, TextLayout.Measure("ab", runs, Style, 0f).BaseFontSize);
    }

    [Fact]
    public void HitTestInLine_SplitsSlotsAtTheirMiddle()
    {
        // Two slots 10 wide, with edges at 0, 10 and 20. x=4 lies before the first middle at 5, so
        // it hits 0; x=6 is past that middle, so 1; x=16 is past the second middle at 15, so 2; a
        // negative x clamps to 0.
        var line = new LayoutLine { Advances = new[] { 10f, 10f }, CharLeft = new[] { 0f, 10f, 20f } };
        Assert.Equal(0, TextLayout.HitTestInLine(line, 4f));
        Assert.Equal(1, TextLayout.HitTestInLine(line, 6f));
        Assert.Equal(2, TextLayout.HitTestInLine(line, 16f));
        Assert.Equal(0, TextLayout.HitTestInLine(line, -1f));
    }

    [Fact]
    public void CharAdvance_NeverBelowItsCellWidth()
    {
        // A narrow Latin "i" counts as half an em, while CJK and full-width forms count as a full
        // em. The measured advance must never fall below that share of the font's em cell.
        Assert.Equal(0.5f, TextLayout.EmWidthForChar('i'));
        Assert.Equal(1f, TextLayout.EmWidthForChar('中'));
        Assert.Equal(1f, TextLayout.EmWidthForChar('Ａ'));
        using var font = TextLayout.BuildFont(Style, 20f);
        float em = TextLayout.GetEmCellWidth(font);
        Assert.True(TextLayout.MeasureCharAdvance(font, "i", false) >= 0.5f * em);
        Assert.True(TextLayout.MeasureCharAdvance(font, "中", false) >= em);
        // A font size of zero is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => TextLayout.BuildFont(Style, 0f));
    }
}
