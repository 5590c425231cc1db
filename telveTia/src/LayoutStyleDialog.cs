/*
 * Lets the user pick one of four TeachingLayout values and a doodle-at-center option, keeping the
 * layout in _pending until it is applied. Each option button goes through Select, which stores the
 * layout and calls UpdateSelection to restyle all four cards and rewrite the label. Only
 * ApplyLayout_Click copies the pending layout and checkbox state into SelectedLayout and
 * SelectedDoodleAtCenter. A null SelectedLayout after closing means nothing was applied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia
{
    public partial class LayoutStyleDialog : Window
    {
        /// <summary>
        /// The layout currently shown as selected but not yet applied.
        /// </summary>
        private TeachingLayout _pending;

        /// <summary>
        /// Both brushes are frozen in the static constructor, so every dialog instance can share
        /// them.
        /// </summary>
        private static readonly Brush CardBorderSelected;
        private static readonly Brush CardBorderNormal;

        private static Brush CreateFrozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        static LayoutStyleDialog()
        {
            CardBorderSelected = CreateFrozen(Color.FromRgb(0x2B, 0x5B, 0x9E));
            CardBorderNormal = CreateFrozen(Color.FromRgb(0xE3, 0xE8, 0xEE));
        }

        public TeachingLayout? SelectedLayout { get; private set; }

        /// <summary>
        /// Stays false unless Apply is clicked, even if the checkbox was checked before closing.
        /// </summary>
        public bool SelectedDoodleAtCenter { get; private set; }

        public LayoutStyleDialog(TeachingLayout current, bool doodleAtCenter)
        {
            InitializeComponent();
            // A value with no named member, such as an out-of-range cast integer, falls back to
            // Classic so that exactly one card is highlighted.
            _pending = Enum.IsDefined(typeof(TeachingLayout), current)
                ? current
                : TeachingLayout.Classic;
            DoodleAtCenterChk.IsChecked = doodleAtCenter;
            UpdateSelection();
        }

        private void OptClassic_Click(object sender, RoutedEventArgs e) { Select(TeachingLayout.Classic); }
        private void OptSides_Click(object sender, RoutedEventArgs e) { Select(TeachingLayout.Sides); }
        private void OptFocus_Click(object sender, RoutedEventArgs e) { Select(TeachingLayout.Focus); }
        private void OptMinimal_Click(object sender, RoutedEventArgs e) { Select(TeachingLayout.Minimal); }

        private void Select(TeachingLayout layout)
        {
            _pending = layout;
            UpdateSelection();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            SelectedLayout = null;
            Close();
        }

        private void ApplyLayout_Click(object sender, RoutedEventArgs e)
        {
            SelectedLayout = _pending;
            SelectedDoodleAtCenter = DoodleAtCenterChk.IsChecked == true;
            Close();
        }

        private void DoodleOptionCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // An indeterminate (null) state counts as unchecked and becomes checked. Marking the
            // event handled stops it from routing further.
            DoodleAtCenterChk.IsChecked = !(DoodleAtCenterChk.IsChecked == true);
            e.Handled = true;
        }

        private void UpdateSelection()
        {
            Highlight(OptClassic, _pending == TeachingLayout.Classic);
            Highlight(OptSides, _pending == TeachingLayout.Sides);
            Highlight(OptFocus, _pending == TeachingLayout.Focus);
            Highlight(OptMinimal, _pending == TeachingLayout.Minimal);
            // The default arm covers Classic, which also matches the constructor's fallback.
            CurrentLayoutText.Text = _pending switch
            {
                TeachingLayout.Sides => "两侧",
                TeachingLayout.Focus => "专注",
                TeachingLayout.Minimal => "极简",
                _ => "经典"
            };
        }

        private static void Highlight(Button card, bool isActive)
        {
            card.BorderBrush = isActive ? CardBorderSelected : CardBorderNormal;
            // A selected card gets a 2-pixel border and the others get 1 pixel.
            card.BorderThickness = new Thickness(isActive ? 2 : 1);
        }
    }
}
