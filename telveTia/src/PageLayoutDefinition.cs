/*
 * Holds a fixed catalogue of page layout templates, each pairing a preset value with a display
 * name and a list of boxes expressed as fractions of the page size. The catalogue is created once
 * as a static read-only list, and callers get real coordinates by multiplying each box by the page
 * width and height.
 */
using System.Collections.Generic;

namespace telveTia;

/// <summary>一个页面布局模板：布局由一组 0..1 的相对坐标框组成。</summary>
public sealed class PageLayoutDefinition
{
    public PageLayoutPreset Preset { get; init; }
    public string Name { get; init; } = "";
    /// <summary>每个元素是 (left, top, width, height)，全部为相对页面宽/高的 0..1 比例。</summary>
    public List<(float Left, float Top, float Width, float Height)> Boxes { get; init; } = new();

    /// <summary>
    /// Built once when the type is first used; the entries are shared, and their Boxes lists are
    /// ordinary mutable lists, so changing one affects every reader.
    /// </summary>
    public static IReadOnlyList<PageLayoutDefinition> All { get; } = BuildAll();

    /// <summary>
    /// Horizontal margins are 0.08 on each side, so full-width boxes are 0.84 wide; in the
    /// two-column layout 0.08 + 0.40 = 0.48, and the second column starts at 0.52, leaving a 0.04
    /// gutter and ending at 0.92. On a 1000 × 750 page the title box becomes left 80, top 45, width
    /// 840, height 105.
    /// </summary>
    private static IReadOnlyList<PageLayoutDefinition> BuildAll() => new List<PageLayoutDefinition>
    {
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.Empty, Name = "空",
            Boxes = new List<(float, float, float, float)>()
        },
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.TitleContent, Name = "标题 + 文字",
            // x, y, w, h
            Boxes = new List<(float, float, float, float)>
            {
                (0.08f, 0.06f, 0.84f, 0.14f),
                (0.08f, 0.24f, 0.84f, 0.66f)
            }
        },
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.TitleTwoColumns, Name = "标题 + 并排两栏",
            Boxes = new List<(float, float, float, float)>
            {
                (0.08f, 0.06f, 0.84f, 0.14f),
                (0.08f, 0.24f, 0.40f, 0.66f),
                (0.52f, 0.24f, 0.40f, 0.66f)
            }
        },
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.TwoEndTitle, Name = "两端标题",
            Boxes = new List<(float, float, float, float)>
            {
                (0.08f, 0.08f, 0.38f, 0.16f),
                (0.54f, 0.08f, 0.38f, 0.16f)
            }
        },
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.TwoEndText, Name = "两端文字",
            Boxes = new List<(float, float, float, float)>
            {
                (0.08f, 0.10f, 0.38f, 0.80f),
                (0.54f, 0.10f, 0.38f, 0.80f)
            }
        },
        new PageLayoutDefinition
        {
            Preset = PageLayoutPreset.ContentOnly, Name = "仅内容",
            Boxes = new List<(float, float, float, float)>
            {
                (0.08f, 0.12f, 0.84f, 0.76f)
            }
        }
    };
}
