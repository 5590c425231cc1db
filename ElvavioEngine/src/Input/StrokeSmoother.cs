/*
 * Smooths stroke points in two stages: a moving average over the last window raw points, then an
 * exponential step from the previous output toward that average by alpha.
 */
namespace Elvavio.Engine.Input;

public sealed class StrokeSmoother
{
    private readonly int _window;
    private readonly float _alpha;
    private Core.PointF2 _last;
    private bool _hasLast;
    private readonly Queue<Core.PointF2> _history = new();

    public StrokeSmoother(int window = 4, float alpha = 0.6f)
    {
        _window = window;
        _alpha = alpha;
    }

    public void Reset() { _history.Clear(); _hasLast = false; }

    /// <summary>笔尖落下时用实际点对齐平滑器的初始状态，防止首段回弹。</summary>
    public void AlignTo(Core.PointF2 point)
    {
        _history.Clear();
        _history.Enqueue(point);
        _last = point;
        _hasLast = true;
    }

    public Core.PointF2 Smooth(Core.PointF2 raw)
    {
        _history.Enqueue(raw);
        if (_history.Count > _window) _history.Dequeue();
        float avgX = 0, avgY = 0;
        foreach (var p in _history) { avgX += p.X; avgY += p.Y; }
        var avg = new Core.PointF2(avgX / _history.Count, avgY / _history.Count);

        // After Reset, the first average is returned unblended.
        if (!_hasLast) { _last = avg; _hasLast = true; return _last; }
        // With alpha 0.6, a previous x of 0 and an average of 10 give 6.
        _last = new Core.PointF2(
            _last.X + _alpha * (avg.X - _last.X),
            _last.Y + _alpha * (avg.Y - _last.Y));
        return _last;
    }
}
