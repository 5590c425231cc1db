/*
 * Keeps the WPF overlay controls for images, videos, text, shapes, icons, PDFs, tables and video
 * buttons in step with the current page's elements. Each element with a registered control gets
 * its layout applied and a rising ZIndex in element order, and a group's children are synced in
 * place of the group. After that, hyperlink badges are placed and layered from their host
 * controls, and the preview host is synced while a handle drag is active. The rest is text-edit
 * session state and diagnostics, switched on or off by static flags, that check a session's Text
 * against its Runs and describe text controls, selection and focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using Elvavio.Engine.Rendering;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;
using Elvavio.Player;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Elvavio.TextEditor;

namespace telveTia;

public partial class MainWindow : Window
{
    // ── 文本编辑会话 ─────────────────────────────────────────────────────────
    private System.Windows.Controls.RichTextBox? _shapeTextEditor;
    /// <summary>
    /// Current text-edit session; DumpSessionRuns treats null as "no session" and logs only that.
    /// </summary>
    private TextEditSession? _editSession;
    /// <summary>
    /// Id of the text element being edited; TraceTextBox compares it with each element's Id to
    /// report the editing state.
    /// </summary>
    private Guid? _editingTextId;
    // ── 样式排查开关 ──────────────────────────────────────────────────────────
    //   · StyleDebug — 标签：[TBOX] 元素↔框匹配、选区与焦点状态
    //   · FontDebug  — 会话 Text / Runs 的字体与样式转储
    private static bool StyleDebug = false;
    /// <summary>
    /// StyleDebug is off, so TraceTextBox, DumpAllTextControls and TraceSelection return at once,
    /// while FontDebug stays on and DumpSessionRuns logs.
    /// </summary>
    private static bool FontDebug = true;
    /// <summary>
    /// Shared counter that TraceSelection bumps only when the caller passes no sequence number of
    /// its own.
    /// </summary>
    private static int _styleDebugSeq = 0;
    // ════════ 样式排查：会话 Runs 转储 ════════
    // 核心不变量：逻辑 Text 与 Runs 必须长度完全一致。
    private void DumpSessionRuns(string stage)
    {
        if (!FontDebug) return;
        var s = _editSession;
        if (s == null) { FontLog($"{stage}（无会话）"); return; }

        // 整表转储：每段一行。
        FontLog($"{stage} session.Text 长度={s.Text.Length} 含NL={s.Text.Contains('\n')} "
              + $"HasRichText={s.HasRichText} runs={s.Runs?.Count ?? 0} "
              + $"选区=[{s.SelectionLeft},{s.SelectionRight}) 光标={s.CaretIndex}");
        if (s.Runs == null) return;
        // Running character offset of each run inside session.Text: runs "ab" then "cde" are
        // printed at @0 and @2, and a run with null Text adds 0.
        int o = 0;
        for (int i = 0; i < s.Runs.Count; i++)
        {
            var r = s.Runs[i];
            int n = r.Text?.Length ?? 0;
            FontLog($"    run[{i}] @{o} len={n} Text='{Short(r.Text)}' "
                  + $"fam='{r.FontFamily ?? "<null>"}' fs={r.FontSize:F3} "
                  + $"B={r.Bold} I={r.Italic} U={r.Underline} S={r.Strikethrough} "
                  + $"color={r.ColorArgb:X8}");
            o += n;
        }
    }

    /// <summary>用 Runs 合计长度 == Text 长度 对账，不一致说明样式会错位。</summary>
    private static bool SessionRunsConsistent(TextEditSession s, out string why)
    {
        // A session with no runs is plain text, so there is nothing to check it against and it
        // counts as consistent.
        if (s.Runs == null || s.Runs.Count == 0) { why = "纯文本模式(Runs 为空)"; return true; }
        int sum = 0;
        foreach (var r in s.Runs) sum += r.Text?.Length ?? 0;
        // Cheap length check first: Text of length 5 with runs summing to 4 reports a difference
        // of 1.
        if (sum != s.Text.Length) { why = $"★不一致★ runs合计={sum} Text长度={s.Text.Length} 差={s.Text.Length - sum}"; return false; }
        // 进一步：按偏移逐段比对，确认不是长度碰巧相等但内容错位
        int off = 0;
        foreach (var r in s.Runs)
        {
            var part = r.Text ?? "";
            // Equal lengths can still hide swapped content, e.g. Text "abcd" with runs "ab","dc"
            // passes the sum check but fails here at @2; the bounds test runs before Substring so
            // it cannot throw.
            if (off + part.Length > s.Text.Length || s.Text.Substring(off, part.Length) != part)
            { why = $"★内容错位★ run 在 @{off} 处为 '{Short(part)}'，与 Text 不符"; return false; }
            off += part.Length;
        }
        why = "ok"; return true;
    }

    // ════════ 样式排查诊断（控件 vs 数据模型）════════

    /// <summary>取某个元素对应的 WPF 文本控件状态：范围、Text、可见性、是否显示编辑器</summary>
    private void TraceTextBox(string stage, TextElement? textItem)
    {
        if (!StyleDebug) return;
        if (textItem is null) return;
        var sb = new System.Text.StringBuilder();
        sb.Append("[TBOX] ").Append(stage.PadRight(30));
        sb.Append(" Text='").Append(Short(textItem.Text)).Append('\'');
        sb.Append(" runs=").Append(textItem.Runs.Count);
        sb.Append(" 视觉空=").Append(IsTextVisuallyEmpty(textItem.Text));
        sb.Append(" 被选中=").Append(textItem.IsSelected);
        var r = textItem.LayoutBounds;
        sb.Append(" 框(逻辑)=").Append(r.Width.ToString("0.#")).Append('x').Append(r.Height.ToString("0.#"));

        // _textControls maps element Id to the Border hosting the text; its Tag is expected to
        // hold the outlined text block, the RichTextBox editor and the empty-hint rectangle, in
        // that order.
        if (_textControls.TryGetValue(textItem.Id, out var border))
        {
            sb.Append(" border=").Append(border.Visibility);
            if (border.Tag is ValueTuple<OutlinedTextBlock, RichTextBox, System.Windows.Shapes.Rectangle> tag)
            {
                var (targetText, textBox, emptyHint) = tag;
                sb.Append(" | OutlinedTextBlock=").Append(targetText.Visibility).Append("(Text='").Append(Short(targetText.Text)).Append("')");
                sb.Append(" | RichTextBox=").Append(textBox.Visibility).Append("(plain='").Append(Short(SafeText(() => GetRichTextBoxText(textBox)))).Append("')");
                sb.Append(" | 空提示框=").Append(emptyHint.Visibility);
                string edPlain = SafeText(() => GetRichTextBoxText(textBox));
                sb.Append(" 编辑框视觉空=").Append(IsTextVisuallyEmpty(edPlain));
            }
            else sb.Append(" | Tag 结构不匹配!");
        }
        else sb.Append(" | ✗ 没有对应的 WPF 控件(_textControls 缺失)!");

        bool editing = _editingTextId == textItem.Id;
        sb.Append(" | 编辑中=").Append(editing);
        // The renderer's static override table holds the in-progress text that the Skia layer
        // draws for an element being edited.
        bool ov = BoardRenderer.EditingTextOverrides.TryGetValue(textItem.Id, out var ovRow);
        sb.Append(" Skia覆盖=").Append(ov);
        if (ov && ovRow != null) sb.Append("(ov.Text='").Append(Short(ovRow.Text)).Append("',ov.Runs=").Append(ovRow.Runs?.Count ?? -1).Append(")");
        sb.Append(" Skia中编辑Id=").Append(BoardRenderer.EditingTextId);
        sb.Append(" 缩放=").Append(_engine.Viewport.Scale.ToString("0.####"));
    }

    /// <summary>遍历所有文字元素，逐个 TraceTextBox</summary>
    private void DumpAllTextControls(string stage)
    {
        if (!StyleDebug) return;
        // Only top-level elements of the current page are scanned, so text inside a group is not
        // traced.
        var texts = _engine.Document.CurrentPage.Elements.OfType<TextElement>().ToList();
        if (texts.Count == 0)
            return;
        foreach (var t in texts)
            TraceTextBox(stage + " | " + t.Id.ToString("N")[..6], t);
    }

    private static string Short(string? s)
    {
        if (s is null) return "<null>";
        // Line breaks and zero-width spaces become visible markers before the 24-character cut, so
        // the markers count toward the limit.
        var a = s.Replace("\u200B", "⟨ZWSP⟩").Replace("\n", "\\n").Replace("\r", "\\r");
        return a.Length <= 24 ? a : a[..24] + "…";
    }
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens; the first 8 serve as a short Id in logs.
    /// </summary>
    private static string Short(Guid id) => id.ToString("N")[..8];

    /// <summary>字符展开：普通文本不变；\n/\r/零宽空白 变成可见标记，定位"多行实际为何无效"用。</summary>
    private static string DumpText(string? s)
    {
        if (s is null) return "<null>";
        var sb = new System.Text.StringBuilder();
        // Same markers as Short, but the whole string is kept, so the exact position of each break
        // can be read.
        foreach (var c in s)
            sb.Append(c switch { '\n' => "\\n", '\r' => "\\r", '\u200B' => "⟨ZWSP⟩", _ => c.ToString() });
        return sb.ToString();
    }

    /// <summary>取控件文字，异常时返回标记而不是崩溃，诊断用。</summary>
    private static string SafeText(Func<string> f) { try { return f(); } catch (Exception e) { return "<异常:" + e.GetType().Name + ">"; } }

    /// <summary>
    /// Returns the sequence number so callers can log later stages under the same number; when
    /// StyleDebug is off it hands back whatever was passed, including -1.
    /// </summary>
    private int TraceSelection(string stage, int seq = -1)
    {
        if (!StyleDebug) return seq;
        if (seq < 0) seq = ++_styleDebugSeq;

        // 收集选区范围 + 焦点所在控件
        var textItem = GetEditingTextBox();
        // The RichTextBox of the text element being edited is preferred; the shape text editor is
        // used only when there is none.
        var tb = textItem?.Item2 ?? _shapeTextEditor;
        string selText = "", selRange = "";
        if (tb != null)
        {
            var sel = new System.Windows.Documents.TextRange(tb.Selection.Start, tb.Selection.End);
            // A selection reaching a paragraph end carries a trailing "\r\n" in TextRange.Text,
            // which would inflate the length.
            selText = sel.Text.TrimEnd('\r', '\n');
            var ps = tb.Document.ContentStart.GetOffsetToPosition(tb.Selection.Start);
            // Offsets count TextPointer symbols, including element boundaries, not characters; ps
            // is measured from the document start but pe from the selection start, so the logged
            // pair is start and length, not start and end.
            var pe = tb.Selection.Start.GetOffsetToPosition(tb.Selection.End);
            selRange = $"sel=[{ps},{pe}) len={selText.Length}";
            if (selText.Length > 0) selRange += " selText='" + (selText.Length > 12 ? selText[..12] + "…" : selText) + "'";
        }

        string focusKind;
        // Names the focused control by type and Name so a log shows whether a toolbar ComboBox,
        // TextBox or Button took focus away from the editor.
        switch (Keyboard.FocusedElement)
        {
            case ComboBox cb: focusKind = "ComboBox(" + cb.Name + ")"; break;
            case System.Windows.Controls.TextBox tbx: focusKind = "TextBox(" + tbx.Name + ")"; break;
            case Button b: focusKind = "Button(" + b.Name + ")"; break;
            case RichTextBox rtb: focusKind = "RichTextBox(" + rtb.Name + ")"; break;
            case null: focusKind = "null"; break;
            default: focusKind = Keyboard.FocusedElement.GetType().Name; break;
        }

        return seq;
    }


    /// <summary>图片/视频/文字 只更新布局，不每帧重建；变了才写回 Canvas</summary>
    private void SyncMediaControls()
    {
        // ZIndex counter: it rises only when a control is found, so elements without a control
        // leave no gaps.
        int z = 0;
        var page = _engine.Document.CurrentPage;
        // 1. 静态元素（图片、视频、文字、形状、图标）设置按数组排 Order 顺序 ZIndex
        foreach (var el in page.Elements)
        {
            // A group has no control of its own; its direct children take consecutive ZIndex
            // values where the group sits in the list.
            if (el is GroupElement g)
                foreach (var c in g.Children) SyncSingleElementControl(c, ref z);
            else
                SyncSingleElementControl(el, ref z);
        }

        // 1.5 超链接徽标：与最终 ZIndex 对齐，保证显示在元素之上
        SyncHyperlinkBadges();

        // 2. 拖拽手柄时同步预览层
        if (_engine.IsHandleDragging)
        {
            // Runs only during a handle drag, after all element controls have been laid out.
            SyncPreviewHost();
        }
    }

    /// <summary>
    /// The first type whose dictionary has a control for the element wins and returns; an element
    /// with no registered control changes nothing and does not advance zIndex.
    /// </summary>
    private void SyncSingleElementControl(BoardElement el, ref int zIndex)
    {
        if (el is Elvavio.Engine.Media.ImageItem imgItem && _imageControls.TryGetValue(imgItem.Id, out var imgBorder))
        {
            ApplyMediaBounds(imgBorder, imgItem.LayoutBounds, imgItem.Rotation);
            ApplyImageShadowEffect(imgBorder, imgItem.Style);
            Panel.SetZIndex(imgBorder, zIndex++);
            return;
        }
        if (el is Elvavio.Engine.Media.VideoItem videoItem && _videoPlayers.TryGetValue(videoItem.Id, out var player))
        {
            ApplyMediaBounds(player, videoItem.LayoutBounds);
            // ZIndex 未变时不重复设置
            if (Panel.GetZIndex(player) != zIndex) Panel.SetZIndex(player, zIndex);
            // The counter advances even when the ZIndex was left unchanged, keeping later elements
            // in order.
            zIndex++;
            return;
        }
        if (el is TextElement textItem && _textControls.TryGetValue(textItem.Id, out var textBorder))
        {
            ApplyMediaBounds(textBorder, textItem.LayoutBounds, textItem.Rotation);
            TELog($"Sync文本 Id={Short(textItem.Id)} " +
                  $"逻辑框=({textItem.LayoutBounds.Left:0.#},{textItem.LayoutBounds.Top:0.#} " +
                  $"{textItem.LayoutBounds.Width:0.#}x{textItem.LayoutBounds.Height:0.#}) " +
                  $"scale={_engine.Viewport.Scale:0.0000} " +
                  $"控件={textBorder.Width:0.#}x{textBorder.Height:0.#} " +
                  $"位置=({Canvas.GetLeft(textBorder):0.#},{Canvas.GetTop(textBorder):0.#}) " +
                  $"可见={textBorder.Visibility} 命中={textBorder.IsHitTestVisible} " +
                  $"字号={textItem.FontSize:0.#} 文本长={(textItem.Text ?? "").Length}");
            Panel.SetZIndex(textBorder, zIndex++);
            UpdateTextFontSize(textBorder, textItem.FontSize);
            SyncTextControlBoxSize(textBorder, textItem);
            SyncTextControlRuns(textBorder, textItem);
            return;
        }
        if (el is ShapeElement shapeItem && _shapeControls.TryGetValue(shapeItem.Id, out var shapeCtrl))
        {
            ApplyShapeBounds(shapeCtrl, shapeItem);
            Panel.SetZIndex(shapeCtrl, zIndex++);
            return;
        }
        // IconElement is tried twice: a vector icon control first, then an image-based one, so an
        // Id found in both only gets the first.
        if (el is IconElement iconItem && _iconControls.TryGetValue(iconItem.Id, out var iconCtrl))
        {
            ApplyIconBounds(iconCtrl, iconItem);
            Panel.SetZIndex(iconCtrl, zIndex++);
            return;
        }
        if (el is IconElement iconImageItem && _iconImageControls.TryGetValue(iconImageItem.Id, out var iconImgCtrl))
        {
            ApplyIconImageBounds(iconImgCtrl, iconImageItem);
            Panel.SetZIndex(iconImgCtrl, zIndex++);
            return;
        }
        if (el is PdfItem pdfItem && _pdfControls.TryGetValue(pdfItem.Id, out var pdfCtrl))
        {
            // PDF 控件：SyncMediaControls 布局同步
            ApplyMediaBounds(pdfCtrl, pdfItem.LayoutBounds);
            Panel.SetZIndex(pdfCtrl, zIndex++);
            return;
        }
        if (el is TableElement tableItem && _tableControls.TryGetValue(tableItem.Id, out var tableCtrl))
        {
            ApplyMediaBounds(tableCtrl, tableItem.LayoutBounds);
            Panel.SetZIndex(tableCtrl, zIndex++);
            // A table is in editing mode only while it is the sole selected element; any other
            // selection clears IsEditing on every sync.
            bool isEditing = _engine.SelectedElements.Count == 1 && _engine.SelectedElement == tableItem;
            tableCtrl.IsEditing = isEditing;
            return;
        }
        if (el is VideoButtonElement vbtn && _videoButtonControls.TryGetValue(vbtn.Id, out var vbtnCtrl))
        {
            // 布局同步（基础）
            ApplyMediaBounds(vbtnCtrl, vbtn.LayoutBounds);
            Panel.SetZIndex(vbtnCtrl, zIndex++);
            // 只有当该元素被选中时才激活 UI
            bool isEditing = _engine.SelectedElements.Count == 1 && _engine.SelectedElement == vbtn;
            // Same single-selection rule as tables: selecting a second element turns the button's
            // editing UI off.
            vbtnCtrl.IsEditing = isEditing;
            SyncVideoButtonPlayer(vbtn);
            return;
        }
    }

    /// <summary>
    /// 获取元素的超链接徽标位置。
    /// </summary>
    private static Elvavio.Engine.Media.BadgePosition GetBadgePosition(Elvavio.Engine.Document.BoardElement el) =>
        el switch
        {
            Elvavio.Engine.Media.MediaItem i => i.HyperlinkBadgePosition,
            Elvavio.Engine.Document.TextElement t => t.HyperlinkBadgePosition,
            ShapeElement s => s.HyperlinkBadgePosition,
            IconElement r => r.HyperlinkBadgePosition,
            _ => Elvavio.Engine.Media.BadgePosition.TopRight,
        };

    /// <summary>同步超链接角标：根据 BadgePosition 计算绝对坐标。</summary>
    private void SyncHyperlinkBadges()
    {
        // Badges are keyed by the Id of the element they belong to; each pass either positions a
        // badge or collapses it.
        foreach (var (id, badge) in _hyperlinkBadges)
        {
            // Only top-level elements of the current page are searched, so a badge whose element
            // is inside a group or on another page is hidden.
            var linkedEl = _engine.Document.CurrentPage.Elements.FirstOrDefault(x => x.Id == id);
            if (linkedEl is null) { badge.Visibility = Visibility.Collapsed; continue; }
            var pos = GetBadgePosition(linkedEl);
            if (pos == Elvavio.Engine.Media.BadgePosition.None) { badge.Visibility = Visibility.Collapsed; continue; }

            // PDFs, tables, video buttons and other types map to no host, so their badges stay
            // collapsed.
            FrameworkElement? host = linkedEl switch
            {
                Elvavio.Engine.Media.ImageItem i => _imageControls.GetValueOrDefault(i.Id),
                Elvavio.Engine.Media.VideoItem v => _videoPlayers.GetValueOrDefault(v.Id),
                TextElement t => _textControls.GetValueOrDefault(t.Id),
                ShapeElement s => _shapeControls.GetValueOrDefault(s.Id),
                IconElement r => GetIconHostControl(r),
                _ => null
            };
            if (host is null) { badge.Visibility = Visibility.Collapsed; continue; }

            var left = Canvas.GetLeft(host);
            var top = Canvas.GetTop(host);
            // Canvas.Left/Top read NaN when never set, meaning the host has no position yet.
            if (double.IsNaN(left) || double.IsNaN(top)) { badge.Visibility = Visibility.Collapsed; continue; }

            var width = double.IsNaN(host.ActualWidth) ? 0 : host.ActualWidth;

            // Example with a host at left 100, top 50, width 200: the default (TopRight and any
            // unlisted value) gives (276, 26), RightTop gives (292, 56), LeftTop (84, 56), TopLeft
            // (100, 26).
            switch (pos)
            {
                case Elvavio.Engine.Media.BadgePosition.TopLeft:
                    Canvas.SetLeft(badge, left);
                    Canvas.SetTop(badge, top - 24);
                    break;
                case Elvavio.Engine.Media.BadgePosition.RightTop:
                    Canvas.SetLeft(badge, left + width - 8);
                    Canvas.SetTop(badge, top + 6);
                    break;
                case Elvavio.Engine.Media.BadgePosition.LeftTop:
                    Canvas.SetLeft(badge, left - 16);
                    Canvas.SetTop(badge, top + 6);
                    break;
                default:
                    Canvas.SetLeft(badge, left + width - 24);
                    Canvas.SetTop(badge, top - 24);
                    break;
            }
            badge.Visibility = Visibility.Visible;
            // 跟随元素 ZIndex + 1，保证徽标显示在元素之上
            var hostZ = Panel.GetZIndex(host);
            Panel.SetZIndex(badge, hostZ + 1);
        }
    }
}
