using System;

namespace Elvavio.Engine.Document;

/// <summary>
/// Typography units for the engine: points at 96 DPI (1pt = 4/3 px) and the
/// line-spacing rules shared by every converter and layout path.
///
/// Line spacing is modeled as a <see cref="LineSpacingMode"/> plus a value and is
/// resolved to a font-size multiple:
///   * Single      => 1.0
///   * OneAndHalf  => 1.5
///   * Double      => 2.0
///   * Fixed       => value (points, clamped) / font size
///   * Multiple    => value (clamped)
/// </summary>
public static class TypographyUnits
{
 /// <summary>Pixels per point = 4/3 (96 DPI / 72 points per inch).</summary>
 public const float PixelsPerPoint = 4f / 3f;

 public const float SingleMultiple = 1f;
 public const float OneAndHalfMultiple = 1.5f;
 public const float DoubleMultiple = 2f;

 /// <summary>Clamp range for fixed line spacing (points).</summary>
 public const float MinFixedLineSpacingPoints = 6f;
 public const float MaxFixedLineSpacingPoints = 300f;

 /// <summary>Clamp range for multiple line spacing.</summary>
 public const float MinMultipleLineSpacing = 0.5f;
 public const float MaxMultipleLineSpacing = 10f;

 /// <summary>Point->Pixel: pointValue * 4/3.</summary>
 public static float PointsToPixels(float points)
 {
 return points * PixelsPerPoint;
 }

 /// <summary>Pixel->Point (inverse), for round-trip/decoding.</summary>
 public static float PixelsToPoints(float pixels)
 {
 return pixels / PixelsPerPoint;
 }

 /// <summary>Resolve a line-spacing mode and value into a font-size multiple.</summary>
 public static float ResolveLineSpacingMultiple(LineSpacingMode mode, float value, float fontSizePoints)
 {
 switch (mode)
 {
 case LineSpacingMode.Single:
 return SingleMultiple;
 case LineSpacingMode.OneAndHalf:
 return OneAndHalfMultiple;
 case LineSpacingMode.Double:
 return DoubleMultiple;
 case LineSpacingMode.Fixed:
 // Fixed spacing is in points: NaN or infinity falls back to 14.4, then the value is clamped to
 // 6..300. Example: 24pt at a 12pt font gives a multiple of 2.0.
 var fixedPoints = ClampFinite(value, MinFixedLineSpacingPoints, MaxFixedLineSpacingPoints, DefaultLineSpacingPoints);
 // A zero, negative or non-finite font size would divide badly, so single spacing is returned
 // instead.
 if (float.IsNaN(fontSizePoints) || float.IsInfinity(fontSizePoints) || fontSizePoints <= 0f)
 {
 return SingleMultiple;
 }
 return fixedPoints / fontSizePoints;
 case LineSpacingMode.Multiple:
 // A non-finite multiple falls back to 1.2, and any multiple is clamped to 0.5..10.
 return ClampFinite(value, MinMultipleLineSpacing, MaxMultipleLineSpacing, DefaultLineSpacingMultiple);
 default:
 return SingleMultiple;
 }
 }

 /// <summary>
 /// Migrate a stored (mode, value) pair. Unknown modes fall back to Single; Single carries no value.
 /// </summary>
 public static void MigrateLineSpacing(int storedMode, float storedValue, float fontSizePoints, out LineSpacingMode mode, out float value)
 {
 // Zero, negative and non-finite stored values count as "no value" and are stored as 0.
 var hasValue = storedValue > 0f && !float.IsNaN(storedValue) && !float.IsInfinity(storedValue);
 // Only 0..4 are cast to the enum; any other integer migrates to Single.
 if (storedMode >= 0 && storedMode <= 4)
 {
 var parsed = (LineSpacingMode)storedMode;
 // Single keeps its value at 0 so a stale stored value never survives a round trip.
 if (parsed == LineSpacingMode.Single)
 {
 mode = LineSpacingMode.Single;
 value = 0f;
 return;
 }
 mode = parsed;
 value = hasValue ? storedValue : 0f;
 return;
 }
 mode = LineSpacingMode.Single;
 value = 0f;
 }

 private static float ClampFinite(float v, float min, float max, float fallback)
 {
 if (float.IsNaN(v) || float.IsInfinity(v))
 {
 v = fallback;
 }
 // This second check only matters if the fallback itself is non-finite; min is then used.
 if (float.IsNaN(v) || float.IsInfinity(v))
 {
 v = min;
 }
 if (v < min)
 {
 v = min;
 }
 if (v > max)
 {
 v = max;
 }
 return v;
 }

