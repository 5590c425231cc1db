/*
 * Pushes board element state into the WPF controls that display it, and handles the text-style
 * commands of the window. InvalidateAfterEffects is the shared refresh that most handlers here end
 * with. It redraws the canvas, reapplies opacity and drop shadows to each selected element's host
 * control, and re-styles text blocks. The format brush is a small state machine held in
 * _formatBrushSample, _formatBrushSource and _formatBrushPendingTarget. A button click captures a
 * sample whose font size is kept as a logical size (screen DIP ÷ scale), and
 * ApplyFormatBrushSampleToSelection converts it back to DIP at the current zoom, writes it into
 * the edit-session selection and then cancels the brush. Style buttons, sliders and combos either
 * write into the active text selection or set the element-level value and clear the matching
 * per-run overrides so that value shows.
 */
using Elvavio.Engine.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Elvavio.Engine.Document;
using Elvavio.Engine.Input;
using Elvavio.TextEditor;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using TextRun = Elvavio.TextEditor.TextRun;

namespace telveTia;

/// <summary>
/// 文本与效果相关逻辑：WPF 视觉效果、文本视觉刷新、格式刷、文本样式。
/// </summary>
public partial class MainWindow
{
    // ====================================================================
    // WPF 视觉效果：Opacity / DropShadowEffect
    // ====================================================================
    private void InvalidateAfterEffects()
    {
        // The whole canvas is invalidated, but effects and visuals below are reapplied only to the
        // selected elements, so unselected elements keep whatever their controls last received.
        InvalidateCanvas();
        var selected = _engine.SelectedElements;
        foreach (var el in selected)
        {
            // Effects are applied before the host is invalidated or re-styled, so the redraw
            // already sees the new opacity and shadow. Text hosts are refreshed through
            // ApplyTextVisuals rather than InvalidateVisual.
            ApplyWpfEffects(el);
            if (el is ShapeElement s && _shapeControls.TryGetValue(el.Id, out var wpf)) wpf.InvalidateVisual();
            else if (el is IconElement icon && _iconControls.TryGetValue(el.Id, out var iconWpf)) iconWpf.InvalidateVisual();
            else if (el is TextElement t && _textControls.TryGetValue(el.Id, out var tb)) ApplyTextVisuals(tb, t);
        }
        SyncMediaControls();
        // Runs last so the shadow button reflects the effects just pushed to the controls.
        RefreshShapeShadowButton();
    }

    private void RefreshShapeShadowButton()
    {
        // 阴影按钮状态跟随首个非笔迹选中元素的阴影设置。
        var s = _engine.SelectedElements.FirstOrDefault(x => x is not StrokeElement);
        // With nothing selected, or only strokes selected, the button keeps its previous look.
        if (s == null) return;
        SetShadowButtonVisual(ShapeShadowBtn, s.Effects.HasShadow, ToShadowParams(s.Effects));
    }

