/*
 * Shows a window of clickable cards, one for each entry in PageLayoutDefinition.All, each drawing
 * a scaled thumbnail of the layout's boxes above its name. SelectedPreset starts as the preset
 * passed in. A single click changes it and recolors every card border, while a double click or OK
 * closes with DialogResult true. Close and Cancel set DialogResult false but leave SelectedPreset
 * at the last clicked card, so callers need DialogResult to tell a confirmed choice from a
 * dismissed one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia
{
    public partial class LayoutPickerDialog : Window
    {
        public PageLayoutPreset SelectedPreset { get; private set; }

        /// <summary>
        /// Storing current before BuildItems lets the loop outline the matching card as already
        /// selected.
        /// </summary>
        public LayoutPickerDialog(PageLayoutPreset current)
        {
            InitializeComponent();
            SelectedPreset = current;
            BuildItems();
        }

        private void BuildItems()
        {
            foreach (var def in PageLayoutDefinition.All)
            {
                // Tag keeps the definition, so Card_Click can recover the preset from the clicked
                // button later.
                var btn = new Button
                {
                    Width = 150,
                    Height = 150,
                    Margin = new Thickness(6),
                    Padding = new Thickness(6),
                    Tag = def,
                    Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF5, 0xEF)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(0xD8, 0xD5, 0xCC)),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment = VerticalAlignment.Stretch,
                    ToolTip = def.Name
                };
                btn.Click += Card_Click;
                // 双击直接确认
                btn.PreviewMouseLeftButtonDown += delegate (object _, MouseButtonEventArgs e2)
                {
                    // This handler runs on each press, but only the second press of a double click
                    // has ClickCount 2. The first press still reaches Click and selects the card
                    // as usual.
                    if (e2.ClickCount == 2)
                    {
                        SelectedPreset = def.Preset;
                        DialogResult = true;
                        Close();
                    }
                };

                var canvasPanel = new StackPanel();
                canvasPanel.VerticalAlignment = VerticalAlignment.Center;
                canvasPanel.Children.Add(CreateThumbnail(def));
                canvasPanel.Children.Add(new TextBlock
                {
                    Text = def.Name,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                    FontSize = 12,
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                btn.Content = canvasPanel;

                // Only the border color marks the initial selection; the thickness stays 1 for
                // every card.
                if (def.Preset == SelectedPreset)
                {
                    btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2));
                }

                LayoutListPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Each box tuple is left, top, width and height, each multiplied by the 120 by 90 canvas,
        /// so values from 0 to 1 stay inside it. For example, (0.5, 0, 0.5, 1) gives a 60 by 90
        /// rectangle placed at x 60, y 0.
        /// </summary>
        private static UIElement CreateThumbnail(PageLayoutDefinition def)
        {
            const float thumbW = 120f;
            const float thumbH = 90f;
            var canvas = new Canvas
            {
                Width = thumbW,
                Height = thumbH,
                Background = Brushes.White
            };
            // One dash pattern, 3 units drawn and 2 skipped, is shared by every rectangle of this
            // thumbnail.
            var dashed = new System.Windows.Media.DoubleCollection { 3, 2 };
            foreach (var b in def.Boxes)
            {
                float left = b.Item1, top = b.Item2, w = b.Item3, h = b.Item4;
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = w * thumbW,
                    Height = h * thumbH,
                    Stroke = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2)),
                    StrokeThickness = 1.2,
                    StrokeDashArray = dashed,
                    Fill = new SolidColorBrush(Color.FromArgb(20, 0x4A, 0x90, 0xE2)),
                    RadiusX = 2,
                    RadiusY = 2
                };
                Canvas.SetLeft(r, left * thumbW);
                Canvas.SetTop(r, top * thumbH);
                canvas.Children.Add(r);
            }
            return canvas;
        }

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            // Senders that are not buttons, or buttons without a definition in Tag, leave the
            // selection unchanged.
            if (!(sender is Button clicked)) return;
            var def = clicked.Tag as PageLayoutDefinition;
            if (def != null)
            {
                SelectedPreset = def.Preset;
                // Rather than tracking the previous card, every card is recolored, so exactly
                // those whose preset equals the new SelectedPreset turn blue.
                foreach (var child in LayoutListPanel.Children)
                {
                    if (!(child is Button b)) continue;
                    var d = b.Tag as PageLayoutDefinition;
                    if (d != null)
                    {
                        b.BorderBrush = d.Preset == SelectedPreset
                            ? new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xE2))
                            : new SolidColorBrush(Color.FromRgb(0xD8, 0xD5, 0xCC));
                    }
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held, so the state is checked before the window drag
            // starts.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Confirms whatever SelectedPreset holds, which is still the preset passed to the
        /// constructor if no card was clicked.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
