/*
 * Tests TextEditSession, which keeps text, caret, selection and styled runs consistent with each
 * other as edits happen. Joined rebuilds the text from the runs, so comparing it with Text checks
 * that inserts and deletes update both. The cases cover style inheritance on insert, line-end
 * normalisation on paste, separate newline runs, deletes across surrogate pairs, shift-extended
 * moves, and word ranges by character class.
 */
using Elvavio.TextEditor;
using Xunit;

namespace telveTia.Tests.TextEditor;

public class TextEditSessionTests
{
    private static string Joined(TextEditSession s) => string.Concat(s.Runs!.Select(r => r.Text));

    [Fact]
    public void EditingSession_InsertStyleSelectDelete()
    {
        var s = new TextEditSession();
        s.Insert("hello world");
        // The two arguments are the ends of the selection: (0,5) covers "hello", and the later
        // (12,6), written backwards from the end, covers " world".
        s.SetSelection(0, 5);
        s.ApplyStyleToSelection(r => r.Bold = true);

        // The inserted comma takes the style of the character before it.
        s.SetCaret(5);
        s.Insert(",");
        Assert.Equal("hello, world", s.Text);
        Assert.Equal(6, s.CaretIndex);
        Assert.True(s.GetStyleAt(5)!.Bold);
        Assert.False(s.GetStyleAt(7)!.Bold);
        Assert.Equal(s.Text, Joined(s));

        s.SetSelection(12, 6);
        Assert.Equal(" world", s.GetSelectedText());
        // After the selection is deleted the caret sits at 6, so Backspace removes the comma and
        // leaves "hello", which is still bold.
        Assert.True(s.DeleteSelection());
        Assert.True(s.Backspace());
        Assert.Equal("hello", s.Text);
        Assert.Equal("hello", Joined(s));
        Assert.True(s.GetStyleAt(0)!.Bold);
    }

    [Fact]
    public void Insert_ReplacesSelectionAndNormalisesLineEnds()
    {
        var s = new TextEditSession("abcd");
        s.SetSelection(1, 3);
        // Both "\r\n" and a lone "\r" become "\n", so the inserted text is 5 characters long and
        // the caret ends at 1 + 5 = 6.
        s.Paste("x\r\ny\rz");
        Assert.Equal("ax\ny\nzd", s.Text);
        Assert.Equal(6, s.CaretIndex);
        Assert.False(s.HasSelection);
    }

    [Fact]
    public void Runs_NewlinesSplitOffAndKeepTheirStyle()
    {
        var s = new TextEditSession();
        // The single run "ab\n\ncd" is split so that the two newlines form a run of their own.
        s.ReplaceRuns(new[] { new TextRun("ab\n\ncd") });
        Assert.Equal(new[] { "ab", "\n\n", "cd" }, s.Runs!.Select(r => r.Text));

        s.SelectAll();
        s.ApplyStyleToSelection(r => r.Italic = true);
        // Select-all covers the newline run too, but only the two text runs come out italic.
        Assert.Equal(new[] { true, false, true }, s.Runs!.Select(r => r.Italic));

        // Null runs drop the styling but keep the text.
        s.ReplaceRuns(null);
        Assert.Null(s.Runs);
        Assert.Equal("ab\n\ncd", s.Text);
    }

    [Fact]
    public void DeleteKeys_SurrogatePairsAndBounds()
    {
        var s = new TextEditSession("a\U0001F600b");
        // Index 3 is after the two-unit emoji. Backspace removes both units, which leaves the
        // caret at 1.
        s.SetCaret(3);
        Assert.True(s.Backspace());
        Assert.Equal("ab", s.Text);
        Assert.Equal(1, s.CaretIndex);

        s.SetText("\U0001F600");
        s.SetCaret(0);
        // At index 0 Backspace has nothing to delete. Delete removes the whole pair, and a second
        // Delete at the end returns false.
        Assert.False(s.Backspace());
        Assert.True(s.Delete());
        Assert.Equal("", s.Text);
        Assert.False(s.Delete());
    }

    [Fact]
    public void ShiftMoves_KeepTheAnchor()
    {
        var s = new TextEditSession("one\ntwo");
        // Caret 5 is inside "two", whose line starts at 4. Shift+End extends the selection to 7,
        // Shift+Home keeps 5 as the fixed end and moves the caret to 4, and a plain MoveLeft drops
        // the selection and steps from 4 to 3.
        s.SetCaret(5);
        s.MoveLineEnd(extendSelection: true);
        Assert.Equal((5, 7), (s.SelectionLeft, s.SelectionRight));
        s.MoveLineStart(extendSelection: true);
        Assert.Equal((4, 5), (s.SelectionLeft, s.SelectionRight));
        Assert.Equal(4, s.CaretIndex);
        s.MoveLeft();
        Assert.False(s.HasSelection);
        Assert.Equal(3, s.CaretIndex);
    }

    /// <summary>
    /// In order: index 2 of "hello world" gives 0..5; index 11, at the end, takes the word before
    /// it; letters and digits split "ab12cd"; index 1 of "中文" gives just that one character; at the
    /// newline the range is empty.
    /// </summary>
    [Theory]
    [InlineData("hello world", 2, 0, 5)]
    [InlineData("hello world", 11, 6, 11)]
    [InlineData("ab12cd", 3, 2, 4)]
    [InlineData("中文", 1, 1, 2)]
    [InlineData("ab\ncd", 2, 2, 2)]
    public void GetWordRange_ByCharacterClass(string text, int index, int start, int end)
    {
        Assert.Equal((start, end), new TextEditSession(text).GetWordRange(index));
    }
}