    private void ApplyWpfEffects(BoardElement el)
    {
        var e = el.Effects;
        // Elements without an Effects object are left alone, including their current opacity and
        // shadow.
        if (e == null) return;
        // Hosts are looked up by element Id in the per-type control maps; other element types, or
        // elements with no registered control, get no host and are skipped.
        FrameworkElement? host = el switch
        {
            TextElement t => _textControls.GetValueOrDefault(t.Id),
            ShapeElement s => _shapeControls.GetValueOrDefault(s.Id),
            IconElement i => _iconControls.GetValueOrDefault(i.Id),
            _ => null
        };
        if (host == null) return;

        // Opacity is set for every host kind before the shadow branches split.
        host.Opacity = e.Opacity;

        // Shapes and icons take their shadow from Effects and get a WPF shadow only for
        // ShadowKind.Drop; any other kind clears the effect. The return keeps them out of the text
        // path below.
        if (el is ShapeElement or IconElement)
        {
            if (e.HasShadow && e.ShadowKind == ShadowKind.Drop)
            {
                // WPF 阴影方向：0=向右；角度逆时针向上，所以取补角。
                var c = e.ShadowColor;
                // Worked example: an angle of 45 becomes 315 and an angle of 0 gives (360 - 0) %
                // 360 = 0, so both map into WPF's 0–359 range.
                var wpfDir = (360 - e.ShadowAngle) % 360;
                // The colour's own alpha is multiplied by the shadow opacity, so alpha 0.8 with
                // opacity 0.5 gives 0.4. The clamp keeps the product inside WPF's 0–1 opacity
                // range.
                var shadowOpacity = Math.Clamp(c.A * e.ShadowOpacity, 0, 1);
                // Each channel passes through CorrectShadowChannel and is then scaled by 255,
                // clamped and truncated to a byte. A corrected 0.5 becomes 127.5 and then 127.
                var sr = CorrectShadowChannel(c.R);
                var sg = CorrectShadowChannel(c.G);
                var sb = CorrectShadowChannel(c.B);
                // Blur and depth follow the viewport zoom so the shadow keeps its size relative to
                // the element. For example, blur 4 at scale 1.5 gives a BlurRadius of 18, and
                // distance 5 at scale 2 gives a depth of 10.
                host.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(
                        (byte)Math.Clamp(sr * 255, 0, 255),
                        (byte)Math.Clamp(sg * 255, 0, 255),
                        (byte)Math.Clamp(sb * 255, 0, 255)),
                    Opacity = shadowOpacity,
                    BlurRadius = e.ShadowBlur * _engine.Viewport.Scale * 3,
                    ShadowDepth = e.ShadowDistance * _engine.Viewport.Scale,
                    Direction = wpfDir
                };
            }
            else
            {
                // Clearing the effect removes a shadow left from an earlier call when the shadow
                // is turned off or is not a drop shadow.
                host.Effect = null;
            }
            return;
        }

