/*
 * Reads a .pptx package with the Open XML SDK and builds a BoardDocument with one page per slide.
 * Import reads the theme color scheme once and sizes the canvas from the slide size. It then walks
 * each slide's shape tree: shapes and connectors become ShapeElements, pictures become ImageItems
 * whose bytes go to the AssetStore, graphic frames become plain TextElements, and groups are
 * walked recursively. Positions, sizes and stroke widths are converted from EMU to logical pixels
 * with one shared factor. Colors come from a literal RGB hex value or from the theme table looked
 * up by scheme name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.Media;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace Elvavio.Engine.Persistence
{
    /// <summary>
    /// Importer that converts a .pptx file into a Elvavio Board document.
    /// Each slide becomes a BoardPage, with shapes, text, and images mapped
    /// to the Elvavio element model.
    /// </summary>
    public sealed class PptxImporter
    {
        /// <summary>
        /// Receives the raw bytes of each embedded picture; the value it returns is what the
        /// ImageItem is built from.
        /// </summary>
        private readonly AssetStore _assets;

        /// <summary>
        /// Bundles the built document with its slide count and canvas size; the canvas defaults
        /// stand when the presentation declares no slide size.
        /// </summary>
        public sealed class ImportResult
        {
            public int SlideCount { get; set; }
            public BoardDocument Document { get; set; } = new BoardDocument();
            public float CanvasWidth { get; set; } = 1080f;
            public float CanvasHeight { get; set; } = 1980f;
        }

        public PptxImporter(AssetStore assets)
        {
            _assets = assets;
        }

        /// <summary>
        /// Opens the file read-only just to count slide parts, returning 0 when the package has no
        /// presentation part; no slide content is parsed.
        /// </summary>
        public static int ReadSlideCount(string filePath)
        {
            using var doc = PresentationDocument.Open(filePath, false);
            return doc.PresentationPart?.SlideParts.Count() ?? 0;
        }

        /// <summary>
        /// Throws InvalidDataException when the package has no presentation part. progress is
        /// called after each slide is appended, with the zero-based slide index and the total, so a
        /// 3-slide file reports (0,3), (1,3), (2,3).
        /// </summary>
        public ImportResult Import(string filePath, Action<int, int>? progress = null)
        {
            using var presentationDoc = PresentationDocument.Open(filePath, false);
            var presentationPart = presentationDoc.PresentationPart;
            if (presentationPart == null)
                throw new InvalidDataException("无法读取 PPT 文件结构。");

            var result = new ImportResult();
            var doc = new BoardDocument();
            // Clearing first means the page list holds exactly the slides added below, whatever a
            // new BoardDocument starts with.
            doc.Pages.Clear();

            // Read theme colors for scheme color resolution
            var themeColors = ReadThemeColors(presentationPart);

            // Get slide size for canvas dimensions
            var slideSize = presentationPart.Presentation?.SlideSize;
            if (slideSize != null)
            {
                // PPT uses EMU (English Metric Units): 914400 EMU = 1 inch
                // Slide dims: 12192000x6858000 EMU (16:9) or 9144000x6858000 (4:3)
                result.CanvasWidth = (int)(slideSize.Cx ?? 9144000) * EmuToLogical;
                // With the factor 96/914400, a 16:9 slide of 12192000 by 6858000 EMU gives a 1280
                // by 720 canvas, and the 9144000 EMU fallback width gives 960.
                result.CanvasHeight = (int)(slideSize.Cy ?? 6858000) * EmuToLogical;
                // Zero or negative sizes fall back to the ImportResult defaults, so the canvas
                // keeps positive dimensions.
                if (result.CanvasWidth <= 0) result.CanvasWidth = 1080f;
                if (result.CanvasHeight <= 0) result.CanvasHeight = 1980f;
            }

            var slideParts = presentationPart.SlideParts.ToList();
            result.SlideCount = slideParts.Count;

            for (int i = 0; i < slideParts.Count; i++)
            {
                var slidePart = slideParts[i];
                // Titles are one-based while i is zero-based, so the first slide's title ends in
                // 1.
                var page = new BoardPage { Title = $"幻灯片 {i + 1}" };
                ParseSlide(slidePart, page, themeColors);
                doc.Pages.Add(page);
                progress?.Invoke(i, slideParts.Count);
            }

            // An empty presentation still gets one blank page, so Pages[0] below always exists.
            if (doc.Pages.Count == 0)
                doc.Pages.Add(new BoardPage { Title = "幻灯片 1" });

            doc.CurrentPage = doc.Pages[0];
            result.Document = doc;
            return result;
        }

        /// <summary>
        /// Only a solid fill in the slide's own background is read; other background kinds leave
        /// the page color unchanged. Each top-level shape tree child is then dispatched in document
        /// order, so elements are added to the page in the order they appear in the slide.
        /// </summary>
        private void ParseSlide(
            SlidePart slidePart,
            BoardPage page,
            IReadOnlyDictionary<string, ColorRgba> themeColors)
        {
            // Slide background → page background color
            var slideBackground = slidePart.Slide?.CommonSlideData?.Background;
            if (slideBackground != null)
            {
                var bgColor = TryGetFillColor(slideBackground, themeColors);
                if (bgColor is not null)
                    page.BackgroundColor = bgColor;
            }

            var shapeTree = slidePart.Slide?.CommonSlideData?.ShapeTree;
            if (shapeTree == null) return;

            foreach (var child in shapeTree.ChildElements)
            {
                ParseShapeTreeElement(child, page, themeColors, 1);
            }
        }

        // EMU-to-logical constant: 914400 EMU per inch / 96 logical pixels per inch = 9525 EMU per pixel
        // Simplified: logical_coord = EMU_value * 0.00010498687 (≈ 96/914400)
        // E.g., 9525000 EMU * 0.00010498687 ≈ 1000.0 logical pixels; 6858000 EMU * 0.00010498687 ≈ 719.9 logical pixels
        private const float EmuToLogical = 96f / 914400f;

        /// <summary>
        /// Dispatches one shape tree element by its type; elements that match no case, such as a
        /// group's non-visual and property children, are ignored. Group members go to the same
        /// page, positioned by their own offsets as read by ReadTransform.
        /// </summary>
        private void ParseShapeTreeElement(
            OpenXmlElement element,
            BoardPage page,
            IReadOnlyDictionary<string, ColorRgba> themeColors,
            int depth = 0)
        {
            switch (element)
            {
                case DocumentFormat.OpenXml.Presentation.Shape shape:
                    ParseShapeInternal(shape, page, themeColors);
                    break;

                case DocumentFormat.OpenXml.Presentation.Picture picture:
                    ParsePicture(picture, page);
                    break;

                case DocumentFormat.OpenXml.Presentation.GroupShape group:
                    foreach (var child in group.ChildElements)
                    {
                        ParseShapeTreeElement(child, page, themeColors, depth + 1);
                    }
                    break;

                case DocumentFormat.OpenXml.Presentation.GraphicFrame graphicFrame:
                    ParseGraphicFrame(graphicFrame, page);
                    break;

                case DocumentFormat.OpenXml.Presentation.ConnectionShape connectionShape:
                    ParseShapeInternal(connectionShape, page, themeColors);
                    break;
            }
        }

        /// <summary>
        /// Takes the first Offset, Extents and Transform2D found anywhere under the element and
        /// returns bounds as left, top, right, bottom in logical pixels. An element lacking an
        /// offset or extents gets zero bounds and no rotation.
        /// </summary>
        private static (Bounds Bounds, float Rotation) ReadTransform(OpenXmlElement shape)
        {
            var offset = shape.Descendants<Offset>().FirstOrDefault();
            var extents = shape.Descendants<Extents>().FirstOrDefault();
            var transform2D = shape.Descendants<Transform2D>().FirstOrDefault();
            var rotation = transform2D?.Rotation;

            if (offset is null || extents is null)
                return (new Bounds(0, 0, 0, 0), 0);

            // EMU to logical: 914400 EMU per inch / 96 logical pixels per inch = 9525 EMU per pixel
            // Simplified: logical_coord = EMU_value * 0.00010498687 (≈ 96/914400)
            // E.g., 9525000 EMU * 0.00010498687 ≈ 1000.0 logical pixels; 6858000 EMU * 0.00010498687 ≈ 719.9 logical pixels
            var x = (float)(offset.X ?? 0) * EmuToLogical;
            var y = (float)(offset.Y ?? 0) * EmuToLogical;
            var cx = (float)(extents.Cx ?? 0) * EmuToLogical;
            var cy = (float)(extents.Cy ?? 0) * EmuToLogical;
            var rotDeg = (int)(rotation ?? 0);
            var rotRad = 0f;
            if (rotDeg != 0)
            {
                // DrawingML stores rotation in 60000ths of a degree, so 5400000 becomes 90 degrees
                // and then about 1.5708 radians.
                rotRad = (float)(rotDeg / 60000.0 * Math.PI / 180.0);
            }

            return (new Bounds(x, y, x + cx, y + cy), rotRad);
        }

        /// <summary>
        /// Builds one ShapeElement from geometry, fill, outline and text. A missing preset geometry
        /// or an empty prst attribute leaves the kind as Rectangle.
        /// </summary>
        private void ParseShapeInternal(
            OpenXmlElement shape,
            BoardPage page,
            IReadOnlyDictionary<string, ColorRgba> themeColors)
        {
            var (bounds, rotationRad) = ReadTransform(shape);

            // Geometry
            var presetGeo = shape.Descendants<PresetGeometry>().FirstOrDefault();
            var kind = ShapeKind.Rectangle;
            if (presetGeo != null)
            {
                var prstAttr = presetGeo.GetAttribute("prst", "");
                if (!string.IsNullOrEmpty(prstAttr.Value))
                {
                    kind = MapPresetGeometryByName(prstAttr.Value);
                }
            }

            // Fill
            var spPr = shape.Descendants<DocumentFormat.OpenXml.Presentation.ShapeProperties>().FirstOrDefault();
            // Only a SolidFill that is a direct child of the shape properties counts. When it is
            // absent or unresolvable, HasFill is false and FillColor takes a fixed default.
            var fillElement = spPr?.GetFirstChild<DocumentFormat.OpenXml.Drawing.SolidFill>();
            var fill = fillElement is null ? null : TryGetSolidColor(fillElement, themeColors);
            var hasFill = fill is not null;

            // Line
            var lineColor = ColorRgba.Black;
            var strokeWidth = 1f;
            // The outline color is searched anywhere under the outline element, so the first RGB
            // or scheme color inside it wins. Without an outline the stroke stays black and 1
            // pixel wide.
            var line = shape.Descendants<Outline>().FirstOrDefault();
            if (line != null)
            {
                var solidFill = TryGetSolidColor(line, themeColors);
                if (solidFill.HasValue)
                    lineColor = solidFill.Value;

                var width = line.Width?.Value;
                if (width.HasValue)
                    strokeWidth = width.Value * EmuToLogical;
            }

            // Text
            var text = ExtractShapeText(shape);

            var shapeElement = new ShapeElement
            {
                Kind = kind,
                Color = lineColor,
                FillColor = fill ?? ColorRgba.FromArgb(255, 0x41, 0x69, 0xE1),
                Text = text,
                StrokeWidth = strokeWidth,
                Rotation = rotationRad,
                HasFill = hasFill,
            };

            // Build vertices based on shape kind
            BuildShapeVertices(shapeElement, bounds);

            if (shapeElement.Vertices.Count > 0)
                page.Add(shapeElement);
        }

        /// <summary>
        /// Joins the inner text of each DrawingML paragraph with line breaks, so a shape with two
        /// paragraphs yields two lines and a shape without text yields an empty string.
        /// </summary>
        private static string ExtractShapeText(OpenXmlElement shape)
        {
            var paragraphs = shape.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>();
            var sb = new StringBuilder();
            foreach (var para in paragraphs)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(para.InnerText);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns the bounds into the points each kind expects. A triangle gets its top-middle apex
        /// and the two bottom corners, and a star gets the midpoints of the four edges. Every other
        /// kind gets the top-left and bottom-right corners.
        /// </summary>
        private void BuildShapeVertices(ShapeElement shape, Bounds bounds)
        {
            var left = bounds.Left;
            var top = bounds.Top;
            var right = bounds.Right;
            var bottom = bounds.Bottom;

            switch (shape.Kind)
            {
                case ShapeKind.Line:
                case ShapeKind.Arrow:
                    shape.Vertices.Add(new PointF2(left, top));
                    shape.Vertices.Add(new PointF2(right, bottom));
                    break;
                case ShapeKind.Ellipse:
                    shape.Vertices.Add(new PointF2(left, top));
                    shape.Vertices.Add(new PointF2(right, bottom));
                    break;
                case ShapeKind.Triangle:
                    shape.Vertices.Add(new PointF2((left + right) / 2, top));
                    shape.Vertices.Add(new PointF2(right, bottom));
                    shape.Vertices.Add(new PointF2(left, bottom));
                    break;
                case ShapeKind.Star:
                    shape.Vertices.Add(new PointF2((left + right) / 2, top));
                    shape.Vertices.Add(new PointF2(right, (top + bottom) / 2));
                    shape.Vertices.Add(new PointF2((left + right) / 2, bottom));
                    shape.Vertices.Add(new PointF2(left, (top + bottom) / 2));
                    break;
                default:
                    // Rectangle, RoundedRectangle, Diamond, Hexagon, etc.
                    shape.Vertices.Add(new PointF2(left, top));
                    shape.Vertices.Add(new PointF2(right, bottom));
                    break;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and any name not listed maps to Rectangle. Arrow
        /// presets pointing in different directions all map to the same kind.
        /// </summary>
        private static ShapeKind MapPresetGeometryByName(string name)
        {
            // DrawingML preset geometry names → Elvavio ShapeKind
            return name switch
            {
                "rect" or "rectangle" => ShapeKind.Rectangle,
                "roundRect" or "roundRectangle" or "round2DiagRect" or "round1Rect" => ShapeKind.RoundedRectangle,
                "ellipse" or "circle" => ShapeKind.Ellipse,
                "triangle" or "isocelesTriangle" or "rightTriangle" => ShapeKind.Triangle,
                "diamond" => ShapeKind.Diamond,
                "hexagon" => ShapeKind.Hexagon,
                "homePlate" => ShapeKind.Pentagon,
                "line" or "straightConnector1" => ShapeKind.Line,
                "leftArrow" or "downArrow" or "leftRightArrow" or "rightArrow" or "upArrow" or "notchedRightArrow" or "upDownArrow" => ShapeKind.RightArrow,
                "chevron" or "pentagon" => ShapeKind.BlockArrow,
                "star10" or "star12" or "star32" or "star16" or "star24" or "star5" or "star4" or "star6" or "star8" => ShapeKind.Star,
                "can" => ShapeKind.Cylinder,
                "cube" => ShapeKind.Cube,
                "accentCallout1" or "accentCallout2" or "accentCallout3" or "borderCallout1" or "borderCallout2" or "borderCallout3" or "roundRectCallout" or "roundRectangleCallout" => ShapeKind.Callout,
                "wedgeRectCallout" or "rightArrowCallout" or "rectCallout" => ShapeKind.RectCallout,
                "ellipseCallout" or "wedgeEllipseCallout" or "cloudCallout" => ShapeKind.EllipseCallout,
                _ => ShapeKind.Rectangle,
            };
        }

        /// <summary>
        /// A picture is skipped without adding anything when its blip has no embed id or the id
        /// does not resolve to image bytes.
        /// </summary>
        private void ParsePicture(
            DocumentFormat.OpenXml.Presentation.Picture picture,
            BoardPage page)
        {
            var (bounds, rotation) = ReadTransform(picture);

            // Get the blip (image reference)
            var embedId = picture.Descendants<Blip>().FirstOrDefault()?.Embed?.Value;
            if (string.IsNullOrEmpty(embedId))
                return;

            // Try to extract the image from the slide part
            var imageData = ExtractImage(picture, embedId);
            if (imageData is not null)
            {
                var img = new ImageItem(_assets.SaveImageBytes(imageData, "image.png"))
                {
                    LayoutBounds = bounds,
                    Rotation = rotation,
                };
                page.Add(img);
            }
        }

        /// <summary>
        /// Resolves the slide part that owns the element, follows the relationship id to an
        /// ImagePart, and copies its stream into a byte array. Null means the slide part was not
        /// found or the target is not an image.
        /// </summary>
        private byte[]? ExtractImage(OpenXmlElement element, string relationshipId)
        {
            var presPart = element.Ancestors<OpenXmlPartRootElement>()
                .OfType<OpenXmlPartRootElement>()
                .FirstOrDefault()?.OpenXmlPart;

            if (presPart is not SlidePart slidePart)
            {
                // Try to find the slide part via ancestors
                slidePart = FindSlidePart(element)!;
                if (slidePart is null) return null;
            }

            var imagePart = slidePart.GetPartById(relationshipId) as ImagePart;
            if (imagePart is null) return null;

            using var stream = new MemoryStream();
            imagePart.GetStream().CopyTo(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Climbs to the topmost parent and returns its part only when that root is a Slide
        /// element.
        /// </summary>
        private static SlidePart? FindSlidePart(OpenXmlElement element)
        {
            var current = element;
            while (current.Parent != null) current = current.Parent;

            if (current is Slide slide)
            {
                if (slide.OpenXmlPart is SlidePart sp)
                    return sp;
            }
            return null;
        }

        /// <summary>
        /// Graphic frames are reduced to their text: each text run becomes a line of one
        /// TextElement at font size 24, placed at the frame's bounds with rotation dropped. Frames
        /// without visible text add nothing.
        /// </summary>
        private void ParseGraphicFrame(
            DocumentFormat.OpenXml.Presentation.GraphicFrame graphicFrame,
            BoardPage page)
        {
            var (bounds, _) = ReadTransform(graphicFrame);

            // Fallback: try to extract text content
            var text = ExtractAllText(graphicFrame);
            if (string.IsNullOrWhiteSpace(text)) return;

            var textElement = new Document.TextElement
            {
                Text = text,
                FontSize = 24,
                LayoutBounds = bounds,
            };
            page.Add(textElement);
        }

        /// <summary>
        /// Unlike ExtractShapeText, this joins individual text runs, so runs from one paragraph
        /// also land on separate lines.
        /// </summary>
        private static string ExtractAllText(OpenXmlElement root)
        {
            var sb = new StringBuilder();
            foreach (var text in root.Descendants<DocumentFormat.OpenXml.Drawing.Text>())
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(text.Text);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a case-insensitive map from the eleven scheme names listed below to RGB colors,
        /// storing only entries defined as RGB hex. Any exception stops reading but keeps the
        /// colors already added. Scheme references outside this set resolve to nothing.
        /// </summary>
        private static IReadOnlyDictionary<string, ColorRgba> ReadThemeColors(PresentationPart presentationPart)
        {
            var colors = new Dictionary<string, ColorRgba>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var themePart = presentationPart.ThemePart;
                if (themePart is null) return colors;

                var colorScheme = themePart.Theme?.ThemeElements?.ColorScheme;
                if (colorScheme is null) return colors;

                AddThemeColor(colors, "dk1", colorScheme.Dark1Color);
                AddThemeColor(colors, "lt1", colorScheme.Light1Color);
                AddThemeColor(colors, "dk2", colorScheme.Dark2Color);
                AddThemeColor(colors, "lt2", colorScheme.Light2Color);
                AddThemeColor(colors, "accent1", colorScheme.Accent1Color);
                AddThemeColor(colors, "accent2", colorScheme.Accent2Color);
                AddThemeColor(colors, "accent3", colorScheme.Accent3Color);
                AddThemeColor(colors, "accent4", colorScheme.Accent4Color);
                AddThemeColor(colors, "accent5", colorScheme.Accent5Color);
                AddThemeColor(colors, "accent6", colorScheme.Accent6Color);
                AddThemeColor(colors, "hlink", colorScheme.Hyperlink);
            }
            catch
            {
                // Theme parsing is optional — keep whatever colors were read
            }

            return colors;
        }

        private static void AddThemeColor(
            Dictionary<string, ColorRgba> dict,
            string key,
            Color2Type? color)
        {
            if (color is null) return;

            var hex = color.RgbColorModelHex?.Val?.Value;
            if (string.IsNullOrEmpty(hex)) return;

            // Only six-digit hex values are kept, and a repeated key overwrites the earlier entry.
            if (hex.Length == 6 && TryParseHex(hex, out var parsed))
            {
                dict[key] = parsed;
            }
        }

        /// <summary>
        /// Uses the first SolidFill anywhere under the element and returns null when there is none.
        /// </summary>
        private static ColorRgba? TryGetFillColor(
            OpenXmlElement element,
            IReadOnlyDictionary<string, ColorRgba> themeColors)
        {
            var fill = element.Descendants<DocumentFormat.OpenXml.Drawing.SolidFill>().FirstOrDefault();
            if (fill is null) return null;

            return TryGetSolidColor(fill, themeColors);
        }

        /// <summary>
        /// A literal RGB hex color wins over a scheme reference. If the hex is missing, not six
        /// characters or not parsable, the scheme name is looked up in the theme map instead. Null
        /// means neither resolved.
        /// </summary>
        private static ColorRgba? TryGetSolidColor(
            OpenXmlElement fill,
            IReadOnlyDictionary<string, ColorRgba> themeColors)
        {
            // RGB from hex: <a:srgbClr val="4169E1"/>
            var rgbHex = fill.Descendants<RgbColorModelHex>().FirstOrDefault()?.Val?.Value;
            if (!string.IsNullOrEmpty(rgbHex) && rgbHex.Length == 6)
            {
                if (TryParseHex(rgbHex, out var color))
                    return color;
            }

            // Scheme color reference: <a:schemeClr val="accent1"/>
            var schemeVal = fill.Descendants<SchemeColor>().FirstOrDefault()?.Val?.Value;
            if (schemeVal != null && themeColors.TryGetValue(schemeVal.ToString()!, out var themeColor))
                return themeColor;

            return null;
        }

        /// <summary>
        /// Reads two hex digits per channel with full alpha, so FF8000 gives red 255, green 128,
        /// blue 0. Invalid digits make Convert.ToByte throw, which is caught and reported as false
        /// with the color left at its default.
        /// </summary>
        private static bool TryParseHex(string hex, out ColorRgba color)
        {
            color = default;
            try
            {
                var r = Convert.ToByte(hex[..2], 16);
                var g = Convert.ToByte(hex[2..4], 16);
                var b = Convert.ToByte(hex[4..6], 16);
                color = ColorRgba.FromArgb(255, r, g, b);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
