/*
 * Classifies touch input into palm erase, pinch zoom, draw or drag results. Begin, Update and End
 * keep a map of active contacts by id, plus their arrival order, and seed the cached pair
 * distance, midpoint or single-contact position that Process compares against. Process reads the
 * contact count from that map, so Begin and Update for a touch should run before Process is called
 * with it. Pinch geometry comes from the map, while single-contact checks use the touch passed in.
 */
namespace Elvavio.Engine.Input;

public readonly struct TouchPoint
{
    public Core.PointF2 Position { get; }
    public float Pressure { get; }
    public float ContactArea { get; }
    public int Id { get; }
    public bool IsEraser { get; }

    /// <summary>
    /// Contacts created without an id all share id 0 and replace each other in the recognizer.
    /// </summary>
    public TouchPoint(Core.PointF2 position, float pressure = 1f, float contactArea = 1f, int id = 0, bool isEraser = false)
    {
        Position = position;
        Pressure = pressure;
        ContactArea = contactArea;
        Id = id;
        IsEraser = isEraser;
    }
}

public sealed class GestureRecognizer
{
    private readonly Dictionary<int, TouchPoint> _active = new();
    /// <summary>
    /// Arrival order lets GetTwoPoints pick the two earliest contacts that are still active.
    /// </summary>
    private readonly List<int> _order = new();

    public float PalmAreaThreshold { get; set; } = 5000f; // 疑似手掌阈值

    private float _lastDistance;
    private Core.PointF2 _lastCenter;
    private Core.PointF2 _lastPosition;

    public int ActiveCount => _active.Count;

    public void Begin(TouchPoint touch)
    {
        if (!_active.ContainsKey(touch.Id))
            _order.Add(touch.Id);
        _active[touch.Id] = touch;

        // Pinch state is seeded only when the second contact arrives; a third contact leaves it
        // unchanged.
        if (_active.Count == 2)
        {
            var (a, b) = GetTwoPoints();
            _lastDistance = a.DistanceTo(b);
            _lastCenter = Core.PointF2.Midpoint(a, b);
        }
        else if (_active.Count == 1)
        {
            _lastPosition = touch.Position;
        }
    }

    public void Update(TouchPoint touch) => _active[touch.Id] = touch;

    public void End(int id)
    {
        _active.Remove(id);
        _order.Remove(id);
        // Zeroing the distance stops pinch output until the pair is formed again; when two or more
        // contacts remain, pinch state is reseeded from the remaining pair.
        _lastDistance = 0f;
        if (_active.Count >= 2)
        {
            var (a, b) = GetTwoPoints();
            _lastDistance = a.DistanceTo(b);
            _lastCenter = Core.PointF2.Midpoint(a, b);
        }
        else if (_active.Count == 1)
        {
            _lastPosition = _active.Values.First().Position;
        }
    }

    public void Clear() { _active.Clear(); _order.Clear(); _lastDistance = 0f; _lastCenter = default; }

    /// <summary>
    /// 根据当前触点数量与几何，给出一次估计。
    /// 手掌误判规则：单触点为橡皮端或 ContactArea 不小于阈值 → PalmErase。
    /// </summary>
    public GestureResult? Process(TouchPoint touch)
    {
        if (_active.Count == 1)
        {
            if (touch.IsEraser || touch.ContactArea >= PalmAreaThreshold)
                return GestureResult.PalmErase(touch.Position);
        }

        if (_active.Count >= 2)
        {
            var (a, b) = GetTwoPoints();
            var dist = a.DistanceTo(b);
            var center = Core.PointF2.Midpoint(a, b);
            if (_lastDistance > 0f)
            {
                // Scale is relative to the previous call, so a distance going from 100 to 150
                // units gives 1.5; storing dist makes the next call compare against this one.
                var scale = dist / _lastDistance;
                _lastDistance = dist;
                _lastCenter = center;
                return GestureResult.PinchZoom(center, scale);
            }
        }

        if (_active.Count == 1)
        {
            var delta = touch.Position - _lastPosition;
            _lastPosition = touch.Position;
            // Movement shorter than 50 units draws; a move of (30, 40) has length exactly 50 and
            // so drags.
            if (delta.Length < 50f) return GestureResult.Draw(touch.Position);
            return GestureResult.Drag(touch.Position, delta);
        }

        return null;
    }

    private (Core.PointF2, Core.PointF2) GetTwoPoints()
    {
        var ids = _order.Where(_active.ContainsKey).Take(2).ToArray();
        var a = _active[ids[0]].Position;
        var b = _active[ids[1]].Position;
        return (a, b);
    }
}
