/*
 * Holds one icon's data as settable properties with defaults, plus two computed views that are
 * derived on each read: Categories from the Category string and DisplayName from Keywords, falling
 * back to Name.
 */
using System.Collections.Generic;

namespace Elvavio.Engine.Persistence
{
    /// <summary>
    /// 图标的完整数据模型。
    ///
    /// 设计思路：
    /// - 字段分组：基础标识 → 渲染内容 → 渲染参数 → 分类与本地化 → 内容类型 → 渲染提示
    /// - 核心数据（Kind=Vector 时）：SvgData + ShapeKind（渲染提示）
    /// - 图片数据（Kind=Image 时）：ImageData + ImageMime
    /// - DisplayName 从 Keywords 中一并存储的译文提取，读取时无需 I/O
    /// </summary>
    public sealed class IconInfo
    {
        public const int DefaultViewBoxSize = 100;

        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Recomputed from Category on every read, and there is no backing list field, so edits
        /// belong in Category.
        /// </summary>
        public List<string> Categories => IconSceneClassifier.ParseCategories(Category);
        public string Category { get; set; } = "";
        public string Keywords { get; set; } = "";

        public string SvgData { get; set; } = "";
        public int ViewBoxSize { get; set; } = DefaultViewBoxSize;
        public bool HasFill { get; set; } = true;
        /// <summary>
        /// The default fill is (65, 105, 225) at alpha 255, which is fully opaque; nothing here
        /// checks the components' range.
        /// </summary>
        public int FillR { get; set; } = 65;
        public int FillG { get; set; } = 105;
        public int FillB { get; set; } = 225;
        public int FillA { get; set; } = 255;

        public string DisplayName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Keywords)) return Name;
                // Without a 0x1F separator in Keywords there is no stored translation, so Name is
                // returned without calling the localizer.
                if (Keywords.IndexOf('\x1F') < 0) return Name;
                var translation = IconLocalizer.ExtractTranslation(Keywords);
                // An empty or whitespace translation also falls back to Name.
                return !string.IsNullOrWhiteSpace(translation) ? translation! : Name;
            }
        }

        public Document.IconKind Kind { get; set; }
        public int ShapeKind { get; set; }
        public byte[]? ImageData { get; set; }
        public string ImageMime { get; set; } = "image/png";

        public string Source { get; set; } = "builtin";
        public int TranslationRev { get; set; } = 0;
    }
}
