/*
 * Builds a fixed-design card for a PDF item that shows the file name, a rename button and a view
 * button, and lets the user edit the name in place. The three parts sit in a 900 × 100 grid inside
 * a Viewbox, so the whole card scales to whatever size its host gives it. Renaming swaps a
 * read-only TextBlock for a TextBox. Enter, losing focus or deselection commits through
 * CommitRename, which raises RenameCommitted only for a non-blank name, while Escape restores the
 * old text. The owner handles clicks through ViewButton.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace telveTia;

/// <summary>
/// 插入到画布中的 PDF 文件项：固定为 900 × 100 设计尺寸，
/// 内容为一行文字：「[文件名]  ✏(重命名)  [查看]」
/// 点击重命名按钮可直接编辑，编辑完成后通过 RenameCommitted 事件返回新名称
/// </summary>
public sealed class PdfControl : Border
{
    public const double DesignWidth = 900;
    public const double DesignHeight = 100;

    private readonly TextBlock _nameText;
    private readonly TextBox _nameEditor;
    private readonly Viewbox _viewbox;
    private readonly Button _editBtn;
    private bool _contentHidden;

    /// <summary>「查看 PDF」按钮</summary>
    public Button ViewButton { get; }

    public PdfControl()
    {
        Background = Brushes.White;
        CornerRadius = new CornerRadius(6);
        BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));
        BorderThickness = new Thickness(1);

        // ── 文件名（非编辑态）──────────────────────────────────────
        _nameText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33)),
            FontSize = 32
        };

        // ── 文件名编辑框（编辑态）────────────────────────────────
        _nameEditor = new TextBox
        {
            Visibility = Visibility.Collapsed,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 0, 4, 0),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x66, 0xFF)),
            FontSize = 32
        };
        _nameEditor.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter) { CommitRename(); e.Handled = true; }
            else if (e.Key == Key.Escape) { CancelRename(); e.Handled = true; }
        };
        // Losing focus counts as confirming the edit; after Escape the editor is already
        // collapsed, so a later focus loss finds it hidden and CommitRename returns without
        // renaming.
        _nameEditor.LostKeyboardFocus += (s, e) => CommitRename();

        // ── 重命名按钮（紧贴文件名右侧）──────────────────────────
        _editBtn = new Button
        {
            Content = "✏",
            Width = 56,
            Height = 56,
            Padding = new Thickness(0),
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 28,
            ToolTip = "重命名"
        };
        _editBtn.Click += (s, e) => BeginRename();

        // ── 查看按钮 ────────────────────────────────────────────
        ViewButton = new Button
        {
            Content = "查看",
            Width = 96,
            Height = 56,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = Cursors.Hand,
            FontSize = 26,
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x66, 0xFF)),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // ── 内部布局：设计坐标 900 × 100；文件名、重命名按钮、查看按钮各占一列 ──────
        var baseGrid = new Grid
        {
            Width = DesignWidth,
            Height = DesignHeight
        };
        // The name column takes whatever the two auto columns leave: the edit button needs 56 + 12
        // + 8 = 76 and the view button 96 + 12 = 108, so the name area gets 900 − 184 = 716, of
        // which 16 is left margin; longer names are cut with an ellipsis.
        baseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        baseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        baseGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 文件名区域（可编辑）
        var nameArea = new Grid
        {
            Margin = new Thickness(16, 0, 0, 0),
            ClipToBounds = true
        };
        Grid.SetColumn(nameArea, 0);
        nameArea.Children.Add(_nameText);
        // The TextBlock and the editor share one cell; only one is visible at a time, toggled by
        // BeginRename, CancelRename and CommitRename.
        nameArea.Children.Add(_nameEditor);

        Grid.SetColumn(_editBtn, 1);
        Grid.SetColumn(ViewButton, 2);

        baseGrid.Children.Add(nameArea);
        baseGrid.Children.Add(_editBtn);
        baseGrid.Children.Add(ViewButton);

        // Stretch.Fill scales width and height independently, so a 450 × 50 slot halves everything
        // evenly, while a 900 × 200 slot doubles only the height and stretches the text.
        _viewbox = new Viewbox
        {
            Stretch = Stretch.Fill,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = baseGrid
        };

        Child = _viewbox;
        _viewbox.Visibility = Visibility.Visible;
    }

    public string DisplayName
    {
        get => _nameText.Text;
        // A null or empty value shows as "PDF", and the editor is kept in step so it starts from
        // the displayed text.
        set
        {
            _nameText.Text = string.IsNullOrEmpty(value) ? "PDF" : value;
            _nameEditor.Text = _nameText.Text;
        }
    }

    /// <summary>重命名完成时触发，携带新名称</summary>
    public event System.EventHandler<string>? RenameCommitted;

    /// <summary>
    /// Only deselection has an effect: it commits any edit in progress; selecting does nothing
    /// here.
    /// </summary>
    public void SetSelected(bool selected)
    {
        if (!selected)
        {
            CommitRename();
        }
    }

    // ── 重命名逻辑 ────────────────────────────────────

    private void BeginRename()
    {
        _nameEditor.Text = _nameText.Text;
        _nameText.Visibility = Visibility.Collapsed;
        _nameEditor.Visibility = Visibility.Visible;
        _nameEditor.Focus();
        _nameEditor.SelectAll();
    }

    private void CancelRename()
    {
        _nameEditor.Visibility = Visibility.Collapsed;
        _nameText.Visibility = Visibility.Visible;
    }

    private void CommitRename()
    {
        // This guard turns repeated calls into no-ops, since Enter, focus loss and
        // SetSelected(false) can all reach this method for the same edit.
        if (_nameEditor.Visibility != Visibility.Visible)
        {
            return;
        }

        var newName = _nameEditor.Text?.Trim();
        _nameEditor.Visibility = Visibility.Collapsed;
        _nameText.Visibility = Visibility.Visible;

        // A blank or whitespace-only entry is dropped: the old name stays, the editor text is
        // reset to it, and no event is raised.
        if (!string.IsNullOrEmpty(newName))
        {
            _nameText.Text = newName;
            RenameCommitted?.Invoke(this, newName);
        }
        else
        {
            _nameEditor.Text = _nameText.Text;
        }
    }

    /// <summary>编辑态下为 true：隐藏 PDF 内容 Viewbox，边框与背景变为透明</summary>
    public bool ContentHidden
    {
        get => _contentHidden;
        // Hiding turns the border and background transparent and collapses the Viewbox, so nothing
        // of the card is drawn; showing restores the same white fill and grey border the
        // constructor set.
        set
        {
            _contentHidden = value;
            if (value)
            {
                Background = Brushes.Transparent;
                BorderBrush = Brushes.Transparent;
                _viewbox.Visibility = Visibility.Collapsed;
            }
            else
            {
                Background = Brushes.White;
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));
                _viewbox.Visibility = Visibility.Visible;
            }
        }
    }
}
