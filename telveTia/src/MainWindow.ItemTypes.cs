/*
 * Nested item types that the main window binds its lists and drawing code to. TabItem tracks one
 * open document tab and raises property-change notifications when its path, title, dirty or active
 * state is set. RecentFileItem holds one recent-file row and works out its flag, missing-file and
 * visibility display values from a few stored fields. PageThumbItem pairs a board page with its
 * thumbnail and notifies only when the thumbnail changes. The remaining types hold a recovery
 * record, a word-art preset and the Skia paints for a drawing preview.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using SkiaSharp;

namespace telveTia;

public partial class MainWindow
{
    public sealed class TabItem : INotifyPropertyChanged
    {
        private bool _isDirty;
        private bool _isActive;
        private string _filePath = string.Empty;
        private string _title = "未命名";

        /// <summary>
        /// Assigned once per instance and never settable, so it identifies the tab even when
        /// FilePath or Title change.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Plain auto-property with no notification, so bindings to it will not refresh when it is
        /// reassigned.
        /// </summary>
        public string SavedHash { get; set; } = string.Empty;

        public string FilePath
        {
            get => _filePath;
            // Raises on every set, even when the value is unchanged, unlike PageThumbItem.Thumb
            // which skips identical references.
            set { _filePath = value; Raise("FilePath"); }
        }

        public string Title
        {
            get => _title;
            set { _title = value; Raise("Title"); }
        }

        public bool IsDirty
        {
            get => _isDirty;
            set { _isDirty = value; Raise("IsDirty"); }
        }

        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; Raise("IsActive"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The name strings passed in must match the property names exactly for WPF bindings to
        /// pick up the change; with no subscribers the invoke is skipped.
        /// </summary>
        private void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public sealed class RecentFileItem
    {
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public string SizeText { get; set; } = string.Empty;
        public string PageSizeText { get; set; } = string.Empty;
        public string UpdatedText { get; set; } = string.Empty;
        public long SizeBytes { get; set; } = -1L;
        public DateTime UpdatedTime { get; set; } = DateTime.MinValue;
        public string MissingReason { get; set; } = string.Empty;
        public string TagsToolTip { get; set; } = string.Empty;
        public string DirHint { get; set; } = string.Empty;
        public List<string> Tags { get; set; } = new List<string>();

        public bool IsLandscape { get; set; }
        public double AspectRatio { get; set; }
        public double PageIconWidth { get; set; }
        public double PageIconHeight { get; set; }
        public bool IsMissing { get; set; }
        public int StarRating { get; set; }

        /// <summary>
        /// True for any positive rating, including values above 5 that FlagLevelName and FlagBrush
        /// do not map; a rating of 6 gives HasStar true, an empty level name and the default brush.
        /// </summary>
        public bool HasStar => StarRating > 0;

        public string FlagLevelName
        {
            get
            {
                switch (StarRating)
                {
                    case 1: return "低";
                    case 2: return "较低";
                    case 3: return "中";
                    case 4: return "较高";
                    case 5: return "最高";
                    default: return string.Empty;
                }
            }
        }

        /// <summary>
        /// Builds a new brush on every read; zero, negative or out-of-range ratings fall to the
        /// default case.
        /// </summary>
        public Brush FlagBrush
        {
            get
            {
                switch (StarRating)
                {
                    case 1: return FlagColorBrush("#3B82F6");
                    case 2: return FlagColorBrush("#06B6D4");
                    case 3: return FlagColorBrush("#22C55E");
                    case 4: return FlagColorBrush("#F59E0B");
                    case 5: return FlagColorBrush("#DC2626");
                    default: return FlagColorBrush("#D1D5DB");
                }
            }
        }

        public Brush FlagPoleBrush => FlagColorBrush("#9CA3AF");

        private static Brush FlagColorBrush(string hex)
        {
            // ConvertFromString parses the "#RRGGBB" text and returns object, hence the cast to
            // Color.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        public string StarToolTip
        {
            get
            {
                // Zero or negative ratings get the prompt text; otherwise the level name and
                // rating are interpolated, so a rating of 3 yields the "中" level with "3/5".
                if (StarRating <= 0)
                    return "点击设置重要度标记（方便区分文件重要性）";
                return $"重要度：{FlagLevelName}（{StarRating}/5）—— 点击可随时更改";
            }
        }

        /// <summary>
        /// Drops only the last extension and lowercases with invariant culture, so
        /// "Report.Final.PDF" sorts as "report.final".
        /// </summary>
        public string SortName => System.IO.Path.GetFileNameWithoutExtension(Name).ToLowerInvariant();

        /// <summary>
        /// These visibility, brush and tooltip getters are computed and raise no notification, so
        /// changing IsMissing after the row is bound does not update the view.
        /// </summary>
        public Visibility MissingRemoveVisibility => IsMissing ? Visibility.Visible : Visibility.Collapsed;

        public Visibility MoreButtonVisibility => IsMissing ? Visibility.Collapsed : Visibility.Visible;

        public Visibility MissingBadgeVisibility => IsMissing ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Each read allocates a fresh brush rather than reusing a shared one.
        /// </summary>
        public Brush NameForeground => IsMissing
            ? new SolidColorBrush(Color.FromRgb(220, 38, 38))
            : new SolidColorBrush(Color.FromRgb(31, 41, 55));

        public Brush RowBackground => IsMissing
            ? new SolidColorBrush(Color.FromRgb(254, 242, 242))
            : new SolidColorBrush(Color.FromRgb(255, 255, 255));

        public Brush RowBorderBrush => IsMissing
            ? new SolidColorBrush(Color.FromRgb(254, 202, 202))
            : new SolidColorBrush(Color.FromRgb(237, 240, 244));

        public Visibility MetaVisibility => IsMissing ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// For a missing file the tooltip stacks the reason, the path and a removal hint on
        /// separate lines; otherwise it is just the path.
        /// </summary>
        public string RowToolTip => IsMissing
            ? $"文件已不可用：{MissingReason}\n{Path}\n\n点击将从列表中移除该条目。"
            : Path;

        public Visibility DirHintVisibility => string.IsNullOrEmpty(DirHint) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Relies on Tags being non-null; the initialiser supplies an empty list, so a fresh item
        /// shows this collapsed.
        /// </summary>
        public Visibility HasTagsVisibility => Tags.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    public sealed class PageThumbItem : INotifyPropertyChanged
    {
        private ImageSource _thumb;

        /// <summary>
        /// Box dimensions default to 0 when the caller omits them.
        /// </summary>
        public PageThumbItem(BoardPage page, ImageSource thumb, int index, double thumbBoxWidth = 0d, double thumbBoxHeight = 0d)
        {
            Page = page;
            _thumb = thumb;
            Index = index;
            ThumbBoxWidth = thumbBoxWidth;
            ThumbBoxHeight = thumbBoxHeight;
        }

        public BoardPage Page { get; }

        public int Index { get; }

        /// <summary>
        /// One-based number for display, so Index 0 shows as page 1.
        /// </summary>
        public int Number => Index + 1;

        public ImageSource Thumb
        {
            get => _thumb;
            set
            {
                // Same instance means no change, so no notification is raised.
                if (ReferenceEquals(_thumb, value))
                    return;
                _thumb = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Thumb"));
                // HasThumb is derived from _thumb, so it must be raised too; setting null flips
                // HasThumb to false.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasThumb"));
            }
        }

        public bool HasThumb => _thumb != null;

        public double ThumbBoxWidth { get; }

        public double ThumbBoxHeight { get; }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    private sealed class RecoveryManifestEntry
    {
        public Guid TabId { get; set; }
        public string Title { get; set; } = "未命名";
        public string File { get; set; } = string.Empty;
        /// <summary>
        /// The save time is kept as text rather than as a DateTime.
        /// </summary>
        public string SavedAtUtc { get; set; } = string.Empty;
    }

    /// <summary>
    /// A record struct, so presets compare by value; a null OutlineColor means no outline colour is
    /// set.
    /// </summary>
    private readonly record struct WordArtPreset(string Name, ColorRgba TextColor, ColorRgba? OutlineColor, float OutlineWidth);

    /// <summary>
    /// Owns the fill, stroke and dash Skia objects; its fields are public and reassignable, and
    /// Dispose releases whichever are set.
    /// </summary>
    private sealed class DrawPreviewStyle : IDisposable
    {
        public SKPaint Fill;
        public SKPaint Stroke;
        public SKPathEffect Dash;

        public void Dispose()
        {
            Fill?.Dispose();
            Stroke.Dispose();
            Dash?.Dispose();
        }
    }
}
