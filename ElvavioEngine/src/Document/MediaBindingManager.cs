using System;
using System.Collections.Generic;

namespace Elvavio.Engine.Document
{
    /// <summary>
    /// 媒体/文字组：排他管理器。
    /// 同组的带 PlayGroupId 元素中, 任一时刻最多只有一个处于活动状态,
    /// 在多元素集合里维持 "Group 只能有一个 Active" 的语义。
    ///
    /// 通过 <see cref="GroupActivated"/> 事件通知业务层,
    /// 组内活动元素切换时再决定要不要停止旧元素等。
    /// </summary>
    public static class MediaBindingManager
    {
        /// <summary>
        /// 同组内即将切换活动元素时触发，参数为组名与新活动元素的 Id
        /// （非 BoardElement 时为 <see cref="Guid.Empty"/>）。业务层据此清理上一个活动元素。
        /// </summary>
        public static event Action<string, Guid> GroupActivated;

        /// <summary>
        /// The map keeps one active Id per group; this keyed entry is what enforces one active
        /// element per group.
        /// </summary>
        private static readonly Dictionary<string, Guid> _activeByGroup = new();
        private static readonly object _lock = new();
        /// <summary>
        /// This flag is per thread, so only nested calls on the dispatching thread take the direct
        /// path.
        /// </summary>
        [ThreadStatic]
        private static bool _dispatching;

        /// <summary>
        /// 请求某元素进入活动状态。若同组已有其它活动元素, 先通过 GroupActivated 事件
        /// 通知业务层执行切换, 然后再调用该元素的 <see cref="IActivatable.Activate"/> 并登记为活动元素。
        ///
        /// 非递归设计: 被激活的元素在 Activate() 中可能会再触发嵌套的 Activate 调用,
        /// 用 _dispatching 标志让嵌套调用直接走 Activate, 避免事件链死循环。
        /// </summary>
        /// <param name="element">要激活的元素。组为空时直接走 Activate。</param>
        public static void Activate(IMediaBindable element)
        {
            if (element == null) return;
            string group = element.PlayGroupId;
            // Elements without a group are activated directly and never recorded.
            if (string.IsNullOrEmpty(group))
            {
                // 不带组的元素, 维持现行激活语义。
                element.Activate();
                return;
            }

            // 嵌套调用(发生在被激活的元素内部)直接走 Activate, 防止事件链路递归死循环。
            if (_dispatching)
            {
                element.Activate();
                return;
            }

            _dispatching = true;
            try
            {
                lock (_lock)
                {
                    if (_activeByGroup.TryGetValue(group, out var activeId))
                    {
                        // 组内已登记的活动元素不是当前元素时，先通知业务层切换，再激活当前元素。
                        if (activeId != (element as BoardElement)?.Id)
                        {
                            // The event runs inside the lock, so handlers that call Activate hit
                            // the dispatching flag and bypass registration.
                            GroupActivated?.Invoke(group, (element as BoardElement)?.Id ?? Guid.Empty);
                        }
                    }

                    // Activate runs even when the event was raised, after the handlers have had a
                    // chance to stop the old element.
                    element.Activate();

                    var current = element as BoardElement;
                    // Elements that are not a BoardElement are activated but never recorded, so
                    // the group keeps its previous entry.
                    if (current != null)
                    {
                        _activeByGroup[group] = current.Id;
                    }
                }
            }
            finally
            {
                // The finally block clears the flag even if a handler or Activate throws, so later
                // calls are not stuck on the direct path.
                _dispatching = false;
            }
        }

        /// <summary>
        /// 请求某元素退出活动状态。总会调用元素自身的 Deactivate；
        /// 仅当组内登记的活动元素正是该元素时才清除登记。
        /// </summary>
        /// <param name="element">要退出活动的元素。</param>
        public static void Deactivate(IMediaBindable element)
        {
            if (element == null) return;
            // Deactivate always runs, even when the element was never registered.
            element.Deactivate();

            string group = element.PlayGroupId;
            if (string.IsNullOrEmpty(group)) return;

            lock (_lock)
            {
                var current = element as BoardElement;
                // The entry is cleared only when the recorded Id matches, so deactivating a stale
                // element does not clear its successor.
                if (current != null && _activeByGroup.TryGetValue(group, out var activeId) && activeId == current.Id)
                {
                    _activeByGroup.Remove(group);
                }
            }
        }

        /// <summary>
        /// 查询某组的当前活动元素 Id(null 表示当前无活动元素)。
        /// </summary>
        public static Guid? GetActive(string group)
        {
            if (string.IsNullOrEmpty(group)) return null;
            lock (_lock)
            {
                return _activeByGroup.TryGetValue(group, out var id) ? id : null;
            }
        }

        /// <summary>
        /// 清空所有组的活动登记。
        /// </summary>
        public static void ResetAll()
        {
            lock (_lock)
            {
                // Only the records are cleared; no elements are deactivated and no event is
                // raised.
                _activeByGroup.Clear();
            }
        }
    }
}
