/*
 * Reads fields from parsed JSON leniently: every getter goes through TryGet and falls back to an
 * empty string, 0 or null instead of throwing. Numeric getters parse the string form from
 * GetString with invariant culture, so 42 and "42" both read as 42.
 */
using System.Globalization;
using System.Text.Json;

namespace telveTia;

/// <summary>宽松的 JSON 读取：缺字段、类型不符或非法 JSON 时返回空值/0/null，从不抛异常。</summary>
public static class JsonSafe
{
    public static JsonDocument? Parse(string json)
    {
        // Null, empty or whitespace input returns null without parsing, and parse errors also give
        // null; the caller disposes any returned document.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json); }
        catch { return null; }
    }

    /// <summary>业务成功：code == 200（数字或数字串）。</summary>
    public static bool IsOk(JsonElement root) => GetInt(root, "code") == 200;

    /// <summary>字符串值；数字与布尔按原文返回；缺失为 ""。</summary>
    public static string GetString(JsonElement e, string name)
    {
        if (!TryGet(e, name, out var v)) return string.Empty;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => string.Empty,
        };
    }

    public static string GetStringAny(JsonElement e, params string[] names)
    {
        foreach (var name in names)
        {
            var s = GetString(e, name);
            // Returns the first non-empty value, so a field holding "" is skipped in favour of the
            // next name.
            if (s.Length > 0) return s;
        }
        return string.Empty;
    }

    public static long GetLong(JsonElement e, string name)
    {
        var s = GetString(e, name).Trim();
        // Integer parse first, then float with truncation: "3.9" gives 3, and "1e20", which is
        // outside the long range, gives 0.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l)) return l;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            && d >= long.MinValue && d <= long.MaxValue ? (long)d : 0;
    }

    public static int GetInt(JsonElement e, string name)
    {
        var l = GetLong(e, name);
        // Out-of-range values become 0 rather than being clamped: 3000000000 gives 0.
        return l is >= int.MinValue and <= int.MaxValue ? (int)l : 0;
    }

    public static double GetDouble(JsonElement e, string name) =>
        double.TryParse(GetString(e, name).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    public static JsonElement? GetObject(JsonElement e, string name) =>
        TryGet(e, name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;

    public static JsonElement? GetArray(JsonElement e, string name) =>
        TryGet(e, name, out var v) && v.ValueKind == JsonValueKind.Array ? v : null;

    /// <summary>取字段；名称含逗号时先按路径（"A,B" → A.B）取，取不到再按字面键名取。</summary>
    private static bool TryGet(JsonElement e, string name, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object) return false;
        // "data,user" first tries root.data.user; if any step is missing or not an object, the
        // literal key "data,user" is tried.
        if (name.Contains(','))
        {
            var cur = e;
            var found = true;
            foreach (var part in name.Split(','))
            {
                if (cur.ValueKind != JsonValueKind.Object || !cur.TryGetProperty(part, out cur)) { found = false; break; }
            }
            if (found) { value = cur; return true; }
        }
        return e.TryGetProperty(name, out value);
    }
}
