/*
 * Lists the distinct font sizes and families a text element actually uses, reading each run's
 * value and falling back to the element's own value where a run has none. Runs with empty text are
 * skipped. An element with no runs reports only its own value, and one with blank text and no runs
 * reports nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvavio.Engine;
using Elvavio.Engine.Document;
using Elvavio.Engine.Core;
using Path = System.IO.Path;

namespace telveTia;

public partial class MainWindow
{
    // === 形状文字面板辅助方法 ===

    /// <summary>获取文字内实际出现的字号（从 Runs 中取，去重）</summary>
    private List<double> GetTextElementFontSizes(TextElement text)
    {
        var sizes = new List<double>();
        if (string.IsNullOrWhiteSpace(text.Text) && text.Runs.Count == 0) return sizes;
        if (text.Runs.Count == 0)
        {
            // With no runs, the element's size is returned even if it is 0 or negative; the run
            // loop below is the only place that filters out non-positive sizes.
            sizes.Add(Math.Round(text.FontSize, 1));
            return sizes;
        }
        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            // Sizes are rounded to one decimal before deduplication, e.g. 11.96 and 12.04 both
            // become 12.0 and are listed once.
            var size = Math.Round(run.FontSize ?? text.FontSize, 1);
            if (size > 0 && !sizes.Contains(size)) sizes.Add(size);
        }
        return sizes;
    }

    private List<string> GetTextElementFontFamilies(TextElement text)
    {
        var families = new List<string>();
        if (string.IsNullOrWhiteSpace(text.Text) && text.Runs.Count == 0) return families;
        if (text.Runs.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(text.FontFamily)) families.Add(text.FontFamily);
            return families;
        }
        foreach (var run in text.Runs)
        {
            if (string.IsNullOrEmpty(run.Text)) continue;
            var fam = run.FontFamily ?? text.FontFamily;
            // Family names are compared ignoring case, so "Arial" and "arial" count once, and the
            // spelling seen first is kept.
            if (!string.IsNullOrWhiteSpace(fam) && !families.Any(f => string.Equals(f, fam, StringComparison.OrdinalIgnoreCase)))
                families.Add(fam);
        }
        return families;
    }
}
