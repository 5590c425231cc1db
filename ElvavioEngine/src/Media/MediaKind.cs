/*
 * Enumerations for a canvas media object's kind, a corner badge's placement and a hyperlink's
 * target type; zero is each one's default value (Image, None, None).
 */
namespace Elvavio.Engine.Media;

/// <summary>画布媒体对象类型。</summary>
public enum MediaKind { Image = 0, Audio = 1, Video = 2, Pdf = 3 }

/// <summary>显示的角标类型。</summary>
public enum BadgePosition
{
    None = 0,
    TopRight = 1,
    TopLeft = 2,
    /// <summary>角标在图形右侧、顶部齐平（按图形宽高解析）。</summary>
    RightTop = 3,
    /// <summary>角标在图形左侧、顶部齐平（按图形宽高解析）。</summary>
    LeftTop = 4,
}

/// <summary>转跳的种类。</summary>
public enum HyperlinkKind
{
    None = 0,
    /// <summary>转至另外一页面文档。</summary>
    Page = 1,
    /// <summary>转至某个网页。</summary>
    Web = 2,
    /// <summary>运行管理控制的工具程序。</summary>
    Tool = 3,
    /// <summary>打开某个路径下的文件。</summary>
    File = 4,
}
