using System;
using System.Globalization;

namespace Elvavio.Engine.Core;

/// <summary>
/// 颜色的 RGBA 分量,取值 0–1。不依赖具体显示层颜色类型,由调用方自行转换。
/// </summary>
public readonly struct ColorRgba
{
 public static readonly ColorRgba Black = new(0, 0, 0);
 public static readonly ColorRgba White = new(1, 1, 1);
 public static readonly ColorRgba Red = new(1, 0, 0);

 /// <summary>默认蓝色。</summary>
 public static readonly ColorRgba Blue = new(0.10f, 0.40f, 1.0f);

 /// <summary>默认绿色。</summary>
 public static readonly ColorRgba Green = new(0.20f, 0.80f, 0.30f);

 public float R { get; }

 public float G { get; }

 public float B { get; }

 public float A { get; }

 public ColorRgba(float r, float g, float b, float a = 1f)
 {
 R = r;
 G = g;
 B = b;
 A = a;
 }

 /// <summary>
 /// Each byte is scaled to 0..1. Example: 128 becomes about 0.502.
 /// </summary>
 public static ColorRgba FromArgb(byte a, byte r, byte g, byte b) => new(r / 255f, g / 255f, b / 255f, a / 255f);

 public override string ToString() => $"RGBA({R:0.##}, {G:0.##}, {B:0.##}, {A:0.##})";

 /// <summary>
 /// Round-trippable hex string (#AARRGGBB, uppercase). Used by document serialization so a
 /// persisted color survives save→load exactly.
 /// </summary>
 public string ToHex()
 {
 var a = ToByte(A);
 var r = ToByte(R);
 var g = ToByte(G);
 var b = ToByte(B);
 return $"#{a:X2}{r:X2}{g:X2}{b:X2}";
 }

 /// <summary>Parse a hex string written by <see cref="ToHex"/> (#RRGGBB or #AARRGGBB), else <paramref name="fallback"/>.</summary>
 public static ColorRgba FromHex(string hex, ColorRgba fallback)
 {
 if (string.IsNullOrWhiteSpace(hex))
 {
 return fallback;
 }
 // Only leading '#' characters are stripped, so "##FF0000" also parses.
 var s = hex.Trim().TrimStart('#');
 if (s.Length != 6 && s.Length != 8)
 {
 return fallback;
 }
 if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
 {
 return fallback;
 }
 // Six digits mean RGB with no alpha, so full opacity (0xFF) is put in the top byte.
 if (s.Length == 6)
 {
 v = 0xFFu << 24 | v;
 }
 var a = (byte)((v >> 24) & 0xFF);
 var r = (byte)((v >> 16) & 0xFF);
 var g = (byte)((v >> 8) & 0xFF);
 var b = (byte)(v & 0xFF);
 return FromArgb(a, r, g, b);
 }

 /// <summary>
 /// Values are rounded and clamped, so out-of-range floats saturate. Example: 1.2 becomes 255 and
 /// 0.5 becomes 128.
 /// </summary>
 private static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
}
