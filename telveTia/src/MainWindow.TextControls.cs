/*
 * Builds the WPF pieces behind a canvas text element and converts between the element's run data
 * and FlowDocument content. CreateTextControl wraps a collapsed OutlinedTextBlock placeholder, a
 * RichTextBox editor and a dashed outline rectangle in a hit-testable Border. It wires the
 * editor's events to shared edit state (_editingTextId, _editSession and the suppression flags)
 * and routes pointer input to a TextControlPointerHandlers instance. BuildFlowDocument and
 * BuildShapeFlowDocument turn each run's text into Run and LineBreak inlines inside one paragraph,
 * with font sizes multiplied by the viewport scale. ExtractRunsFromFlowDocument goes the other
 * way: it divides sizes by the scale and turns any value equal to the element-level default into
 * null. Text-element inlines are drawn transparent and keep their source run in Tag, so extraction
 * can still recover the run's colour.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace telveTia
{
public partial class MainWindow
{
    /// <summary>
    /// 旧版静态文本画框（已迁移到场景图节点 + 动态绘制）。
    /// 预览态（Visibility.Collapsed）文本由 FormattedText 动态绘制，这里仅提供编辑控件对应的包装框。
    /// 仍保留以供编辑弹窗使用。
    /// </summary>
    private System.Windows.Controls.Border CreateTextControl(Elvavio.Engine.Document.TextElement textItem)
    {
        // Logical size times viewport scale, for example 12 at scale 2 gives 24. Only the
        // placeholder uses this value; the editor below goes through ToScreenFontSize, which also
        // floors the result at 1.
        double screenFont = textItem.FontSize * _engine.Viewport.Scale;

        // 预览态渲染（FormattedText 动态绘制，OutlinedTextBlock 仅占位作为 Tag 容器）。
        OutlinedTextBlock tb;
        {
            // Every length is multiplied by the same viewport scale so the placeholder matches the
            // current zoom. Paragraph spacing is first converted from points to pixels, and
            // OutlineColor stays null when the element has no outline colour.
            tb = new OutlinedTextBlock
            {
                Text = textItem.Text,
                Visibility = Visibility.Collapsed, // 仅作占位，不直接显示
                FontSize = screenFont,
                FontFamily = new System.Windows.Media.FontFamily(textItem.FontFamily),
                Bold = textItem.Bold,
                Italic = textItem.Italic,
                TextColor = ToBrush(textItem.Color),
                OutlineColor = textItem.TextOutlineColor is { } tocVal ? ToBrush(tocVal) : null,
                OutlineWidth = textItem.TextOutlineWidth * _engine.Viewport.Scale,
                CharacterSpacing = textItem.CharacterSpacing * _engine.Viewport.Scale,
                ParagraphSpacingBefore = Elvavio.Engine.Document.TypographyUnits.PointsToPixels(textItem.ParagraphSpacingBefore) * _engine.Viewport.Scale,
                ParagraphSpacingAfter = Elvavio.Engine.Document.TypographyUnits.PointsToPixels(textItem.ParagraphSpacingAfter) * _engine.Viewport.Scale,
                TextEffects = textItem.TextEffects,
                Underline = textItem.Underline,
                Strikethrough = textItem.Strikethrough,
                TextAlignment = ToTextAlignment(textItem.TextAlign),
                TextVAlign = ToVerticalAlignment(textItem.VerticalAlign),
                LineHeight = ResolveTextLineHeightScreen(textItem, _engine.Viewport.Scale),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0),
                BoxWidth = textItem.LayoutBounds.Width * _engine.Viewport.Scale,
                BoxHeight = textItem.LayoutBounds.Height * _engine.Viewport.Scale
            };

            // 同步多格式运行（Runs）到渲染 Runs，保留每段颜色/粗体/斜体/下划线/删除线。
            if (textItem.Runs.Count > 0)
            {
                // Runs are copied only when the element has any; otherwise the placeholder uses
                // Text and the element-level style fields.
                tb.Runs = ScaleTextRunsToScreen(textItem.Runs, _engine.Viewport.Scale);
            }
        }

        // 创建原位编辑器 (RichTextBox 替代 TextBox)
        var box = new System.Windows.Controls.RichTextBox
        {
            Document = BuildFlowDocument(textItem),
            FontSize = ToScreenFontSize(textItem.FontSize, _engine.Viewport.Scale),
            FontFamily = new System.Windows.Media.FontFamily(textItem.FontFamily),
            Foreground = System.Windows.Media.Brushes.Transparent,
            Visibility = Visibility.Collapsed,
            Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(TextPaddingPxD), // 约 9.45 px
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0),
            AcceptsReturn = true,
            IsInactiveSelectionHighlightEnabled = true,
            SelectionBrush = System.Windows.Media.Brushes.Transparent
        };
        // 非激活选区高亮使用透明画刷
        box.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = System.Windows.Media.Brushes.Transparent;
        // The caret, the active and inactive selection, and the foreground are all transparent, so
        // the editor paints no glyphs, caret or highlight of its own. The handlers below call
        // SyncEditingTextOverride and InvalidateCanvas to repaint the canvas instead.
        box.CaretBrush = System.Windows.Media.Brushes.Transparent;

        // 应用垂直对齐 + 本块整体段落对齐（一次性兜底，让初次进入编辑态就有正确对齐）
        ApplyVerticalAlignToEditor(box, textItem);
        // Applied once here so the first entry into edit mode already has the right alignment. The
        // TextChanged handler applies both again after every change.
        ApplyWholeTextAlignmentToEditor(box, textItem.TextAlign);

        // 编辑过程中同步到 Runs（以段落为单位）
        box.TextChanged += (s, e) =>
        {
            // Changes made while style events are suppressed, while an edit session is active, or
            // while the editor is hidden are not synced back. This covers document changes made by
            // code rather than by typing.
            if (_suppressStyleEvents) return;
            if (_editSession != null) return;
            if (box.Visibility != Visibility.Visible) return;

            // Focus is recorded before syncing because the steps below can take keyboard focus
            // away; the check further down uses this value to restore it.
            bool hasFocusBeforeSync = box.IsKeyboardFocusWithin;
            TraceTextBox("编辑框TextChanged(变之前)", textItem);
            SyncTextControlHeight(textItem, GetRichTextBoxText(box));
            // 同步后重新校准边距 / 垂直对齐 / 空字符串折叠（必须在 UpdateLayout / 设光标之前，
            // 否则 caret.Offset 计算仍按用户上一帧的边距）
            ApplyVerticalAlignToEditor(box, textItem);
            // The placeholder check runs between the vertical-align and text-alignment steps, so
            // both alignment passes see the same paragraph structure.
            EnsureEmptyParagraphPlaceholder(box);
            ApplyWholeTextAlignmentToEditor(box, textItem.TextAlign);
            // When the editor is empty, layout is forced before the caret is moved to ContentEnd,
            // so the caret is placed using the layout that was just recalibrated.
            if (string.IsNullOrEmpty(GetRichTextBoxText(box)))
            {
                box.UpdateLayout();
                box.CaretPosition = box.Document.ContentEnd;
            }
            // Focus is restored only if it was inside the editor before the sync, was lost during
            // it, and this element is still the one being edited. The caret goes to the end, so
            // the previous caret position is not kept.
            if (hasFocusBeforeSync && !box.IsKeyboardFocusWithin && _editingTextId == textItem.Id)
            {
                box.Focus();
                box.CaretPosition = box.Document.ContentEnd;
            }
            if (_editingTextId == textItem.Id)
            {
                // Only the element currently being edited pushes its override and repaints the
                // canvas.
                SyncEditingTextOverride(textItem, box);
                InvalidateCanvas();
            }
            TraceTextBox("编辑框TextChanged(变之后)", textItem);
        };

        // 选区变化时刷新编辑状态（字体/颜色/粗斜体等控件）
        box.SelectionChanged += (s, e) =>
        {
            if (_editSession != null) return;
            if (_editingTextId == textItem.Id)
            {
                // 缓存本次 SelectionChanged 落地时的字符偏移（含 \r\n 占 2 字符，与旧 box.SelectionStart / SelectionLength 一致）
                _editingSelectionStart = new System.Windows.Documents.TextRange(box.Document.ContentStart, box.Selection.Start).Text.Length;
                // SelectionChanged 事件可能在 TextRange 解析跨 \r\n 段落边界时上报 Text.Length > box.SelectionLength 一两个字符（\r\n 占 2 字符但被计作 1 个）。
                // 用 TrimEnd 后再量，与旧 box.SelectionLength 行为完全一致。
                _editingSelectionLength = new System.Windows.Documents.TextRange(box.Selection.Start, box.Selection.End).Text.TrimEnd('\r', '\n').Length;
                // Updates the font-size combo to reflect the new selection before the render runs
                // are rebuilt.
                SyncFontSizeComboFromSelection(TextFontSizeCombo, box.Selection);
                // 重建渲染 Runs
                SyncEditingTextOverride(textItem, box);
                // Checked again after SyncEditingTextOverride, so the repaint and status update
                // happen only if this element is still the one being edited.
                if (_editingTextId == textItem.Id)
                {
                    InvalidateCanvas();
                    UpdateStatus();
                }
            }
        };

        // 失去焦点时结束编辑
        box.LostKeyboardFocus += (s, e) =>
        {
            // The trace works out the same end-edit conditions that the checks below apply, before
            // any early return.
            TraceSelection($"编辑框失焦 willEndEdit={!_suppressEndTextEdit && !_fontSizeDropDownOpen && !_fontSizePreviewFocus && !IsFocusWithinStylePanel()} 新焦点={e.NewFocus?.GetType().Name ?? "null"}", -1);
            if (_editSession != null) return;
            // Editing stays open while end-edit is suppressed, the font-size drop-down is open, or
            // the font-size preview holds focus.
            if (_suppressEndTextEdit || _fontSizeDropDownOpen || _fontSizePreviewFocus) return;
            // 编辑框失焦并且焦点落到了样式面板 (字号/粗体/色等) 上,
            // 根本不应该结束编辑：那意味着用户正在用样式控件, 并且 style panel -> editsession 的
            // 实时应用通道还需要编辑框保持可见，直接 EndTextEdit 会把待保存的编辑丢掉。
            if (IsFocusWithinStylePanel())
            {
                RefreshEditCaretVisibility();
                return;
            }
            // A focus loss while the editor is collapsed does nothing; only a visible editor ends
            // its edit.
            if (box.Visibility == Visibility.Visible)
            {
                EndTextEdit(textItem);
            }
        };

        // 键盘焦点回到编辑框时重新显示光标（编号菜单/字号控件可临时抢走焦点，关掉后光标自动回来）
        box.GotKeyboardFocus += (s, e) => RefreshEditCaretVisibility();

        // 快捷键: Esc 或 Ctrl+Enter 结束编辑
        box.KeyDown += (s, e) =>
        {
            if (_editSession != null) return;
            // Esc and Ctrl+Enter both end the edit and mark the key handled. This stops Ctrl+Enter
            // from also inserting a line break, which AcceptsReturn would otherwise allow.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                EndTextEdit(textItem);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Enter &&
                     (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
            {
                EndTextEdit(textItem);
                e.Handled = true;
            }
        };

        // Dashed outline: grey at alpha 140, with 4-unit dashes and 3-unit gaps. It starts
        // collapsed and is not hit-testable, so clicks pass through to the border.
        var rect = new System.Windows.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(System.Windows.Media.Color.FromArgb(140, 0x99, 0x99, 0x99)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            Fill = System.Windows.Media.Brushes.Transparent,
            RadiusX = 2,
            RadiusY = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };

        // The order in which children are added sets the stacking: the placeholder is at the
        // bottom, then the editor, with the outline rectangle on top.
        var grid = new Grid();
        grid.Children.Add(tb);
        grid.Children.Add(box);
        grid.Children.Add(rect);

        // The Tag tuple (tb, box, rect) lets other code get the three children back from the
        // border without walking the visual tree.
        var border = new Border
        {
            Child = grid,
            // 文本包装框必须带一个可命中的背景。
            Background = System.Windows.Media.Brushes.Transparent,
            Tag = (tb, box, rect)
        };

        // 选中 / 移动 / 双击进入编辑 / 格式刷：TextControlPointerHandlers 在编辑器自己的处理之前接手（编辑中的本元素除外）
        var pointer = new TextControlPointerHandlers { owner = this, control = border, element = textItem };
        // Two handlers are attached to the same event here and on MouseMove; WPF calls handlers on
        // one element in the order they were added.
        border.PreviewMouseLeftButtonDown += pointer.OnPreviewMouseLeftButtonDown;
        border.PreviewMouseLeftButtonDown += pointer.OnEditBorderPreviewMouseDown;
        border.MouseMove += pointer.OnMouseMove;
        border.MouseMove += pointer.OnEditBorderMouseMove;
        border.MouseLeftButtonUp += pointer.OnMouseLeftButtonUp;
        border.LostMouseCapture += pointer.OnLostMouseCapture;
        border.MouseRightButtonDown += pointer.OnMouseRightButtonDown;
        border.MouseRightButtonUp += pointer.OnMouseRightButtonUp;
        border.MouseLeave += pointer.OnMouseLeave;

        // The border is the unit the caller places on the canvas; the placeholder, editor and
        // outline all stay reachable through its Tag.
        return border;
    }

    /// <summary>
    /// Builds a new collection on every call, so earlier decorations are replaced; if neither flag
    /// is set, the empty collection clears all decorations.
    /// </summary>
    private static void ApplyTextDecorations(System.Windows.Controls.TextBlock tb, Elvavio.Engine.Document.TextElement text)
    {
        var decorations = new System.Windows.TextDecorationCollection();
        if (text.Underline) decorations.Add(System.Windows.TextDecorations.Underline);
        if (text.Strikethrough) decorations.Add(System.Windows.TextDecorations.Strikethrough);
        tb.TextDecorations = decorations;
    }

    /// <summary>
    /// Sets only alignment and screen line height from the element; font size, font family and
    /// colour are left unchanged.
    /// </summary>
    private void ApplyTextBlockFormatting(System.Windows.Controls.TextBlock tb, Elvavio.Engine.Document.TextElement text,
        double scaledFontSize)
    {
        tb.TextAlignment = ToTextAlignment(text.TextAlign);
        tb.VerticalAlignment = ToVerticalAlignment(text.VerticalAlign);
        tb.LineHeight = ResolveTextLineHeightScreen(text, _engine.Viewport.Scale);
    }

    /// <summary>
    /// Copies only the horizontal alignment onto a plain TextBox.
    /// </summary>
    private static void ApplyTextBoxFormatting(System.Windows.Controls.TextBox box, Elvavio.Engine.Document.TextElement text)
    {
        box.TextAlignment = ToTextAlignment(text.TextAlign);
    }

    // 2.5 mm（96 DPI 下约 9.45 WPF px）
    private static double TextPaddingPxD => 9.448818897637794;

    // ─────────────── 新版文字渲染：FlowDocument 构造 ───────────────

    /// <summary>
    /// 将 TextElement 的文本数据转换为 FlowDocument。
    /// </summary>
    private System.Windows.Documents.FlowDocument BuildFlowDocument(Elvavio.Engine.Document.TextElement text)
    {
        // 先统一规范各运行的字号 / 颜色 / 字体，预览和编辑使用同一份运行数据。
        NormalizeTextRunFontSizes(text);
        NormalizeTextRunColors(text);
        NormalizeTextRunFontFamilies(text);

        // A zero or negative scale falls back to 1, so font sizes and line heights are never
        // zeroed or negated.
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
        // The same screen line height is set on both the document and the paragraph.
        double renderLineHeight = ResolveTextLineHeightScreen(text, scale);

        var doc = new System.Windows.Documents.FlowDocument
        {
            PagePadding = new Thickness(0),
            LineHeight = renderLineHeight
        };
        // All lines go into this single paragraph, separated by LineBreak inlines, instead of
        // becoming separate paragraphs.
        var para = new System.Windows.Documents.Paragraph
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            TextIndent = 0,
            // 段落级对齐写在 Paragraph.TextAlignment 上，FlowDocument 渲染时按段落应用。
            TextAlignment = ToTextAlignment(text.TextAlign),
            // FlowDocument 未设置显式 LineHeight 时会自行推算段落行高，忽略外部值；
            // 固定段落值保持与渲染模型一致（见 ResolveTextLineHeightScreen）。
            LineHeight = renderLineHeight,
            LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight
        };

        // When runs exist they are the only source of text; element.Text is used only when there
        // are no runs.
        if (text.Runs.Count > 0)
        {
            foreach (var run in text.Runs)
            {
                // Each part becomes a Run, with a LineBreak between parts and empty parts skipped.
                // For example, "ab\n\ncd" gives Run "ab", LineBreak, LineBreak, Run "cd". A run
                // ending in "\n" contributes one trailing LineBreak.
                var parts = run.Text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length > 0)
                        para.Inlines.Add(BuildInlineRun(text, run, parts[i]));
                    if (i < parts.Length - 1)
                        para.Inlines.Add(new System.Windows.Documents.LineBreak());
                }
            }
        }
        else
        {
            var parts = text.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                    para.Inlines.Add(BuildInlineRun(text, null, parts[i]));
                if (i < parts.Length - 1)
                    para.Inlines.Add(new System.Windows.Documents.LineBreak());
            }
        }

        // Empty content still gets one empty Run, so the paragraph never has zero inlines.
        if (para.Inlines.Count == 0)
            para.Inlines.Add(new System.Windows.Documents.Run(""));

        doc.Blocks.Add(para);
        return doc;
    }

    /// <summary>
    /// 按文本框布局宽度设置编辑器的内边距与 FlowDocument 页宽。
    /// </summary>
    private void ApplyEditorContentWidth(System.Windows.Controls.RichTextBox box, Elvavio.Engine.Document.TextElement textItem)
    {
        // Same scale fallback as the builders, so the computed width agrees with the document they
        // produce.
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
        if (box.Document != null)
        {
            box.Document.PagePadding = new Thickness(0);
        }
        double targetWidth = textItem.LayoutBounds.Width * scale;
        // A zero or negative layout width leaves the editor's padding and page width as they are.
        if (targetWidth <= 0) return;

        // Padding is capped at half the width. A width of 100 gives pad 9.45, content 81.1 and
        // PageWidth 100. A width of 12 gives pad 6, content max(1, 0) = 1 and PageWidth 13.
        double pad = Math.Min(TextPaddingPxD, targetWidth / 2);
        double w   = Math.Max(1, targetWidth - pad * 2);
        box.Padding    = new Thickness(pad);
        box.Document.PageWidth = w + pad * 2;
    }

    // ─────────────── 形状内部文本 FlowDocument 构造 ───────────────

    /// <summary>
    /// 将 ShapeElement 的文本数据转换为 FlowDocument（与 BuildFlowDocument 同款逻辑，
    /// 数据源替换为 ShapeElement.Text / TextFontSize / TextColor / TextBold 等字段）。
    /// </summary>
    private System.Windows.Documents.FlowDocument BuildShapeFlowDocument(Elvavio.Engine.Document.ShapeElement shape)
    {
        // Only font sizes are normalised here, using the shape's TextFontSize as the default;
        // colours and font families are not.
        NormalizeTextRunFontSizes(shape.Runs, shape.TextFontSize);

        // Same scale fallback as the text-element builder.
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;

        double renderLineHeight = ResolveShapeTextLineHeightScreen(shape, scale);

        // PageWidth is the shape's bounds width times scale, with a floor of 40; a shape 30 wide
        // at scale 1 still wraps at 40.
        var doc = new System.Windows.Documents.FlowDocument
        {
            // WPF FlowDocument 默认带水平边距（0.5英寸 = 48 DIU），必须设为 0，
            // 否则自动换行宽度 = PageWidth - 2*padding，导致文本提前折行。
            PagePadding = new Thickness(0),
            // 行高由 FlowDocument 与段落统一控制
            LineHeight = renderLineHeight,
            PageWidth = Math.Max(shape.GetBounds().Width * scale, 40)
        };
        // Same single-paragraph layout as the text version, with fixed block line height. Padding
        // and TextIndent are left at their defaults here.
        var para = new System.Windows.Documents.Paragraph
        {
            Margin = new Thickness(0),
            TextAlignment = ToTextAlignment(shape.TextAlign),
            LineHeight = renderLineHeight,
            LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight
        };

        // Same splitting rule as BuildFlowDocument: each '\n' inside a run becomes a LineBreak,
        // and empty parts are skipped.
        if (shape.Runs.Count > 0)
        {
            foreach (var run in shape.Runs)
            {
                var parts = run.Text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Length > 0)
                        para.Inlines.Add(BuildShapeInlineRun(shape, run, parts[i]));
                    if (i < parts.Length - 1)
                        para.Inlines.Add(new System.Windows.Documents.LineBreak());
                }
            }
        }
        else
        {
            var parts = shape.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length > 0)
                    para.Inlines.Add(BuildShapeInlineRun(shape, null, parts[i]));
                if (i < parts.Length - 1)
                    para.Inlines.Add(new System.Windows.Documents.LineBreak());
            }
        }

        // Guarantees at least one inline, as in the text-element version.
        if (para.Inlines.Count == 0)
            para.Inlines.Add(new System.Windows.Documents.Run(""));

        doc.Blocks.Add(para);
        return doc;
    }

    /// <summary>
    /// 与 BuildShapeFlowDocument 等价，但所有 Run 强制透明色。
    /// </summary>
    private System.Windows.Documents.FlowDocument BuildShapeFlowDocumentTransparent(Elvavio.Engine.Document.ShapeElement shape)
    {
        // Builds the normal document, then clears the foreground of each Run in each top-level
        // Paragraph; LineBreak inlines are left unchanged.
        var doc = BuildShapeFlowDocument(shape);
        foreach (var block in doc.Blocks)
        {
            if (block is System.Windows.Documents.Paragraph p)
            {
                foreach (var inline in p.Inlines)
                {
                    if (inline is System.Windows.Documents.Run r)
                        r.Foreground = System.Windows.Media.Brushes.Transparent;
                }
            }
        }
        return doc;
    }

    /// <summary>
    /// 构建单个 Run（带格式信息）。用于 ShapeElement.Runs 渲染路径。
    /// </summary>
    private System.Windows.Documents.Run BuildShapeInlineRun(
        Elvavio.Engine.Document.ShapeElement shape,
        Elvavio.Engine.Document.TextRun? run,
        string content)
    {
        var inline = new System.Windows.Documents.Run(content);
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
        // The run's size is used if present, otherwise the shape's TextFontSize; the result goes
        // through ClampFontSize with 16, then is scaled to the screen.
        double effectiveSize = ClampFontSize(GetEffectiveRunFontSize(run?.FontSize, shape.TextFontSize), 16);
        inline.FontSize = ToScreenFontSize(effectiveSize, scale);
        // Family, weight, style and colour each fall back to the shape's field when the run is
        // null or leaves it unset.
        inline.FontFamily = new System.Windows.Media.FontFamily(run?.FontFamily ?? shape.TextFontFamily);
        inline.FontWeight = (run?.Bold ?? shape.TextBold) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        inline.FontStyle = (run?.Italic ?? shape.TextItalic) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        // Unlike BuildInlineRun, the colour here is visible and no Tag is set, so extraction would
        // read the colour from Foreground.
        inline.Foreground = ToBrush(run?.Color ?? shape.TextColor);

        var decorations = new System.Windows.TextDecorationCollection();
        // Decorations come only from the run; with a null run, no underline or strikethrough is
        // applied.
        if (run?.Underline ?? false) decorations.Add(System.Windows.TextDecorations.Underline);
        if (run?.Strikethrough ?? false) decorations.Add(System.Windows.TextDecorations.Strikethrough);
        inline.TextDecorations = decorations;
        return inline;
    }

    /// <summary>
    /// 构建单个 Run（带格式信息）
    /// 换行与布局全部交由 FlowDocument 的整体 LineHeight 行距处理。
    /// </summary>
    private System.Windows.Documents.Run BuildInlineRun(
        Elvavio.Engine.Document.TextElement text,
        Elvavio.Engine.Document.TextRun? run,
        string content)
    {
        var inline = new System.Windows.Documents.Run(content);
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
        // Same size rule as the shape version, but the fallback is the element's FontSize.
        double effectiveSize = ClampFontSize(GetEffectiveRunFontSize(run?.FontSize, text.FontSize), 16);
        inline.FontSize = ToScreenFontSize(effectiveSize, scale);
        inline.FontFamily = new System.Windows.Media.FontFamily(run?.FontFamily ?? text.FontFamily);
        inline.FontWeight = (run?.Bold ?? text.Bold) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        inline.FontStyle = (run?.Italic ?? text.Italic) ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        // 渲染态不显示文字
        inline.Foreground = System.Windows.Media.Brushes.Transparent;

        // 装饰线用 WPF 内置 TextDecorations，Underline / Strikethrough 与运行对应
        var decorations = new System.Windows.TextDecorationCollection();
        // Decorations fall back to the element's Underline and Strikethrough flags when the run is
        // null or leaves them unset.
        if (run?.Underline ?? text.Underline) decorations.Add(System.Windows.TextDecorations.Underline);
        if (run?.Strikethrough ?? text.Strikethrough) decorations.Add(System.Windows.TextDecorations.Strikethrough);
        inline.TextDecorations = decorations;

        // 把原始运行挂到 Inline 上，提取运行时从中取回原始颜色
        inline.Tag = run;
        // Tag is null on the element.Text path, so extraction there reads the transparent
        // foreground and falls back to overallColor.
        return inline;
    }

    /// <summary>逐段提取：每段后追加 '\n' 标记，与画面态的 Text.Split 边界对齐；末尾多余的 '\n' 标记在本方法内删除</summary>
    private System.Collections.Generic.List<Elvavio.Engine.Document.TextRun> ExtractRunsFromFlowDocument(
        System.Windows.Documents.FlowDocument doc,
        double overallFontSize,
        Elvavio.Engine.Core.ColorRgba? overallColor = null)
    {
        // Uses the same scale fallback as the builders, so dividing by it undoes their
        // multiplication.
        double scale = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1.0;
        var runs = new System.Collections.Generic.List<Elvavio.Engine.Document.TextRun>();
        // Only Paragraph blocks are read; any other block type contributes no text.
        var paragraphs = doc.Blocks.OfType<System.Windows.Documents.Paragraph>().ToList();
        for (int pi = 0; pi < paragraphs.Count; pi++)
        {
            foreach (var inline in paragraphs[pi].Inlines)
            {
                if (inline is System.Windows.Documents.Run wpfRun)
                {
                    // Zero-width spaces are stripped, and a run that becomes empty is skipped
                    // entirely.
                    var content = wpfRun.Text.Replace("\u200B", "");
                    if (content.Length == 0) continue;
                    // Converts back to a logical size, for example 24 on screen at scale 2 gives
                    // 12.
                    var screenSize = wpfRun.FontSize / scale;
                    float? runFontSize = null;
                    // Sizes under 3 leave FontSize null, so the run inherits the overall size.
                    if (screenSize >= 3)
                    {
                        float clamped = (float)ClampFontSize(screenSize, 16);
                        // A size within 0.05 of the overall size becomes null; for example,
                        // overall 12 and clamped 12.02 give null.
                        runFontSize = Math.Abs(clamped - overallFontSize) < 0.05f ? null : clamped;
                    }
                    // 如果 inline.Foreground 透明(说明是 fallback 渲染路径,真正的颜色存在 Tag 里),
                    // 优先从 Tag 取原始颜色,避免后续 sync-back 把文字"洗"成透明。
                    var tag = wpfRun.Tag as Elvavio.Engine.Document.TextRun;
                    Elvavio.Engine.Core.ColorRgba resolvedColor;
                    // A colour stored on the tagged source run wins over anything read from the
                    // inline.
                    if (tag?.Color is Elvavio.Engine.Core.ColorRgba tagColor)
                    {
                        resolvedColor = tagColor;
                    }
                    else
                    {
                        var inlineColor = FromBrush(wpfRun.Foreground);
                        // A fully transparent foreground is replaced by overallColor when one is
                        // given; otherwise the transparent colour is kept.
                        resolvedColor = inlineColor.A == 0 ? (overallColor ?? inlineColor) : inlineColor;
                    }
                    // A colour equal to the overall colour becomes null, so the run inherits it.
                    Elvavio.Engine.Core.ColorRgba? runColor = overallColor is { } && ColorEquals(resolvedColor, overallColor.Value)
                        ? null
                        : resolvedColor;
                    // Bold and Italic are true only for exactly Bold weight and Italic style;
                    // other weights and Oblique read as false.
                    runs.Add(new Elvavio.Engine.Document.TextRun
                    {
                        Text = content, FontSize = runFontSize, FontFamily = wpfRun.FontFamily?.Source,
                        Bold = wpfRun.FontWeight == System.Windows.FontWeights.Bold,
                        Italic = wpfRun.FontStyle == System.Windows.FontStyles.Italic,
                        Underline = wpfRun.TextDecorations?.Contains(System.Windows.TextDecorations.Underline[0]) ?? false,
                        Strikethrough = wpfRun.TextDecorations?.Contains(System.Windows.TextDecorations.Strikethrough[0]) ?? false,
                        Color = runColor
                    });
                }
                else if (inline is System.Windows.Documents.LineBreak)
                {
                    // A LineBreak appends '\n' to the last run, or creates a "\n" run if no run
                    // exists yet.
                    if (runs.Count > 0) runs[runs.Count - 1].Text += "\n";
                    else runs.Add(new Elvavio.Engine.Document.TextRun { Text = "\n" });
                }
            }
            // Each paragraph end adds a '\n' in the same way, matching the '\n' boundaries used by
            // Text.Split.
            if (runs.Count > 0) runs[runs.Count - 1].Text += "\n";
            else runs.Add(new Elvavio.Engine.Document.TextRun { Text = "\n" });
        }
        // 删除末尾多余的 '\n' 标记（最后一段不加）
        if (runs.Count > 0)
        {
            // Removes the final '\n'. For example, paragraph "ab", LineBreak, "cd" gives "ab\n",
            // then "cd\n" at the paragraph end, trimmed to "cd". A last run made only of the
            // marker is dropped.
            var lastRun = runs[runs.Count - 1];
            if (lastRun.Text.Length > 0 && lastRun.Text[lastRun.Text.Length - 1] == '\n')
                lastRun.Text = lastRun.Text.Substring(0, lastRun.Text.Length - 1);
            if (lastRun.Text.Length == 0) runs.RemoveAt(runs.Count - 1);
        }
        return runs;
    }

    /// <summary>反向：WPF 的 Brush 拆回 ColorRgba（非纯色画刷时为不透明黑色）。</summary>
    private static Elvavio.Engine.Core.ColorRgba FromBrush(System.Windows.Media.Brush? brush)
    {
        // Copies the A, R, G and B channels from a solid brush; any other brush, or null, becomes
        // opaque black.
        if (brush is System.Windows.Media.SolidColorBrush scb)
            return Elvavio.Engine.Core.ColorRgba.FromArgb(scb.Color.A, scb.Color.R, scb.Color.G, scb.Color.B);
        return Elvavio.Engine.Core.ColorRgba.FromArgb(255, 0, 0, 0);
    }

    /// <summary>浮点 ARGB 近似相等——用于把"跟段落级匹配的颜色"正确折叠回段落字段。</summary>
    private static bool ColorEquals(Elvavio.Engine.Core.ColorRgba a, Elvavio.Engine.Core.ColorRgba b)
        => Math.Abs(a.R - b.R) < 1f / 255 &&
           Math.Abs(a.G - b.G) < 1f / 255 &&
           Math.Abs(a.B - b.B) < 1f / 255 &&
           Math.Abs(a.A - b.A) < 1f / 255;

    /// <summary>
    /// Non-finite results become 1, and all others are floored at 1; for example, 12 at scale 1.5
    /// gives 18, and 0.4 at scale 1 gives 1.
    /// </summary>
    private static double ToScreenFontSize(double logicalSize, double scale)
    {
        double screenSize = logicalSize * scale;
        if (double.IsNaN(screenSize) || double.IsInfinity(screenSize)) return 1;
        return Math.Max(1, screenSize);
    }
}
}