 /// <summary>Glyph height = ascent + descent + line gap (invalid parts count as 0).</summary>
 public static float GlyphHeight(float ascent, float descent, float lineGap)
 {
 // Negative or zero ascent and descent count as 0, but a negative line gap is kept and can shrink
 // the total.
 if (float.IsNaN(ascent) || float.IsInfinity(ascent) || ascent <= 0f)
 {
 ascent = 0f;
 }
 if (float.IsNaN(descent) || float.IsInfinity(descent) || descent <= 0f)
 {
 descent = 0f;
 }
 if (float.IsNaN(lineGap) || float.IsInfinity(lineGap))
 {
 lineGap = 0f;
 }
 var height = ascent + descent + lineGap;
 // The negated comparison also catches a NaN sum, so the result is never negative or NaN.
 if (!(height > 0f))
 {
 return 0f;
 }
 return height;
 }

 /// <summary>Never let a line be shorter than its glyph height.</summary>
 public static float ClampLineHeightToGlyph(float requested, float glyphHeight)
 {
 if (float.IsNaN(requested) || float.IsInfinity(requested) || requested <= 0f)
 {
 requested = 0f;
 }
 // An unusable glyph height applies no floor, so the cleaned request is returned unchanged.
 if (float.IsNaN(glyphHeight) || float.IsInfinity(glyphHeight) || glyphHeight <= 0f)
 {
 return requested;
 }
 if (requested < glyphHeight)
 {
 return glyphHeight;
 }
 return requested;
 }

 /// <summary>Legacy multiple default (1.2x).</summary>
 public const float DefaultLineSpacingMultiple = 1.2f;

 /// <summary>Default absolute line spacing in points.</summary>
 public const float DefaultLineSpacingPoints = 14.4f;

 /// <summary>Lower clamp for absolute line spacing (points).</summary>
 public const float MinLineSpacingPoints = 8f;

 /// <summary>Upper clamp for absolute line spacing (points).</summary>
 public const float MaxLineSpacingPoints = 200f;

 /// <summary>Upper clamp for paragraph spacing (points).</summary>
 public const float MaxParagraphSpacingPoints = 100f;

 /// <summary>
 /// Convert a legacy multiple line spacing (e.g. 1.2f meaning 1.2 lines) into an
 /// absolute points value for a paragraph with the given font size.
 /// </summary>
 public static float LineSpacingMultipleToPoints(float multiple, float fontSizePoints)
 {
 if (float.IsNaN(multiple) || float.IsInfinity(multiple) || multiple <= 0f)
 {
 multiple = DefaultLineSpacingMultiple;
 }
 // Without a usable font size there is no scale to convert by, so 0 points is returned.
 if (float.IsNaN(fontSizePoints) || float.IsInfinity(fontSizePoints) || fontSizePoints <= 0f)
 {
 return 0f;
 }
 return multiple * fontSizePoints;
 }

 /// <summary>
 /// Inverse conversion: points -> font-size multiple.
 /// </summary>
 public static float LineSpacingPointsToMultiple(float lineSpacingPoints, float fontSizePoints)
 {
 if (float.IsNaN(fontSizePoints) || float.IsInfinity(fontSizePoints) || fontSizePoints <= 0f)
 {
 return DefaultLineSpacingMultiple;
 }
 if (float.IsNaN(lineSpacingPoints) || float.IsInfinity(lineSpacingPoints) || lineSpacingPoints <= 0f)
 {
 return DefaultLineSpacingMultiple;
 }
 return lineSpacingPoints / fontSizePoints;
 }

 /// <summary>
 /// Returns true when a stored line spacing value is in the legacy multiple
 /// domain (1.2 / 1.5 / 2.0) rather than absolute points. Any value below 5
 /// is treated as legacy.
 /// </summary>
 public static bool LooksLikeLegacyMultiple(float lineSpacing)
 {
 // Values in (0, 5) are read as multiples and 5 or above as points. A real 4pt spacing is
 // therefore misread as a multiple.
 return lineSpacing > 0f && lineSpacing < 5f;
 }

 /// <summary>
 /// Migrate a stored line spacing (legacy multiple or absolute points) into
 /// absolute points for the given font size.
 /// </summary>
 public static float MigrateToPoints(float stored, float fontSizePoints)
 {
 if (float.IsNaN(stored) || float.IsInfinity(stored) || stored <= 0f)
 {
 // A missing or invalid stored value becomes 1.2 times the font size. Example: a 10pt font gives
 // 12pt.
 return LineSpacingMultipleToPoints(DefaultLineSpacingMultiple, fontSizePoints);
 }
 if (LooksLikeLegacyMultiple(stored))
 {
 return LineSpacingMultipleToPoints(stored, fontSizePoints);
 }
 // A value of 5 or more is already in points and passes through without clamping.
 return stored;
 }
}
