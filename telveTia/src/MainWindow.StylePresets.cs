/*
 * Holds the style panel's per-window state and the fixed preset tables the panel offers. The
 * instance fields track which popups and dialogs exist, which part the shared colour popup is
 * applying to, and whether control changes made by code should be ignored. The static tables are
 * built once per type, not per window, with most colours made by ParseHexColor from six-digit hex
 * strings. The preset tables carry only data.
 */
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;

namespace telveTia;

/// <summary>样式面板的状态（弹层、当前取色目标、事件抑制）与各预设表。</summary>
public partial class MainWindow
{
    // ---------- 面板状态 ----------
    private bool _suppressStyleEvents;                         // 代码回填控件时不触发样式修改
    /// <summary>
    /// One popup serves several targets, so this field is what tells a picked colour where to go.
    /// </summary>
    private ColorTarget _activeColorTarget;                    // 选色弹层当前作用的部位
    /// <summary>
    /// Declared nullable, so code that reads it must handle a popup that has not been assigned yet.
    /// </summary>
    private Popup? _bgColorPopup;                              // 选色弹层（背景 / 文字 / 形状等共用）
    private Popup? _toolPopup;                                 // 插入类工具弹层
    private Popup? _drawStylePopup;
    private DrawStylePanel? _drawStylePanel;
    private bool _drawStylePopupHook;
    private bool _iconPickerBound;
    private IconElement? _iconChangeTarget;                    // 图标面板“更换图标”的目标
    private VideoButtonInsertDialog? _videoButtonInsertDialog;
    /// <summary>
    /// Static, so one map is shared by every MainWindow instance; it stays null until something
    /// assigns it.
    /// </summary>
    private static Dictionary<string, string>? _fontAliasMap;  // 字体别名 → 显示名
    /// <summary>
    /// Static and created empty at type load, so any geometry added is kept for the life of the
    /// process and shared by all windows.
    /// </summary>
    private static readonly Dictionary<string, Geometry> _iconGeometryCache = new();

    // ---------- 字号 ----------
    private const double MaxFontSize = 2000d;
    /// <summary>
    /// The presets run in ascending order from 8 to 96 and include the half size 10.5. Every value
    /// sits far below MaxFontSize, so the cap only limits values typed in by hand.
    /// </summary>
    private static readonly double[] FontSizePresets =
        { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 44, 48, 54, 60, 72, 80, 96 };

    // 字距（pt）：上限与预设
    private const float MaxCharSpacing = 100f;
    /// <summary>
    /// The values are in points and rise from 0 to 20. All of them are under MaxCharSpacing, so
    /// none of them reaches the 100 pt cap.
    /// </summary>
    private static readonly float[] CharSpacingPresets = { 0f, 1f, 2f, 3f, 5f, 8f, 10f, 15f, 20f };

    // 字体下拉优先列出的常用中文字体（已安装的才列出）
    private static readonly string[] CommonChineseFonts =
        { "微软雅黑", "宋体", "黑体", "楷体", "仿宋", "等线", "新宋体", "华文细黑", "华文楷体", "华文宋体", "幼圆", "隶书" };

    // ---------- 快捷配色（形状 / 线条） ----------
    private static readonly (string name, ColorRgba fill, ColorRgba stroke)[] QuickColorSchemes =
    {
        ("蓝色", ParseHexColor("4472C4"), ParseHexColor("2F528F")),
        ("橙色", ParseHexColor("ED7D31"), ParseHexColor("AE5A21")),
        ("灰色", ParseHexColor("A5A5A5"), ParseHexColor("787878")),
        ("金色", ParseHexColor("FFC000"), ParseHexColor("BC8C00")),
        ("浅蓝", ParseHexColor("5B9BD5"), ParseHexColor("41719C")),
        ("绿色", ParseHexColor("70AD47"), ParseHexColor("507E32")),
        ("红色", ParseHexColor("E74C3C"), ParseHexColor("B03A2E")),
        ("紫色", ParseHexColor("8E44AD"), ParseHexColor("6C3483")),
        ("白底黑框", ParseHexColor("FFFFFF"), ParseHexColor("000000")),
        ("黑色", ParseHexColor("262626"), ParseHexColor("000000")),
    };

