/*
 * Lets the user pick an export DPI for the whole canvas and previews the resulting pixel size
 * before saving. Each change to DpiBox, whether typed or set by a preset button, runs
 * UpdateSizeText. That method validates the text with TryGetDpi, computes the output size with
 * OutPixels and turns the save button on or off. OkBtn_Click repeats the same checks before
 * storing the value in Dpi and closing with DialogResult true, and non-members are held to 96 DPI
 * throughout.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace telveTia
{
    /// <summary>
    /// 画布整体导出为图片的 DPI 设置对话框。
    ///
    /// 用户可在 36 ~ 450 DPI 之间任意输入；实时显示将输出的像素尺寸。
    /// "保存"按钮在 DPI 无效、像素过多或非会员选了高清时保持禁用。
    /// 点击"保存"后通过 <see cref="Dpi"/> 返回用户选定的 DPI 值。
    /// </summary>
    public partial class ExportImageDialog : Window
    {
        /// <summary>画布逻辑尺寸假设基准 DPI（WPF 默认 96 DPI = 1 逻辑像素）。</summary>
        private const double LogicalDpi = 96.0;
        /// <summary>最高允许 DPI（超过此上限像素总量会非常大）。</summary>
        public const int MaxDpi = 450;
        /// <summary>最低允许 DPI（防止用户输入 1 等极小值）。</summary>
        public const int MinDpi = 36;
        /// <summary>像素总量超过此阈值时警告（约 1.2 亿像素）。</summary>
        private const double MaxPixels = 1.2e8;

        private readonly double _canvasWidth;
        private readonly double _canvasHeight;
        private readonly bool _isVip;

        /// <summary>非会员仅允许的导出 DPI（= WPF 默认不放缩的逻辑像素密度，即屏幕分辨率）。</summary>
        private const int FreeDpi = 96;

        /// <summary>用户选定的导出 DPI（<see cref="DialogResult"/> 为 true 时有效）。</summary>
        public int Dpi { get; private set; } = 150;

        /// <param name="canvasWidth">画布逻辑宽度（未变换前像素，单位 = WPF 1/96 inch）。</param>
        /// <param name="canvasHeight">画布逻辑高度。</param>
        /// <param name="initialDpi">对话框打开时预选的 DPI（默认 150）。</param>
        /// <param name="isVip">是否会员：高清导出会员才可用，非会员锁定 96 DPI 并提示开通。</param>
        public ExportImageDialog(double canvasWidth, double canvasHeight, int initialDpi = 150, bool isVip = false)
        {
            InitializeComponent();

            // Non-positive sizes are replaced by 1080 × 1980, so the preview never collapses to
            // OutPixels' minimum of 1 pixel per side.
            _canvasWidth  = canvasWidth  > 0 ? canvasWidth  : 1080.0;
            _canvasHeight = canvasHeight > 0 ? canvasHeight : 1980.0;
            _isVip = isVip;

            // For members initialDpi is clamped, e.g. 600 becomes 450 and 10 becomes 36;
            // non-members start at 96 whatever was passed.
            int dpi = _isVip ? Clamp(initialDpi) : FreeDpi;
            DpiBox.Text = dpi.ToString();
            // Setting the text normally raises TextChanged already; the explicit call still
            // refreshes the labels when the text did not change.
            UpdateSizeText();
        }

        private void Preset96_Click(object sender, RoutedEventArgs e) { SetDpi(FreeDpi); }
        private void Preset150_Click(object sender, RoutedEventArgs e) { SetDpi(150); }
        private void Preset200_Click(object sender, RoutedEventArgs e) { SetDpi(200); }
        private void Preset300_Click(object sender, RoutedEventArgs e) { SetDpi(300); }
        private void Preset400_Click(object sender, RoutedEventArgs e) { SetDpi(400); }
        private void Preset450_Click(object sender, RoutedEventArgs e) { SetDpi(MaxDpi); }

        /// <summary>
        /// Presets write into the text box, so they go through the same validation path as typed
        /// input.
        /// </summary>
        private void SetDpi(int dpi) { DpiBox.Text = dpi.ToString(); }

        private void DpiBox_TextChanged(object sender, TextChangedEventArgs e) { UpdateSizeText(); }

        /// <summary>
        /// 刷新输出尺寸 / 像素过大警告 / 会员提示，并据此启用或禁用"保存"按钮。
        /// 输出像素 = 画布逻辑尺寸 × (dpi / 96)，每轴四舍五入（与实际渲染口径一致）。
        /// </summary>
        private void UpdateSizeText()
        {
            // 此方法可能在控件尚未创建（InitializeComponent 期间）时被事件触发，做一次空保护。
            if (SizeText == null) return;

            // Empty, non-integer or out-of-range text such as "500" or "20" lands here; typed
            // values are rejected rather than clamped like the constructor's initial value.
            if (!TryGetDpi(out int dpi))
            {
                SizeText.Text = "请输入有效的 DPI（整数）。";
                WarnText.Text = $"{MinDpi} ~ {MaxDpi} 之间的整数。";
                WarnText.Visibility = Visibility.Visible;
                VipHintText.Visibility = Visibility.Collapsed;
                SetSaveEnabled(false);
                return;
            }

            // Example: a 1080 × 1980 canvas at 300 DPI gives 1080/96×300 = 3375 and 1980/96×300 =
            // 6187.5, which rounds to 6188.
            int outW = OutPixels(_canvasWidth, dpi);
            int outH = OutPixels(_canvasHeight, dpi);
            SizeText.Text = $"输出尺寸：{outW} × {outH} 像素";

            double pixels = (double)outW * outH;
            // The limit is on total pixels. A 4000 × 4000 canvas at 450 DPI gives 18750 × 18750 ≈
            // 352 million, which is over 1.2e8, so saving is disabled.
            bool tooBig = pixels > MaxPixels;
            if (tooBig)
            {
                WarnText.Text = $"像素过多（约 {pixels / 1_000_000.0:0} 百万），可能耗光内存。请降低 DPI。";
                WarnText.Visibility = Visibility.Visible;
            }
            else
            {
                WarnText.Visibility = Visibility.Collapsed;
            }

            // Members are never blocked here; non-members are blocked for every valid DPI except
            // exactly 96.
            bool freeTierBlocked = !_isVip && !(dpi == FreeDpi);
            VipHintText.Visibility = freeTierBlocked ? Visibility.Visible : Visibility.Collapsed;
            if (freeTierBlocked)
                VipHintText.Text = $"保存高清图片是会员功能。非会员仅支持 {FreeDpi} DPI（屏幕），" +
                                   $"开通会员后可使用最高 {MaxDpi} DPI。";

            SetSaveEnabled(!tooBig && !freeTierBlocked);
        }

        private void SetSaveEnabled(bool enabled)
        {
            // The null check covers calls that arrive before the button exists.
            if (OkBtn != null) OkBtn.IsEnabled = enabled;
        }

        /// <summary>画布逻辑尺寸 × (dpi/96) 后四舍五入的输出像素数（与渲染口径一致）。</summary>
        private static int OutPixels(double canvasLogical, int dpi)
            => Math.Max(1, (int)Math.Round(canvasLogical / LogicalDpi * dpi));

        /// <summary>
        /// Used only for the constructor's initial value; typed input is range-checked by TryGetDpi
        /// instead.
        /// </summary>
        private static int Clamp(int dpi) => Math.Min(MaxDpi, Math.Max(MinDpi, dpi));

        private bool TryGetDpi(out int dpi)
        {
            dpi = 0;
            // Surrounding whitespace is trimmed, and a null Text fails to parse.
            if (!int.TryParse(DpiBox.Text?.Trim(), out int parsed)) return false;
            if (parsed < MinDpi || parsed > MaxDpi) return false;
            dpi = parsed;
            return true;
        }

        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            // The save button is normally disabled in these cases; the checks are repeated so a
            // click cannot return an invalid or locked DPI.
            if (!TryGetDpi(out int dpi))
            {
                FriendlyDialog.ShowMessage("提示", $"请输入 {MinDpi} ~ {MaxDpi} 之间的整数 DPI。",
                    FriendlyDialogKind.Warning);
                return;
            }

            if (!_isVip && dpi != FreeDpi)
            {
                FriendlyDialog.ShowMessage("会员功能",
                    $"保存高清图片是会员功能。\n\n非会员仅支持 {FreeDpi} DPI（屏幕分辨率），" +
                    $"开通会员后可使用最高 {MaxDpi} DPI。");
                return;
            }

            int outW = OutPixels(_canvasWidth, dpi);
            int outH = OutPixels(_canvasHeight, dpi);
            double pixels = (double)outW * outH;

            // Above the limit the user must confirm; cancelling returns without closing, so
            // another DPI can be picked.
            if (pixels > MaxPixels)
            {
                if (!FriendlyDialog.Confirm(
                        "像素过多",
                        $"当前 DPI 将输出 {outW} × {outH} 像素（约 {pixels / 1_000_000.0:0} 百万），" +
                        $"可能耗光内存并导致失败。\n\n仍要继续吗？",
                        FriendlyDialogKind.Warning, "继续导出", "取消"))
                    return;
            }

            // Dpi changes only on this path; if the dialog is cancelled it keeps the initial 150.
            Dpi = dpi;
            DialogResult = true; // DialogResult 会自动关闭模态对话框（Auto-close）
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting false closes the modal dialog and leaves Dpi unchanged.
            DialogResult = false;
        }
    }
}