        // Text elements read their shadow from TextEffects instead of Effects, and this path does
        // not check ShadowKind, so any HasShadow produces a drop shadow.
        var textEffects = el is TextElement textEl ? textEl.TextEffects : el.Effects;
        if (textEffects.HasShadow)
        {
            var c = textEffects.ShadowColor;
            var wpfDir = (360 - textEffects.ShadowAngle) % 360;
            var shadowOpacity = Math.Clamp(c.A * textEffects.ShadowOpacity, 0, 1);
            var sr = CorrectShadowChannel(c.R);
            var sg = CorrectShadowChannel(c.G);
            var sb = CorrectShadowChannel(c.B);
            host.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(
                    (byte)Math.Clamp(sr * 255, 0, 255),
                    (byte)Math.Clamp(sg * 255, 0, 255),
                    (byte)Math.Clamp(sb * 255, 0, 255)),
                Opacity = shadowOpacity,
                BlurRadius = textEffects.ShadowBlur * _engine.Viewport.Scale * 3,
                ShadowDepth = textEffects.ShadowDistance * _engine.Viewport.Scale,
                Direction = wpfDir
            };
        }
        else
        {
            host.Effect = null;
        }
    }

    /// <summary>
    /// Updates only the presentation of a text host, whose Border must wrap a Grid.
    /// OutlinedTextBlock children get the full style set, while a RichTextBox child gets only font
    /// size, family and colour.
    /// </summary>
    private void ApplyTextVisuals(Border border, TextElement text)
    {
        // 只刷视觉，不写 Text。
        if (border.Child is not Grid grid) return;
        // 字号缩放走 ClampFontSize + scale。
        var screenFontSize = ClampFontSize(text.FontSize, 16) * _engine.Viewport.Scale;
        var brush = ToBrush(text.Color);
        foreach (var child in grid.Children)
        {
            if (child is OutlinedTextBlock otb)
            {
                otb.TextColor = brush;
                otb.FontSize = screenFontSize;
                otb.FontFamily = new FontFamily(text.FontFamily);
                otb.Bold = text.Bold;
                otb.Italic = text.Italic;
                otb.Underline = text.Underline;
                otb.Strikethrough = text.Strikethrough;
                otb.TextAlignment = ToTextAlignment(text.TextAlign);
                otb.TextVAlign = ToVerticalAlignment(text.VerticalAlign);
                otb.LineHeight = ResolveTextLineHeightScreen(text, _engine.Viewport.Scale);
                // 可视区 Scale 缩放时，垂直居中必须使用缩放后的显示盒子尺寸。
                otb.BoxWidth = text.LayoutBounds.Width * _engine.Viewport.Scale;
                // Box sizes are the layout bounds scaled by zoom, matching the scaled font so
                // alignment inside the box stays correct.
                otb.BoxHeight = text.LayoutBounds.Height * _engine.Viewport.Scale;
                // A missing element outline colour sets the block's outline brush to null.
                otb.OutlineColor = text.TextOutlineColor is { } oc ? ToBrush(oc) : null;
                otb.OutlineWidth = text.TextOutlineWidth * _engine.Viewport.Scale;
                // 字间距/段上下间距按可视区缩放。
                otb.CharacterSpacing = text.CharacterSpacing * _engine.Viewport.Scale;
                // Paragraph spacing is stored in points, so it is converted to pixels before being
                // scaled by the zoom.
                otb.ParagraphSpacingBefore = TypographyUnits.PointsToPixels(text.ParagraphSpacingBefore) * _engine.Viewport.Scale;
                otb.ParagraphSpacingAfter = TypographyUnits.PointsToPixels(text.ParagraphSpacingAfter) * _engine.Viewport.Scale;
                otb.TextEffects = text.TextEffects;
                // Run font sizes are normalized before the runs are scaled to screen. An element
                // with no runs sets Runs to null, and the block then draws with the element-level
                // style set above.
                NormalizeTextRunFontSizes(text);
                // 逐字格式按可视区缩放后传给 OutlinedTextBlock。
                otb.Runs = text.Runs.Count > 0
                    ? ScaleTextRunsToScreen(text.Runs, _engine.Viewport.Scale)
                    : null;
            }
            else if (child is RichTextBox rtb)
            {
                // The editing box converts through ToScreenFontSize, not ClampFontSize, so its
                // size can differ from the OutlinedTextBlock path for the same text.
                rtb.FontSize = ToScreenFontSize(text.FontSize, _engine.Viewport.Scale);
                rtb.FontFamily = new FontFamily(text.FontFamily);
                rtb.Foreground = brush;
            }
        }
    }

    // ====================================================================
    // 格式刷：提取 / 应用
    // ====================================================================
    private void FormatBrushBtn_Click(object sender, RoutedEventArgs e)
    {
        // The brush acts only on a selected text. Because this check comes before the active-brush
        // check, clicking with no text selected does not cancel a running brush.
        var text = _engine.SelectedTextItems.FirstOrDefault();
        if (text == null)
        {
            FbLog("按钮点击：无选中文本 → 直接返回");
            return;
        }

        // A second click while a sample is held turns the brush off instead of taking a new
        // sample.
        if (_formatBrushSample != null)
        {
            FbLog($"按钮点击：已激活 → 取消格式刷（源Id={_formatBrushSource?.Id.ToString()[..8]}）");
            CancelFormatBrush();
            return;
        }
        // Locked texts cannot serve as the source; the user gets a status message instead.
        if (text.IsLocked)
        {
            FbLog($"按钮点击：源文本已锁定 Id={text.Id.ToString()[..8]} → 拒绝");
            StatusText.Text = "该文本已锁定，无法作为格式刷来源";
            return;
        }
        FbLog($"按钮点击：开始提取样本，源文本 Id={text.Id.ToString()[..8]} Text='{Short(text.Text)}'");
        var sample = BuildFormatBrushSample(text);
        if (sample == null)
        {
            FbLog("按钮点击：样本提取失败(null) → 不激活");
            return;
        }
        FbLog($"按钮点击：样本提取成功 FontSize={sample.FontSize} Family='{sample.FontFamily}' " +
              $"B={sample.Bold} I={sample.Italic} U={sample.Underline} S={sample.Strikethrough} ColorArgb={sample.ColorArgb:X8}");
        // Activation stores the sample and source, clears any pending target and highlights the
        // button. ApplyFormatBrushSampleToSelection and CancelFormatBrush read and reset these
        // fields.
        _formatBrushSample = sample;
        _formatBrushSource = text;
        _formatBrushPendingTarget = null;
        FormatBrushBtn.Background = new SolidColorBrush(Color.FromRgb(224, 138, 0));
        StatusText.Text = "格式刷：点击要应用格式的文本（悬停文本框可见格式刷光标）";
    }

    private TextRun? BuildFormatBrushSample(TextElement text)
    {
        // 仅当当前会话就是目标文本、且确有选区时取选区起点的样式；否则回退到元素整体样式。
        FbLog($"BuildSample.进入 UseSelfDrawn=true _editSession={(_editSession != null)} " +
              $"_editingTextId={_editingTextId?.ToString()[..8]} 目标Id={text.Id.ToString()[..8]}");
        // A selection-based sample requires all three conditions: an active session, that session
        // editing this same text, and a non-empty selection. The style is read at SelectionLeft,
        // the start of the selection.
        if (_editSession != null && _editingTextId == text.Id && _editSession.HasSelection)
        {
            var left = _editSession.SelectionLeft;
            var sample = _editSession.GetStyleAt(left);
            FbLog($"BuildSample.取编辑选区样式 SelectionLeft={left} SelectionRight={_editSession.SelectionRight}");
            // The clone is normalized rather than the run returned by the session, so the
            // session's own run is not modified here.
            var cloned = sample.Clone();
            NormalizeSampleFontSize(ref cloned);
            return cloned;
        }
        // 模型字号为逻辑值：按 scale 换算回屏幕 DIP。
        var sc = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1d;
        // The fallback converts the element's logical size to screen DIP so both paths hand
        // NormalizeSampleFontSize a DIP value. Either way the stored sample ends up holding a
        // logical size.
        var screenFont = ToScreenFontSize(text.FontSize, _engine.Viewport.Scale);
        FbLog($"BuildSample.回退：用元素整体样式造样本（编辑中={_editingTextId == text.Id} 有选区={_editSession?.HasSelection}）"
              + $" scale={sc:F6} 逻辑字号={text.FontSize} → 屏幕DIP={screenFont:F3}");
        // The empty Text makes the sample a style carrier only; colour is stored as packed ARGB
        // like the runs it will be applied to.
        var fallback = new TextRun
        {
            Text = "",
            FontSize = (float)screenFont,
            FontFamily = text.FontFamily,
            Bold = text.Bold,
            Italic = text.Italic,
            Underline = text.Underline,
            Strikethrough = text.Strikethrough,
            ColorArgb = ToArgb(text.Color),
        };
        NormalizeSampleFontSize(ref fallback);
        return fallback;
    }

    private void NormalizeSampleFontSize(ref TextRun sample)
    {
        // 换算点：屏幕DIP ÷ scale → 逻辑字号
        var sc = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1d;
        // Non-positive sizes are left as they are. Otherwise, for example, 36 DIP at scale 1.5 is
        // stored as 24.
        if (sample.FontSize <= 0) return;
        var logical = (float)(sample.FontSize / sc);
        FbLog($"NormalizeSampleFontSize 屏幕DIP={sample.FontSize:F2} ÷ scale={sc:F4} → 逻辑字号={logical:F2}");
        sample.FontSize = logical;
    }

    private float DenormalizeSampleFontSize(float logicalFontSize)
    {
        // 换算点：逻辑字号 × scale → 屏幕DIP。
        var sc = _engine.Viewport.Scale > 0 ? _engine.Viewport.Scale : 1d;
        // Non-positive sizes pass through unchanged. Converting at apply time means a sample
        // stored as 24 is written as 48 DIP at scale 2, whatever zoom it was taken at.
        if (logicalFontSize <= 0) return logicalFontSize;
        var screen = (float)ToScreenFontSize(logicalFontSize, sc);
        FbLog($"DenormalizeSampleFontSize 逻辑字号={logicalFontSize:F2} × scale={sc:F4} → 屏幕DIP={screen:F2}");
        return screen;
    }

    private void CancelFormatBrush()
    {
        FbLog($"CancelFormatBrush.取消 源Id={_formatBrushSource?.Id.ToString()[..8]} " +
              $"pending={_formatBrushPendingTarget?.ToString()[..8]}");
        // Resetting all three fields returns the brush to its inactive state;
        // ApplyFormatBrushSampleToSelection reads the sample field to decide whether to act.
        _formatBrushSample = null;
        _formatBrushSource = null;
        _formatBrushPendingTarget = null;
        FormatBrushBtn.Background = BrushesFor(false);
        var sel = _engine.SelectedElements;
        // The status line falls back to the selection count, or to empty when nothing is selected.
        StatusText.Text = sel != null && sel.Count > 0 ? $"已选中 {sel.Count} 个元素" : "";
        // 退出格式刷：恢复默认光标
        CanvasElement.Cursor = Cursors.Arrow;
        // The element currently under the mouse may carry its own brush cursor, so it is reset
        // along with the canvas.
        if (System.Windows.Input.Mouse.DirectlyOver is FrameworkElement fe)
            fe.Cursor = Cursors.Arrow;
    }

    private void ApplyFormatBrushSampleToSelection(TextElement target)
    {
        // 仅当有编辑会话且确有选区时应用，无选区仅清 pending 保留样本。
        var sample = _formatBrushSample;
        // Nothing happens without both a held sample and an open edit session.
        if (sample == null || _editSession == null)
        {
            FbLog($"ApplySample.进入但 sample={sample != null} _editSession={_editSession != null} → 直接返回");
            return;
        }
        // An empty selection keeps the sample so the user can still drag a selection; only the
        // pending target is dropped.
        if (!_editSession.HasSelection)
        {
            FbLog($"ApplySample.无选区 → 只清 pending，保留样本");
            _formatBrushPendingTarget = null;
            return;
        }
        FbLog($"ApplySample.应用选区 [{_editSession.SelectionLeft},{_editSession.SelectionRight}) " +
              $"FontSize={sample.FontSize} Family='{sample.FontFamily}' B={sample.Bold} I={sample.Italic} " +
              $"U={sample.Underline} S={sample.Strikethrough} ColorArgb={sample.ColorArgb:X8}");
        DumpSessionRuns("ApplySample.应用前");
        // The DIP size is computed once before the callback, so every run in the selection
        // receives the same size at the current zoom.
        var dipFontSize = DenormalizeSampleFontSize(sample.FontSize);
        // Seven properties are copied from the sample, replacing those style properties on the
        // selected runs.
        _editSession.ApplyStyleToSelection(r =>
        {
            r.FontSize = dipFontSize;
            r.FontFamily = sample.FontFamily;
            r.Bold = sample.Bold;
            r.Italic = sample.Italic;
            r.Underline = sample.Underline;
            r.Strikethrough = sample.Strikethrough;
            r.ColorArgb = sample.ColorArgb;
        });
        // The consistency result is only logged and does not change the flow.
        var afterOk = SessionRunsConsistent(_editSession, out var u);
        FbLog($"ApplySample.应用后 一致性={afterOk} {u}");
        DumpSessionRuns("ApplySample.应用后");
        // 同步渲染器并刷新画布，然后退出格式刷。
        SyncEditSessionToRenderer(target);
        InvalidateCanvas();
        CancelFormatBrush();
    }

    // ====================================================================
    // 文本样式：粗体/斜体/下划线/删除线 按钮 + 文本描边色/粗细/样式 + 填充/描边透明度
    // 对文本/形状统一作用；形状走元素级 Text*/Underline/Strikethrough。
    // ====================================================================
    /// <summary>当前上下文是否作用于形状文字（编辑中形状文字，或选中了封闭图形）。</summary>
    private bool IsShapeTextContext() =>
        _editingShapeTextId != null || _engine.SelectedClosedShapeItems.Any();

    /// <summary>统一切换：优先作用于编辑中的形状文字选区；其次作用于编辑中文本的文字选区；
    /// 否则回退到所有选中的封闭图形与文本。
    /// <paramref name="clearShapeRuns"/>/<paramref name="clearTextRuns"/>：
    ///   为 true 时清除逐字的 Bold/Italic/Underline/Strikethrough 覆盖，使元素级样式生效。</summary>
    private void ApplyToggleTextStyle(Action<Elvavio.Engine.Document.TextRun> applyRun,
        Action<ShapeElement> applyShape, Action<TextElement, Elvavio.Engine.Document.TextRun?> applyText,
        bool clearShapeRuns, bool clearTextRuns)
    {
        // The selection paths take priority. If the shape-text selection write returns false,
        // control falls through to the text-selection path, and then to element-level changes.
        if (_editingShapeTextId != null)
        {
            if (ApplyShapeStyleToSelection(applyRun))
            {
                InvalidateAfterEffects();
                return;
            }
        }
        if (_editingTextId != null)
        {
            if (ApplyStyleToSelection(applyRun))
            {
                // 文字选区样式已应用：刷新正在编辑的文本。
                var t = _engine.SelectedTextItems.FirstOrDefault(x => x.Id == _editingTextId.Value);
                // The edited text is refreshed only if it is among the selected texts, but the
                // shared refresh runs either way.
                if (t != null) ApplyTextRefresh(t);
                InvalidateAfterEffects();
                return;
            }
        }
        // changed records whether any element was touched, so the refresh is skipped when nothing
        // is selected.
        var changed = false;
        // 非编辑中的形状文字（选中了封闭图形）
        foreach (var s in _engine.SelectedClosedShapeItems)
        {
            applyShape(s);
            if (clearShapeRuns)
            {
                foreach (var r in s.Runs)
                {
                    // Nulling the per-run flags removes their overrides so the element-level value
                    // just toggled shows on every character.
                    r.Bold = null;
                    r.Italic = null;
                    r.Underline = null;
                    r.Strikethrough = null;
                }
            }
            changed = true;
        }
        // 非编辑中的文本（选中了文本）
        foreach (var t in _engine.SelectedTextItems)
        {
            // The fallback always passes null as the run argument.
            applyText(t, null);
            if (clearTextRuns)
            {
                foreach (var r in t.Runs)
                {
                    r.Bold = null;
                    r.Italic = null;
                    r.Underline = null;
                    r.Strikethrough = null;
                }
            }
            ApplyTextRefresh(t);
            changed = true;
        }
        if (changed) InvalidateAfterEffects();
    }

    /// <summary>
    /// For runs, Bold != true maps null or false to true and true to false. Elements each flip
    /// their own flag, so a mix of one bold and one plain text swaps states rather than becoming
    /// uniform. All four style buttons clear run overrides on both shapes and texts.
    /// </summary>
    private void BoldBtn_Click(object sender, RoutedEventArgs e) => ApplyToggleTextStyle(run =>
        run.Bold = run.Bold != true, s => s.TextBold = !s.TextBold, (te, _) => te.Bold = !te.Bold,
        true, true);

    private void ItalicBtn_Click(object sender, RoutedEventArgs e) => ApplyToggleTextStyle(run =>
        run.Italic = run.Italic != true, s => s.TextItalic = !s.TextItalic, (te, _) => te.Italic = !te.Italic,
        true, true);

    private void UnderlineBtn_Click(object sender, RoutedEventArgs e) => ApplyToggleTextStyle(run =>
        run.Underline = run.Underline != true, s => s.Underline = !s.Underline, (te, _) => te.Underline = !te.Underline,
        true, true);

    private void StrikeBtn_Click(object sender, RoutedEventArgs e) => ApplyToggleTextStyle(run =>
        run.Strikethrough = run.Strikethrough != true, s => s.Strikethrough = !s.Strikethrough, (te, _) => te.Strikethrough = !te.Strikethrough,
        true, true);

    /// <summary>
    /// Only selected TextElements are affected. Width 0 and null colours remove the element outline
    /// and every per-run outline override.
    /// </summary>
    private void TextOutlineNoneBtn_Click(object sender, RoutedEventArgs e)
    {
        // 正文文本描边（TextElement 专属）：清除元素级与逐字描边。
        foreach (var te in _engine.SelectedTextItems)
        {
            te.TextOutlineColor = null;
            te.TextOutlineWidth = 0;
            foreach (var r in te.Runs)
            {
                r.TextOutlineColor = null;
                r.TextOutlineWidth = null;
            }
        }
        var textSel = _engine.SelectedTextItems.FirstOrDefault();
        // Only the first selected text's panel is refreshed to show the cleared outline.
        if (textSel != null) RefreshTextPanel(textSel);
        InvalidateAfterEffects();
    }

    private void TextOutlineColorBtn_Click(object sender, RoutedEventArgs e) => OpenColorPanel(ColorTarget.TextOutline, TextOutlineColorBtn);

    private void TextOutlineWidthSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler does nothing while _suppressStyleEvents is set. The same guard is used by
        // the other slider and combo handlers below.
        if (_suppressStyleEvents) return;
        var w = (float)e.NewValue;
        // The label uses one decimal, so 1.5 displays as "1.5 px" and 2 as "2.0 px".
        TextOutlineWidthValue.Text = $"{w:0.0} px";
        // 编辑会话中但只选中文本、没划选区时，回退到整个字段改
        if (ApplyStyleToSelection(run => run.TextOutlineWidth = w))
        {
            // 有选区时样式已写入选区：刷新所选文本。
            var selectedText = _engine.SelectedTextItems.FirstOrDefault();
            if (selectedText != null) ApplyTextRefresh(selectedText);
            InvalidateAfterEffects();
        }
        else
        {
            // 无编辑会话 / 无选区：统一回退到整个字段改（元素级 + 清覆盖）
            foreach (var t in _engine.SelectedTextItems)
            {
                // The element-level fallback covers only selected TextElements and clears the
                // per-run widths so the new width applies to every character.
                t.TextOutlineWidth = w;
                foreach (var r in t.Runs) r.TextOutlineWidth = null;
            }
            InvalidateAfterEffects();
        }
    }


    private void TextOutlineStyleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        if (TextOutlineStyleCombo.SelectedIndex < 0) return;
        // The combo index is cast straight to StrokeStyleKind, so its item order must match the
        // enum order. An index of -1 is rejected above.
        var style = (StrokeStyleKind)TextOutlineStyleCombo.SelectedIndex;
        // 编辑会话中但只选中文本、没划选区时，回退到整个字段改
        if (ApplyStyleToSelection(run => run.TextOutlineStyle = style))
        {
            // 有选区时样式已写入选区：刷新所选文本。
            var selectedText = _engine.SelectedTextItems.FirstOrDefault();
            if (selectedText != null) ApplyTextRefresh(selectedText);
            InvalidateAfterEffects();
        }
        else
        {
            // 无编辑会话 / 无选区：统一回退到整个字段改（元素级 + 清覆盖）
            foreach (var t in _engine.SelectedTextItems)
            {
                t.TextOutlineStyle = style;
                foreach (var r in t.Runs) r.TextOutlineStyle = null;
            }
            InvalidateAfterEffects();
        }
    }

    private void TextFillPatternCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressStyleEvents) return;
        InvalidateAfterEffects();
    }

    private void TextFillOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var a = (float)e.NewValue;
        // The slider value is used directly as the alpha, and the label shows it times
        // PercentScale with no decimals.
        TextFillOpacityValue.Text = $"{a * PercentScale:0}%";
        foreach (var t in _engine.SelectedTextItems)
        {
            var c = t.Color;
            // Only alpha changes; RGB is kept. Clearing run colours removes per-character colour
            // overrides entirely, not just their alpha.
            t.Color = new ColorRgba(c.R, c.G, c.B, a);
            foreach (var r in t.Runs) r.Color = null;
        }
        InvalidateAfterEffects();
    }

    private void TextOutlineOpacitySlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressStyleEvents) return;
        var a = (float)e.NewValue;
        TextOutlineOpacityValue.Text = $"{a * PercentScale:0}%";
        foreach (var t in _engine.SelectedTextItems)
        {
            // Texts without an outline colour keep none, since there is no colour to give the new
            // alpha to.
            if (t.TextOutlineColor is { } c)
            {
                t.TextOutlineColor = new ColorRgba(c.R, c.G, c.B, a);
            }
            // Run outline colours are cleared for every selected text, including those with no
            // element-level outline colour.
            foreach (var r in t.Runs) r.TextOutlineColor = null;
        }
        InvalidateAfterEffects();
    }
}