    /// <summary>
    /// Each entry has only a stroke colour, while the entries in QuickColorSchemes pair a fill with
    /// a stroke.
    /// </summary>
    private static readonly (string name, ColorRgba stroke)[] OutlineOnlySchemes =
    {
        ("黑色", ParseHexColor("000000")),
        ("蓝色", ParseHexColor("2F5597")),
        ("红色", ParseHexColor("C00000")),
        ("绿色", ParseHexColor("548235")),
        ("橙色", ParseHexColor("ED7D31")),
        ("紫色", ParseHexColor("7030A0")),
        ("灰色", ParseHexColor("7F7F7F")),
        ("金色", ParseHexColor("BF9000")),
    };

    // 选色弹层的“标准色”
    private static readonly string[] StandardBgColors =
    {
        "#C00000", "#FF0000", "#FFC000", "#FFFF00", "#92D050",
        "#00B050", "#00B0F0", "#0070C0", "#002060", "#7030A0",
    };

    // ---------- 艺术字 ----------
    private static readonly WordArtPreset[] WordArtPresets =
    {
        new("黑字", ParseHexColor("000000"), null, 0f),
        new("红字", ParseHexColor("C00000"), null, 0f),
        new("蓝字", ParseHexColor("2F5597"), null, 0f),
        new("白字黑边", ParseHexColor("FFFFFF"), ParseHexColor("000000"), 2f),
        new("黄字红边", ParseHexColor("FFD700"), ParseHexColor("C00000"), 2f),
        new("白字蓝边", ParseHexColor("FFFFFF"), ParseHexColor("2F5597"), 2f),
        new("橙字白边", ParseHexColor("ED7D31"), ParseHexColor("FFFFFF"), 2f),
        new("绿字黑边", ParseHexColor("70AD47"), ParseHexColor("000000"), 1.5f),
    };

    // ---------- 边框 / 线型名（下标即 StrokeStyleKind 的值） ----------
    private static readonly IReadOnlyList<string> ShapeBorderStyleNames = new[]
    {
        "实线", "短划线", "中划线", "划线-点", "划线-点-点", "长划线-点", "长划线-点-点",
        "细划线-点", "细划线-点-点", "点线", "高铁轨道", "普通铁轨",
        "彩色外框划线", "白色外框划线", "黑色外框划线",
    };

    // ---------- 表格配色 ----------
    private static readonly (string Name, ColorRgba Header, ColorRgba Data, ColorRgba Border, ColorRgba Text, bool TextOnly)[] TableColorSchemes =
    {
        ("经典蓝", ParseHexColor("4472C4"), ParseHexColor("D9E2F3"), ParseHexColor("8EAADB"), ParseHexColor("000000"), false),
        ("清新绿", ParseHexColor("70AD47"), ParseHexColor("E2EFDA"), ParseHexColor("A9D08E"), ParseHexColor("000000"), false),
        ("活力橙", ParseHexColor("ED7D31"), ParseHexColor("FBE5D6"), ParseHexColor("F4B183"), ParseHexColor("000000"), false),
        ("商务灰", ParseHexColor("595959"), ParseHexColor("EDEDED"), ParseHexColor("A5A5A5"), ParseHexColor("000000"), false),
        ("黑白", ParseHexColor("FFFFFF"), ParseHexColor("FFFFFF"), ParseHexColor("000000"), ParseHexColor("000000"), false),
        ("纯文字", ParseHexColor("FFFFFF"), ParseHexColor("FFFFFF"), new ColorRgba(0f, 0f, 0f, 0f), ParseHexColor("000000"), true),
    };
}
