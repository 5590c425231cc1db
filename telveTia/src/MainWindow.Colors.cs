/*
 * Builds and runs a popup color picker for the main window. ShowColorPanel fills the popup with an
 * optional no-color entry, recent colors, standard colors, a generated 10×9 HSL matrix and two
 * buttons that open other pickers. Every preview and apply path reads the shared field
 * _activeColorTarget to choose between the current page background and the selected elements.
 * Hovering a swatch calls PreviewColor, leaving it calls RestoreColorPreview, and clicking calls
 * ApplyColor before closing the popup. ApplyColor clears _colorPreviewBackup and moves the chosen
 * hex to the front of _recentBgColors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.TextEditor;

namespace telveTia;

public partial class MainWindow
{
    // ── 颜色选择器 ──

    private void ShowColorPanel(ColorTarget target, Button placementTarget)
    {
        // The target is kept in a field, not passed along, because the swatch handlers and
        // PreviewColor, RestoreColorPreview and ApplyColor read it later.
        _activeColorTarget = target;
        // A new popup is built on every call and stored in the field, so the swatch click handlers
        // and buttons can close it.
        _bgColorPopup = new Popup
        {
            PlacementTarget = placementTarget,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        // StaysOpen is false, so a click outside closes the popup, and so does a swatch click;
        // every close runs RestoreColorPreview.
        _bgColorPopup.Closed += (_, _) => RestoreColorPreview();

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 254, 251)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 221, 212)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            MaxWidth = 260,
            Effect = new DropShadowEffect
            {
                Color = Color.FromArgb(64, 0, 0, 0),
                BlurRadius = 12,
                ShadowDepth = 2,
                Opacity = 0.5,
            },
        };

        var panel = new StackPanel();

        // Only shape fill, shape border and the two stroke targets get a no-color entry; text,
        // shadow and background targets do not.
        if (target == ColorTarget.ShapeFill || target == ColorTarget.ShapeBorder
            || target == ColorTarget.ShapeBorderStroke || target == ColorTarget.LineStroke)
        {
            panel.Children.Add(CreateNoColorOption(target));
            panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        }

        // 最近使用
        if (_recentBgColors.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text  = "最近使用",
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                FontSize   = 11,
                Margin     = new Thickness(0, 0, 0, 6),
            });
            var recentPanel = new WrapPanel();
            // At most ten recent colors are shown; ApplyColor never trims the list itself.
            foreach (var hex in _recentBgColors.Take(10))
                recentPanel.Children.Add(CreateColorSwatch(hex, "recent"));
            panel.Children.Add(recentPanel);
            panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        }

        // 标准色
        panel.Children.Add(new TextBlock
        {
            Text  = "标准色",
            Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
            FontSize   = 11,
            Margin     = new Thickness(0, 0, 0, 6),
        });
        var stdPanel = new WrapPanel();
        foreach (var hex in StandardBgColors)
            stdPanel.Children.Add(CreateColorSwatch(hex, "std"));
        panel.Children.Add(stdPanel);
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });

        // 10×9 色板矩阵（每行一级明度，每列一个色相）
        var matrixPanel = new UniformGrid { Columns = 10, Rows = 9 };
        var matrix = BuildColorMatrix();
        foreach (var hex in matrix)
            matrixPanel.Children.Add(CreateColorSwatch(hex, "matrix"));
        panel.Children.Add(matrixPanel);
        panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });

        // 更多颜色
        var moreBtn = new Button
        {
            Content = "更多颜色…",
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 6, 4, 6),
            Cursor = Cursors.Hand,
        };
        moreBtn.Click += (_, _) =>
        {
            // The popup is closed first, which fires Closed and restores any preview before the
            // other picker opens.
            _bgColorPopup!.IsOpen = false;
            OpenCustomColorDialog();
        };
        panel.Children.Add(moreBtn);

        // 拾色器按钮
        var screenPickerBtn = new Button
        {
            Content = "拾色器",
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81)),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(4, 6, 4, 6),
            Cursor = Cursors.Hand,
        };
        screenPickerBtn.Click += (_, _) =>
        {
            _bgColorPopup!.IsOpen = false;
            OpenScreenColorPicker();
        };
        panel.Children.Add(screenPickerBtn);

        border.Child = panel;
        _bgColorPopup.Child = border;
        // Opening the popup only after its child is set means the whole panel is in place when it
        // first shows.
        _bgColorPopup.IsOpen = true;
    }

    /// <summary>
    /// 10×9 色板矩阵：行 = 明度（Lightness），列 = 色相（Hue）。
    /// 色相等间距，共 10 级（36° 步长）。
    /// 明度从 92% 起递减，共 9 级（7.75 个百分点步长）。
    /// 饱和度统一 75%。
    /// </summary>
    private static List<string> BuildColorMatrix()
    {
        // The result holds 90 hex strings: lightness runs from 0.92 at row 0 down to 0.92 − 8 ×
        // 0.0775 = 0.30 at row 8, and hue steps 0°, 36°, … 324°.
        var result = new List<string>();
        const int L = 9, H = 10;
        for (int li = 0; li < L; li++)
        {
            double lightness = 0.92 - li * 0.0775;
            for (int hi = 0; hi < H; hi++)
            {
                var (r, g, b) = HslToRgb(hi * 36.0, 0.75, lightness);
                // X2 gives two uppercase hex digits per channel; for example hue 0 at lightness
                // 0.92 yields #FADBDB.
                result.Add($"#{r:X2}{g:X2}{b:X2}");
            }
        }
        return result;
    }

    private static (byte, byte, byte) HslToRgb(double h, double s, double l)
    {
        // This is the usual HSL formula, where a is the chroma. For h=0, s=0.75 and l=0.92:
        // a=(1−0.84)×0.75=0.12, x=0 and m=0.86, so red is 0.98×255≈250 and green and blue are
        // 0.86×255≈219.
        double a = (1 - Math.Abs(2 * l - 1)) * s;
        double x = a * (1 - Math.Abs((h / 60.0) % 2 - 1));
        double m = l - a / 2;
        double rp = 0, gp = 0, bp = 0;
        // The 60° sector decides which channel gets a and which gets x. Hue is expected in
        // [0,360), and anything from 300 up falls into the last branch.
        if (h < 60) { rp = a; gp = x; bp = 0; }
        else if (h < 120) { rp = x; gp = a; bp = 0; }
        else if (h < 180) { rp = 0; gp = a; bp = x; }
        else if (h < 240) { rp = 0; gp = x; bp = a; }
        else if (h < 300) { rp = x; gp = 0; bp = a; }
        else { rp = a; gp = 0; bp = x; }
        // The channels plus m stay within 0..1 for inputs in range, so the scaled, rounded values
        // fit in a byte.
        return (
            (byte)Math.Round((rp + m) * 255),
            (byte)Math.Round((gp + m) * 255),
            (byte)Math.Round((bp + m) * 255)
        );
    }

    private Border CreateNoColorOption(ColorTarget target)
    {
        var indicator = BuildNoColorIndicator();
        // ShapeBorder has no arm of its own and takes the default tooltip.
        var tooltip = target switch
        {
            ColorTarget.ShapeFill => "无填充",
            ColorTarget.ShapeBorderStroke => "无描边",
            ColorTarget.LineStroke => "无描边",
            _ => "无边框",
        };
        var swatch = new Border
        {
            Width = 22, Height = 22, Margin = new Thickness(2),
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 205, 196)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2), Cursor = Cursors.Hand,
            ToolTip = tooltip,
        };
        swatch.Child = indicator;

        // The hover only highlights the entry; unlike the color swatches, it starts no preview.
        swatch.MouseEnter += (_, _) =>
        {
            swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 144, 226));
            swatch.BorderThickness = new Thickness(2);
        };
        swatch.MouseLeave += (_, _) =>
        {
            swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(208, 205, 196));
            swatch.BorderThickness = new Thickness(1);
        };
        swatch.MouseLeftButtonDown += (_, _) =>
        {
            // The effect is applied before the popup closes, and the close then runs
            // RestoreColorPreview.
            ApplyNoColor(target);
            _bgColorPopup!.IsOpen = false;
        };

        return swatch;
    }

    private void ApplyNoColor(ColorTarget target)
    {
        // Each target turns off its effect in a different way: fill clears HasFill, border sets
        // StrokeWidth to 0, and the stroke targets clear HasBorderStroke.
        if (target == ColorTarget.ShapeFill)
        {
            foreach (var fi in _engine.SelectedFillableItems)
                fi.HasFill = false;
            StatusText.Text = "已设置无填充";
        }
        else if (target == ColorTarget.ShapeBorder)
        {
            foreach (var fi in _engine.SelectedFillableItems)
                fi.StrokeWidth = 0;
            StatusText.Text = "已设置无边框";
        }
        else if (target == ColorTarget.ShapeBorderStroke || target == ColorTarget.LineStroke)
        {
            // For LineStroke, Cast expects every selected line item to be a ShapeElement. For the
            // other target, OfType skips fillable items that are not ShapeElements.
            foreach (var item in target == ColorTarget.LineStroke ? _engine.SelectedLineItems.Cast<ShapeElement>() : _engine.SelectedFillableItems.OfType<ShapeElement>())
                item.HasBorderStroke = false;
            StatusText.Text = "已设置无描边";
            // 描边已关闭：收起描边详细设置
            _suppressStyleEvents = true;
            // _suppressStyleEvents is raised around the visibility change, and the finally block
            // lowers it again even if the change throws.
            try
            {
                if (target == ColorTarget.LineStroke) LineStrokeDetail.Visibility = Visibility.Collapsed;
                else ShapeBorderStrokeDetail.Visibility = Visibility.Collapsed;
            }
            finally { _suppressStyleEvents = false; }
        }
        // Drops the pre-preview colors that BeginElementColorPreview stored, after the no-color
        // state has been written.
        _colorPreviewBackup.Clear();
        UpdateTargetColorButton();
        InvalidateAfterEffects();
    }

    private Border CreateColorSwatch(string hex, string category)
    {
        // The bytes are rebuilt by multiplying each parsed channel by 255, so the channels are
        // fractions; the cast truncates, so 0.5 would give 127.
        var color = ParseHexColor(hex);
        var brush = new SolidColorBrush(Color.FromRgb(
            (byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255)));

        var inner = new Border
        {
            Background = brush,
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(1),
        };
        var swatch = new Border
        {
            Width = 20, Height = 20, Margin = new Thickness(2),
            Background = Brushes.Transparent,
            BorderBrush = new SolidColorBrush(Color.FromRgb(208, 205, 196)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(2), Cursor = Cursors.Hand,
            Tag = hex,
        };
        swatch.Child = inner;

        swatch.MouseEnter += (_, _) =>
        {
            // Raising the inner margin from 1 to 4 and thickening the border to 2 is the hover
            // highlight; MouseLeave undoes both.
            inner.Margin = new Thickness(4);
            swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 144, 226));
            swatch.BorderThickness = new Thickness(2);
            // Hovering applies the color to the target at once, as a preview.
            PreviewColor(color);
        };
        swatch.MouseLeave += (_, _) =>
        {
            inner.Margin = new Thickness(1);
            swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(208, 205, 196));
            swatch.BorderThickness = new Thickness(1);
            RestoreColorPreview();
        };
        swatch.MouseLeftButtonDown += (_, _) =>
        {
            // Clicking passes both the color and the hex string; the hex feeds the recent-colors
            // list.
            ApplyColor(color, hex);
            _bgColorPopup!.IsOpen = false;
        };

        return swatch;
    }

    private void ApplyBgColor(ColorRgba color, string hex)
        {
            // This permanently sets the shared target to Background, so later PreviewColor and
            // ApplyColor calls also go to the page until another target is set.
            _activeColorTarget = ColorTarget.Background;
            ApplyColor(color, hex);
        }

        private void ApplyColor(ColorRgba color, string hex)
        {
            if (_activeColorTarget == ColorTarget.Background)
            {
                var page = _engine.Document.CurrentPage;
                // Without a current page the method returns early, skipping the backup clear and
                // the recent-list update.
                if (page is null) return;
                page.BackgroundColor = color;
                // Clearing BackgroundAssetId makes the plain color replace any background asset.
                // Only this branch calls _engine.Save here.
                page.BackgroundAssetId = null;
                _engine.Save();
                UpdateBgColorSwatch();
                StatusText.Text = "已设置背景颜色";
                InvalidateCanvas();
            }
            else
            {
                ApplyColorToElements(color);
                UpdateTargetColorButton();
                StatusText.Text = GetTargetStatusText();
            }
            _colorPreviewBackup.Clear();

            // Remove followed by Insert(0) moves an existing hex to the front without a duplicate.
            // The match is exact, so the same color in a different letter case counts as a second
            // entry.
            _recentBgColors.Remove(hex);
            _recentBgColors.Insert(0, hex);
        }

        /// <summary>
        /// Targets without an arm, including Background, get the generic text; ApplyColor's element
        /// branch is the only caller shown here.
        /// </summary>
        private string GetTargetStatusText() => _activeColorTarget switch
        {
            ColorTarget.Text      => "已设置文字颜色",
            ColorTarget.Shadow    => "已设置阴影颜色",
            ColorTarget.ShapeFill => "已设置填充颜色",
            ColorTarget.ShapeBorder => "已设置边框颜色",
            ColorTarget.ShapeText => "已设置形状文字颜色",
            ColorTarget.Line      => "已设置线条颜色",
            ColorTarget.TextOutline => "已设置文字轮廓颜色",
            ColorTarget.ShapeTextOutline => "已设置形状文字轮廓颜色",
            ColorTarget.ShapeBorderStroke => "已设置边框描边颜色",
            ColorTarget.LineStroke => "已设置线条描边颜色",
            _ => "已设置颜色",
        };

        private void UpdateTargetColorButton()
        {
            // Background has no case here, so nothing is refreshed for it.
            switch (_activeColorTarget)
            {
                case ColorTarget.Text: UpdateFontColorButton(); break;
                case ColorTarget.Shadow: UpdateShadowColorButton(); break;
                case ColorTarget.ShapeFill: UpdateShapeFillColorButton(); break;
                case ColorTarget.ShapeBorder: UpdateShapeBorderColorButton(); break;
                case ColorTarget.ShapeText: UpdateShapeTextColorButton(); break;
                case ColorTarget.Line: UpdateLineColorButton(); break;
                case ColorTarget.TextOutline: UpdateTextOutlineColorButton(); break;
                case ColorTarget.ShapeTextOutline: UpdateShapeTextOutlineColorButton(); break;
                case ColorTarget.ShapeBorderStroke: UpdateShapeBorderStrokeColorButton(); break;
                case ColorTarget.LineStroke: UpdateLineStrokeColorButton(); break;
            }
        }

        private void PreviewColor(ColorRgba color)
        {
            if (_activeColorTarget == ColorTarget.Background)
            {
                // A background preview goes through the engine rather than the page, so the saved
                // page color stays unchanged until ApplyColor runs.
                _engine.SetBackgroundPreview(color);
                InvalidateCanvas();
            }
            else
            {
                // The snapshot must come before ApplyColorToElements; otherwise the backup would
                // capture the preview color. Moving between swatches fires MouseLeave and its
                // restore before the next MouseEnter takes a new snapshot.
                BeginElementColorPreview();
                ApplyColorToElements(color);
            }
        }

        private void RestoreColorPreview()
        {
            if (_activeColorTarget == ColorTarget.Background)
            {
                _engine.SetBackgroundPreview(null);
                InvalidateCanvas();
            }
            else
            {
                EndElementColorPreview();
            }
        }

        private void BeginElementColorPreview()
        {
            // The backup is rebuilt from scratch on each hover and keyed by element id.
            _colorPreviewBackup.Clear();
            foreach (var (id, originColor) in GetTargetElementColors())
                _colorPreviewBackup[id] = originColor;

            // Run snapshots are taken only for text or text-outline targets during an edit session
            // with a selection. Each run is cloned, so later preview edits do not reach the saved
            // copy.
            _colorPreviewRunSnapshot = null;
            if (_editSession is not null && _editSession.HasSelection &&
                (_activeColorTarget == ColorTarget.Text || _activeColorTarget == ColorTarget.TextOutline) &&
                _editSession.Runs is { Count: > 0 } runs)
            {
                _colorPreviewRunSnapshot = runs.Select(r => r.Clone()).ToList();
            }

            _shadowPreviewRunColors = null;
            if (_activeColorTarget == ColorTarget.Shadow)
            {
                // Each run's shadow color, which may be null, is stored per item in run order.
                // Text items and closed shapes share the id keys, so an item in both sets keeps
                // the closed-shape list.
                _shadowPreviewRunColors = new Dictionary<Guid, List<ColorRgba?>>();
                foreach (var item in _engine.SelectedTextItems)
                    _shadowPreviewRunColors[item.Id] = item.Runs.Select(r => r.ShadowColor).ToList();
                foreach (var item in _engine.SelectedClosedShapeItems)
                    _shadowPreviewRunColors[item.Id] = item.Runs.Select(r => r.ShadowColor).ToList();
            }
        }
    }
