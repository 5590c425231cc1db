/*
 * Makes any mind-map edit undoable by snapshotting the whole tree, the relationships and the
 * summaries around it. The first Execute captures a before snapshot, runs the mutation,
 * recalculates bounds and captures an after snapshot. Later Executes restore the after snapshot
 * instead of running the mutation again. Undo restores the before snapshot, so it needs at least
 * one Execute first.
 */
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;

namespace Elvavio.Engine.Commands;

/// <summary>脑图结构变更（添加/删除/移动/关系/概要/折叠/样式）的撤销命令。
/// 首次执行时执行变更并记录变更前后快照；撤销回放变更前快照（O(规模)，脑图规模可接受）。</summary>
public sealed class MindMapStructureCommand : IEngineCommand
{
    private sealed class Snapshot
    {
        public MindMapNode Root = null!;
        public List<MindMapRelationship> Relationships = new();
        public List<MindMapSummary> Summaries = new();
    }

    private readonly MindMapElement _mindMap;
    private readonly Action _mutate;
    /// <summary>
    /// Stays null until the first Execute; being set is what marks the mutation as already run.
    /// </summary>
    private Snapshot? _before;
    private Snapshot? _after;

    public MindMapStructureCommand(MindMapElement mindMap, Action mutate)
    {
        _mindMap = mindMap;
        _mutate = mutate;
    }

    public void Execute()
    {
        if (_before is null)
        {
            _before = Capture();
            _mutate();
            _mindMap.RecalcBounds();
            _after = Capture();
        }
        else
        {
            Restore(_after!);
        }
    }

    public void Undo() => Restore(_before!);

    private Snapshot Capture() => new()
    {
        Root = _mindMap.Root.Clone(),
        Relationships = _mindMap.Relationships.Select(r => r.Clone()).ToList(),
        Summaries = _mindMap.Summaries.Select(s => s.Clone()).ToList(),
    };

    private void Restore(Snapshot snap)
    {
        // Restores from fresh clones, so later edits to the live map never change the stored
        // snapshot.
        _mindMap.Root = snap.Root.Clone();
        _mindMap.Relationships.Clear();
        _mindMap.Relationships.AddRange(snap.Relationships.Select(r => r.Clone()));
        _mindMap.Summaries.Clear();
        _mindMap.Summaries.AddRange(snap.Summaries.Select(s => s.Clone()));
        // A selection that points at a node or relationship missing from the restored map is
        // cleared.
        if (_mindMap.SelectedNodeId != null && _mindMap.FindNode(_mindMap.SelectedNodeId) is null)
            _mindMap.SelectedNodeId = null;
        if (_mindMap.SelectedRelationshipId != null && _mindMap.FindRelationship(_mindMap.SelectedRelationshipId) is null)
            _mindMap.SelectedRelationshipId = null;
        _mindMap.RecalcBounds();
    }
}
