/*
 * Lets the user pick a color from a frozen snapshot of a screen rectangle. The window is sized and
 * placed over that rectangle, and once loaded it shows the snapshot and switches to an eyedropper
 * cursor drawn with SkiaSharp and packed into an in-memory .cur stream. Each mouse move maps the
 * pointer to a snapshot pixel, updates PickedColor and the swatch and text readouts, and redraws a
 * magnifier. A left click closes with DialogResult true; a right click or Escape closes with
 * false.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using DrawingColor = System.Drawing.Color;
using DrawingImage = System.Drawing.Image;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;
using DrawingBitmap = System.Drawing.Bitmap;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace telveTia
{
    /// <summary>
    /// 屏幕取色窗口。
    /// 屏幕截图 + 吸管指针 + 放大镜，单击取色后关闭窗口。
    /// </summary>
    public partial class ScreenColorPicker : Window
    {
        /// <summary>
        /// Snapshot taken once on load; all color sampling and the magnifier read from it, not the
        /// live screen. It stays null until Loaded runs, which OnMouseMove checks.
        /// </summary>
        private DrawingBitmap _screenBmp;
        /// <summary>
        /// Cache so the cursor is built at most once per window; holds either the drawn cursor or
        /// the fallback.
        /// </summary>
        private Cursor? _eyedropperCursor;
        private readonly DrawingRectangle _captureRect;

        /// <summary>用户选中的颜色。</summary>
        public System.Windows.Media.Color PickedColor { get; private set; } = System.Windows.Media.Colors.Black;

        /// <summary>放大镜缩放倍数与采样窗口尺寸。</summary>
        private const int ZoomLevel = 9;
        private const int SampleSize = 13;

        /// <summary>
        /// The rectangle is in screen coordinates and serves both as the window bounds and as the
        /// origin for mapping the pointer to snapshot pixels.
        /// </summary>
        public ScreenColorPicker(DrawingRectangle captureRect)
        {
            _captureRect = captureRect;
            InitializeComponent();

            Left = _captureRect.Left;
            Top = _captureRect.Top;
            Width = _captureRect.Width;
            Height = _captureRect.Height;

            // Capture and cursor setup wait for Loaded, so mouse moves before then find no bitmap
            // and return early.
            Loaded += (_, _) =>
            {
                CaptureScreen();
                Cursor = GetEyedropperCursor();
            };
        }

        private void CaptureScreen()
        {
            int x = _captureRect.Left;
            int y = _captureRect.Top;
            // Clamped to at least 1 because a zero-size System.Drawing bitmap cannot be created.
            int width = Math.Max(1, _captureRect.Width);
            int height = Math.Max(1, _captureRect.Height);

            _screenBmp = new DrawingBitmap(width, height, PixelFormat.Format32bppArgb);
            using (DrawingGraphics g = DrawingGraphics.FromImage(_screenBmp))
                g.CopyFromScreen(x, y, 0, 0, new DrawingSize(width, height));

            ScreenShot.Source = ToBitmapImage(_screenBmp);
        }

        private static System.Windows.Media.Imaging.BitmapImage ToBitmapImage(DrawingBitmap bmp)
        {
            using var mem = new MemoryStream();
            // Round-trips through PNG to turn the GDI+ bitmap into a WPF image source.
            bmp.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
            mem.Position = 0;
            var img = new System.Windows.Media.Imaging.BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole stream in EndInit, so disposing the MemoryStream on return
            // leaves the image intact; Freeze then makes it read-only and usable from any thread.
            img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            img.StreamSource = mem;
            img.EndInit();
            img.Freeze();
            return img;
        }

        private Cursor GetEyedropperCursor()
        {
            if (_eyedropperCursor != null) return _eyedropperCursor;
            try
            {
                _eyedropperCursor = CreateEyedropperCursor();
            }
            catch
            {
                // Any failure while drawing or encoding the custom cursor falls back to the
                // standard crosshair instead of failing the load handler.
                _eyedropperCursor = Cursors.Cross;
            }
            return _eyedropperCursor;
        }

        private static Cursor CreateEyedropperCursor()
        {
            // 32x32 canvas cleared to transparent; each shape is filled first and then outlined so
            // the stroke sits on top.
            using var bmp = new SKBitmap(32, 32, false);
            using var canvas = new SKCanvas(bmp);
            canvas.Clear(SKColors.Transparent);

            // 吸管外轮廓线
            using var outlinePaint = new SKPaint { Color = new SKColor(51, 51, 51), StrokeWidth = 1.5f, IsAntialias = true, Style = SKPaintStyle.Stroke };
            // 吸管管身填充
            using var capFill = new SKPaint { Color = new SKColor(204, 224, 240, 102), IsAntialias = true, Style = SKPaintStyle.Fill };
            // 吸管尖端（三角彩色）
            using var dropFill = new SKPaint { Color = new SKColor(204, 32, 128, 255), IsAntialias = true, Style = SKPaintStyle.Fill };
            // 红色圆点
            using var ovalFill = new SKPaint { Color = new SKColor(255, 102, 102), IsAntialias = true, Style = SKPaintStyle.Fill };

            // 滴管主体
            using (var dropPath = new SKPath())
            {
                dropPath.MoveTo(20, 3);
                dropPath.LineTo(28, 11);
                dropPath.LineTo(12, 27);
                dropPath.LineTo(4, 19);
                dropPath.Close();
                canvas.DrawPath(dropPath, capFill);
                canvas.DrawPath(dropPath, outlinePaint);
            }

            // 尖端小三角
            using (var tipPath = new SKPath())
            {
                tipPath.MoveTo(5, 19);
                tipPath.LineTo(8, 25);
                tipPath.LineTo(3, 26);
                tipPath.Close();
                canvas.DrawPath(tipPath, dropFill);
                canvas.DrawPath(tipPath, outlinePaint);
            }

            // 亮色泡泡点
            canvas.DrawOval(18, 1f, 26, 13f, ovalFill);
            canvas.DrawOval(18, 1f, 26, 13f, outlinePaint);

            // Flushes pending drawing so the pixels read back by EncodeCurStream are complete.
            canvas.Flush();

            // Hotspot (7,25) sits at the tip triangle drawn from (5,19),(8,25),(3,26), so the
            // click point is the dropper's tip, not the image corner.
            using var ms = EncodeCurStream(bmp, hotX: 7, hotY: 25);
            return new System.Windows.Input.Cursor(ms);
        }

        /// <summary>
        /// Builds a one-image .cur file: header, directory entry, BITMAPINFOHEADER, 32-bit BGRA
        /// pixels, then a 1-bit AND mask. For 32x32: pixel data 4096 bytes, mask rows
        /// ((32+31)/32)*4 = 4 bytes each so 128 bytes, total 40+4096+128 = 4264.
        /// </summary>
        private static MemoryStream EncodeCurStream(SKBitmap bmp, int hotX, int hotY)
        {
            int w = bmp.Width, h = bmp.Height;
            int pixDataSize = w * 4 * h;
            int rowSize = ((w + 31) / 32) * 4;
            int andDataSize = rowSize * h;
            int headerSize = 40;
            int totalSize = headerSize + pixDataSize + andDataSize;

            var ms = new MemoryStream();
            // leaveOpen keeps the stream usable after the writer is disposed, since the stream is
            // handed back to the caller.
            using var bw = new BinaryWriter(ms, System.Text.Encoding.UTF8, leaveOpen: true);

            // CURDIR (6 bytes)
            bw.Write((ushort)0);
            bw.Write((ushort)2);  // CURSOR
            bw.Write((ushort)1);

            // CURDIRENTRY (16 bytes)
            bw.Write((byte)w);
            bw.Write((byte)h);
            bw.Write((byte)0);
            bw.Write((byte)0);
            bw.Write((ushort)hotX);
            bw.Write((ushort)hotY);
            bw.Write((uint)totalSize);
            // Image data starts right after the 6-byte header and the single 16-byte entry: 6+16 =
            // 22.
            bw.Write((uint)22);  // offset

            // BITMAPINFOHEADER (40 bytes)
            bw.Write((uint)headerSize);
            bw.Write(w);
            // The height is doubled because in icon and cursor bitmaps it covers both the color
            // pixels and the AND mask stacked together.
            bw.Write(h * 2);
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            bw.Write((uint)0);
            bw.Write((uint)0);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);
            bw.Write(0);

            // 像素数据（BGRA, bottom-up）
            for (int y = h - 1; y >= 0; y--)
            {
                // Rows are written from the last to the first because DIB pixel data is stored
                // bottom-up.
                for (int x = 0; x < w; x++)
                {
                    var c = bmp.GetPixel(x, y);
                    bw.Write(c.Blue);
                    bw.Write(c.Green);
                    bw.Write(c.Red);
                    bw.Write(c.Alpha);
                }
            }

            // AND 掩码（全0）
            for (int y = 0; y < h; y++)
            {
                // Every mask byte is zero, leaving transparency to the alpha bytes written above.
                for (int b = 0; b < rowSize; b++)
                {
                    bw.Write((byte)0x00);
                }
            }

            ms.Position = 0;
            return ms;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_screenBmp == null) return;

            System.Windows.Point mousePos = e.GetPosition(this);
            // Window coordinates are truncated to whole units, converted to screen coordinates,
            // and then offset by the capture origin to index the snapshot.
            System.Windows.Point screenPt = PointToScreen(
                new System.Windows.Point((int)mousePos.X, (int)mousePos.Y));

            int sx = (int)(screenPt.X - _captureRect.Left);
            int sy = (int)(screenPt.Y - _captureRect.Top);

            // Outside the snapshot the magnifier is hidden and PickedColor keeps its previous
            // value.
            if (sx < 0 || sy < 0 || sx >= _screenBmp.Width || sy >= _screenBmp.Height)
            {
                MagnifierPanel.Visibility = Visibility.Collapsed;
                return;
            }

            DrawingColor c = _screenBmp.GetPixel(sx, sy);
            // PickedColor follows the hovered pixel on every move, so on a left click it holds the
            // last pixel hovered; alpha is dropped. It is also updated when the dialog is
            // cancelled, so callers need DialogResult to tell a pick from a cancel.
            PickedColor = System.Windows.Media.Color.FromRgb(c.R, c.G, c.B);

            PickedSwatch.Background = new System.Windows.Media.SolidColorBrush(PickedColor);
            RgbText.Text = $"RGB({c.R}, {c.G}, {c.B})";
            HexText.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";

            UpdateMagnifier(sx, sy, mousePos);
        }

        private void UpdateMagnifier(int cx, int cy, System.Windows.Point mousePos)
        {
            MagnifierPanel.Visibility = Visibility.Visible;
            MagnifierImage.Source = SampleMagnifier(cx, cy);

            // Before the panel's first layout ActualWidth/ActualHeight are 0, so the 148x190
            // fallbacks stand in for its size.
            double mw = MagnifierPanel.ActualWidth > 0 ? MagnifierPanel.ActualWidth : 148;
            double mh = MagnifierPanel.ActualHeight > 0 ? MagnifierPanel.ActualHeight : 190;
            const double offset = 24;

            double left = mousePos.X + offset;
            double top = mousePos.Y + offset;

            // The panel sits 24 units right of and below the pointer, and flips to the other side
            // on an axis where it would overflow. Example: window width 1920, pointer x 1800,
            // width 148: 1824+148 > 1920, so left becomes 1800-24-148 = 1628.
            if (left + mw > ActualWidth) left = mousePos.X - offset - mw;
            if (top + mh > ActualHeight) top = mousePos.Y - offset - mh;

            MagnifierPanel.Margin = new Thickness(left, top, 0, 0);
        }

        private System.Windows.Media.Imaging.BitmapImage SampleMagnifier(int cx, int cy)
        {
            // half is 6 so a 13-pixel window centers on the pointer. Near the left or top edge the
            // start clamps to 0 and the pointer is off center; near the right or bottom edge the
            // crop shrinks, e.g. width 100, cx 98: sx 92, sw min(13,8) = 8.
            const int half = 6;
            int sx = Math.Max(0, cx - half);
            int sy = Math.Max(0, cy - half);
            int sw = Math.Min(SampleSize, _screenBmp.Width - sx);
            int sh = Math.Min(SampleSize, _screenBmp.Height - sy);

            using var crop = new DrawingBitmap(sw, sh, PixelFormat.Format32bppArgb);
            using (DrawingGraphics g = DrawingGraphics.FromImage(crop))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(_screenBmp,
                    new DrawingRectangle(0, 0, sw, sh),
                    new DrawingRectangle(sx, sy, sw, sh),
                    System.Drawing.GraphicsUnit.Pixel);
            }

            // 9 x 13 = 117 pixels square. A crop smaller than 13 is still stretched to this size,
            // so its pixels come out wider. Nearest-neighbour keeps each source pixel a hard-edged
            // block.
            int outSize = ZoomLevel * SampleSize;
            using var zoomed = new DrawingBitmap(outSize, outSize, PixelFormat.Format32bppArgb);
            using (DrawingGraphics g = DrawingGraphics.FromImage(zoomed))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(crop, new DrawingRectangle(0, 0, zoomed.Width, zoomed.Height));
            }

            System.Windows.Media.Imaging.BitmapImage output = ToBitmapImage(zoomed);
            crop.Dispose();
            zoomed.Dispose();
            return output;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Setting DialogResult applies to a window opened with ShowDialog, where it becomes
            // that call's return value.
            DialogResult = true;
            Close();
        }

        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonDown(e);
            DialogResult = false;
            Close();
        }

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        }
    }
}
