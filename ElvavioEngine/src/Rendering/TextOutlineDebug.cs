namespace Elvavio.Engine.Rendering;

/// <summary>
/// テキストのアウトライン描画の調査用デバッグ出力。
///
/// 使い方: Enabled を true にしてビルド → 問題の再現操作 →
/// 出力ウィンドウの [TextOutlineDebug] 行を探す。
/// </summary>
public static class TextOutlineDebug
{
    /// <summary>false なら何も出力しない。</summary>
    public const bool Enabled = false;

    /// <summary>
    /// 詳細ログを出力するモード。Enabled と一緒に true にしたときだけ有効。
    /// </summary>
    public const bool Verbose = false;

    /// <summary>
    /// Counts lines written since the last BeginFrame; Log and LogVerbose both add to it.
    /// </summary>
    private static int _reportedThisFrame;

    /// <summary>
    /// 出力ウィンドウが詰まらないよう、1 フレーム内の報告件数を抑える。
    /// </summary>
    private const int MaxReportPerFrame = 30;

    /// <summary>
    /// Resets the per-frame limit; without this call, logging stops for good after
    /// MaxReportPerFrame lines.
    /// </summary>
    public static void BeginFrame()
    {
        _reportedThisFrame = 0;
    }

    public static void Log(string message)
    {
        if (!Enabled)
            return;
        // Lines past the limit are dropped, not queued.
        if (_reportedThisFrame >= MaxReportPerFrame)
            return;
        _reportedThisFrame++;
        System.Diagnostics.Debug.WriteLine($"[TextOutlineDebug] {message}");
    }

    public static void LogVerbose(string message)
    {
        // Verbose lines need both flags and share the same per-frame limit as Log.
        if (!Enabled || !Verbose)
            return;
        if (_reportedThisFrame >= MaxReportPerFrame)
            return;
        _reportedThisFrame++;
        System.Diagnostics.Debug.WriteLine($"[TextOutlineDebug] {message}");
    }
}
