/*
 * Builds the right-click menus and handles clicks for mind-map elements on the board: their
 * relationship lines, nodes, attachments and summaries. Every edit that reshapes the node tree
 * goes through ExecuteMindMapStructureChange, which records a MindMapStructureCommand in the
 * engine history and then recalculates bounds and repaints. TryHandleMindMapNodeClick walks the
 * page's mind maps from topmost down and tests hits in a fixed priority: relationship line or
 * label, floating node handles, collapse toggle, attachment rename handle, image preview, node
 * body, then empty space inside the box. Its return value says whether the click was fully
 * consumed, and teaching mode disables the editing entries and most selection paths.
 */
using Elvavio.Engine;
using Elvavio.Engine.Commands;
using Elvavio.Engine.Core;
using Elvavio.Engine.Document;
using Elvavio.Engine.MindMap;
using Elvavio.Engine.Persistence;
using Elvavio.Engine.Rendering;
using Elvavio.Player;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SkiaSharp;
using System.Buffers;
using Elvavio.TextEditor;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;
using SkiaSharp.Views.WPF;
using Clipboard = System.Windows.Clipboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Shape = System.Windows.Shapes.Shape;
using Path = System.Windows.Shapes.Path;
using Color = System.Windows.Media.Color;

namespace telveTia;

public partial class MainWindow
{
    // ── Relationship editing ──
    private void ShowRelationshipMenu(UIElement control, MindMapElement mindMap, string relId)
    {
        var cm = new ContextMenu();

        var levelMenu = new MenuItem { Header = "显示级别" };
        // Reordering is blocked for a locked mind map in two places: here the entries are greyed
        // out, and ReorderMindMapLayer checks the lock again when it runs.
        var canReorder = !mindMap.IsLocked;

        var toFront = new MenuItem { Header = "置于顶层", IsEnabled = canReorder };
        // Each entry passes an engine layer operation as a delegate, so the lock check and the
        // repaint stay in ReorderMindMapLayer. The whole mind-map element changes layer, not the
        // single relationship the menu was opened on.
        toFront.Click += (_, _) => ReorderMindMapLayer(mindMap, el => _engine.BringToFront(el));
        var toFwd = new MenuItem { Header = "上移一层", IsEnabled = canReorder };
        toFwd.Click += (_, _) => ReorderMindMapLayer(mindMap, el => _engine.BringForward(el));
        var toBack = new MenuItem { Header = "下移一层", IsEnabled = canReorder };
        toBack.Click += (_, _) => ReorderMindMapLayer(mindMap, el => _engine.SendBackward(el));
        var toBottom = new MenuItem { Header = "置于底层", IsEnabled = canReorder };
        toBottom.Click += (_, _) => ReorderMindMapLayer(mindMap, el => _engine.SendToBack(el));

        levelMenu.Items.Add(toFront);
        levelMenu.Items.Add(toFwd);
        levelMenu.Items.Add(toBack);
        levelMenu.Items.Add(toBottom);

        cm.Items.Add(levelMenu);
        cm.Items.Add(new Separator());

        var delItem = new MenuItem { Header = "删除联系" };
        delItem.Click += (_, _) =>
        {
            // An inline editor still open on this relationship is ended before the relationship is
            // removed from the map.
            if (_editingRelationshipId == relId) EndMindMapRelationshipEdit(false);
            ExecuteMindMapStructureChange(mindMap, () => mindMap.RemoveRelationship(relId));
            // The selected id no longer names a relationship, so it is cleared. The canvas and
            // both overlays are then repainted.
            mindMap.SelectedRelationshipId = null;
            InvalidateCanvas();
            PreviewOverlay.InvalidateVisual();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = "已删除联系";
        };
        cm.Items.Add(delItem);

        cm.PlacementTarget = control;
        cm.IsOpen = true;
    }

    /// <summary>思维导图层级改变会引起遮挡关系变化：仅排序即可，
    /// 无需也不应该重量级地重算边界 / 清空渲染缓存。</summary>
    private void ReorderMindMapLayer(MindMapElement mindMap, Action<BoardElement> action)
    {
        // Guards callers that bypass the disabled menu entries.
        if (mindMap.IsLocked) return;
        action(mindMap);
        SyncMediaControls();
        InvalidateCanvas();
    }

    /// <summary>
    /// Scans the current page for a mind map with a selected relationship that still exists, and
    /// removes it as an undoable structure change. Returns false when there is no page or no such
    /// relationship, so the caller can fall back to other deletion.
    /// </summary>
    private bool DeleteSelectedRelationship()
    {
        var page = _engine.Document.CurrentPage;
        if (page == null) return false;

        foreach (var el in page.Elements)
        {
            if (el is not MindMapElement mm) continue;
            var rel = mm.SelectedRelationshipId;
            if (rel != null)
            {
                var relObj = mm.FindRelationship(rel);
                // A selected id whose relationship is gone is skipped without being cleared, and
                // the scan moves on to later elements.
                if (relObj != null)
                {
                    ExecuteMindMapStructureChange(mm, () => mm.RemoveRelationship(rel));
                    mm.SelectedRelationshipId = null;
                    InvalidateCanvas();
                    PreviewOverlay.InvalidateVisual();
                    SelectionOverlay.InvalidateVisual();
                    StatusText.Text = "已删除联系";
                    // Stops after the first removal, even if other mind maps on the page also have
                    // a relationship selected.
                    return true;
                }
            }
        }
        return false;
    }
    // ── MindMap node context menu ──

    private void ShowMindMapNodeMenu(UIElement control, MindMapElement mindMap, MindMapNode node)
    {
        var cm = new ContextMenu();

        // Teaching mode is read once, so every entry keeps the enabled state it had when the menu
        // opened.
        var isTeaching = _engine.IsTeachingMode;

        var editItem = new MenuItem { Header = "编辑文字" };
        editItem.IsEnabled = !isTeaching;
        editItem.Click += (_, _) => BeginMindMapNodeEdit(mindMap, node);
        cm.Items.Add(editItem);
        cm.Items.Add(new Separator());

        var addChildItem = new MenuItem { Header = "添加子节点" };
        addChildItem.IsEnabled = !isTeaching;
        addChildItem.Click += (_, _) =>
        {
            MindMapNode? child = null;
            // The new node is captured from inside the mutation delegate, because the history
            // command is what runs it. If AddChildTo returns null, no editor is opened.
            ExecuteMindMapStructureChange(mindMap, () => { child = mindMap.AddChildTo(node, "新节点"); });
            if (child != null) BeginMindMapNodeEdit(mindMap, child);
        };
        cm.Items.Add(addChildItem);

        var deleteItem = new MenuItem { Header = "删除节点" };
        // The root node can never be deleted from this menu.
        deleteItem.IsEnabled = !isTeaching && node != mindMap.Root;
        deleteItem.Click += (_, _) =>
        {
            // All mind-map editors are closed first so that none stays bound to the node being
            // removed.
            EndAllMindMapEditors();
            ExecuteMindMapStructureChange(mindMap, () => mindMap.RemoveNode(node));
            InvalidateCanvas();
            PreviewOverlay.InvalidateVisual();
            SelectionOverlay.InvalidateVisual();
            StatusText.Text = "已删除节点";
        };
        cm.Items.Add(deleteItem);

        if (node.Attachments.Count > 0)
        {
            cm.Items.Add(new Separator());
            // The menu is built from a copy of the attachment list as it is when the menu opens.
            foreach (var att in node.Attachments.ToList())
            {
                var attRef = att;
                var removeAtt = new MenuItem { Header = "删除附件：" + GetAttachmentDisplayName(attRef) };
                removeAtt.IsEnabled = !isTeaching;
                removeAtt.Click += (_, _) =>
                {
                    ExecuteMindMapStructureChange(mindMap, () =>
                    {
                        // The node is looked up by id when the mutation runs; if it is no longer
                        // in the tree, nothing is removed. AutoSizeNode then resizes the node for
                        // the attachments that remain.
                        var n = mindMap.FindNode(node.Id);
                        if (n != null)
                        {
                            n.Attachments.Remove(attRef);
                            mindMap.AutoSizeNode(n);
                        }
                    });
                    // Runs after the command so the attachment list shows the removal.
                    RefreshMindMapAttachmentList(mindMap);
                    StatusText.Text = "已删除附件";
                };
                cm.Items.Add(removeAtt);
            }
        }

        // List relationships connected to this node
        var conns = mindMap.Relationships
            .Where(r => r.FromNodeId == node.Id || r.ToNodeId == node.Id)
            .ToList();
        if (conns.Count > 0)
        {
            cm.Items.Add(new Separator());
            foreach (var rel in conns)
            {
                var relRef = rel;
                var fromNode = mindMap.FindNode(rel.FromNodeId);
                string relLabel;
                // An empty ToNodeId marks a relationship that ends at a free point rather than at
                // a node. A missing node shows as "?" in the label.
                if (!string.IsNullOrEmpty(rel.ToNodeId))
                {
                    var toNode = mindMap.FindNode(rel.ToNodeId);
                    relLabel = "删除联系：" + (fromNode?.Text ?? "?") + " → " + (toNode?.Text ?? "?");
                }
                else
                {
                    relLabel = "删除联系：" + (fromNode?.Text ?? "?") + " → (自由落点)";
                }
                var removeRel = new MenuItem { Header = relLabel };
                removeRel.IsEnabled = !isTeaching;
                removeRel.Click += (_, _) =>
                {
                    ExecuteMindMapStructureChange(mindMap, () => mindMap.RemoveRelationship(relRef.Id));
                    StatusText.Text = "已删除联系";
                };
                cm.Items.Add(removeRel);
            }
        }

        // List summaries under this node
        var sumsHere = mindMap.Summaries.Where(s => s.RootNodeId == node.Id).ToList();
        if (sumsHere.Count > 0)
        {
            cm.Items.Add(new Separator());
            foreach (var sum in sumsHere)
            {
                var sumRef = sum;
                // A summary with a blank label is listed under the default name 概要.
                var removeSum = new MenuItem { Header = "删除总结：" + (string.IsNullOrWhiteSpace(sum.Label) ? "概要" : sum.Label) };
                removeSum.IsEnabled = !isTeaching;
                removeSum.Click += (_, _) =>
                {
                    ExecuteMindMapStructureChange(mindMap, () => mindMap.RemoveSummary(sumRef.Id));
                    StatusText.Text = "已删除总结";
                };
                cm.Items.Add(removeSum);
            }
        }

        cm.PlacementTarget = control;
        cm.IsOpen = true;
    }

    private void RefreshMindMapAfterStructureChange(MindMapElement mindMap)
    {
        // Bounds are recalculated because the tree shape changed; only then are the canvas and
        // selection overlay repainted and the status refreshed.
        mindMap.RecalcBounds();
        InvalidateCanvas();
        SelectionOverlay.InvalidateVisual();
        UpdateStatus();
    }

    /// <summary>添加子节点 / 删除节点 / 折叠切换 等"会改变节点树形状"的结构性变更用它。</summary>
    private void ExecuteMindMapStructureChange(MindMapElement mindMap, Action mutate)
    {
        // Running the mutation through the history makes it undoable; the refresh follows so the
        // layout reflects the new tree.
        _engine.History.Execute(new MindMapStructureCommand(mindMap, mutate));

        RefreshMindMapAfterStructureChange(mindMap);
    }

    private bool TryHandleMindMapNodeClick(PointF2 worldPt, bool additive)
    {
        var page = _engine.Document.CurrentPage;
        if (page == null) return false;

        // Iterates from the last element down so the topmost mind map under the pointer is tested
        // first.
        for (var i = page.Elements.Count - 1; i >= 0; i--)
        {
            if (page.Elements[i] is not MindMapElement mindMap) continue;
            // The selection state is captured before anything changes it. The floating handles and
            // the attachment rename handle act only on a map that was already selected, so the
            // first click on a map never triggers them.
            var wasSelected = mindMap.IsSelected;
            // 关系线命中（教学模式下不可选）
            if (!_engine.IsTeachingMode)
            {
                // The line itself is tested first, then its label. Selecting a relationship clears
                // the node selection and disables the node buttons.
                var relHit = mindMap.HitTestRelationship(worldPt)
                          ?? HitTestRelationshipLabel(mindMap, worldPt);
                if (relHit != null)
                {
                    if (!wasSelected) _engine.SelectElement(mindMap);
                    mindMap.SelectedRelationshipId = relHit;
                    mindMap.SelectedNodeId = null;
                    UpdateMindMapButtonsState(false);
                    InvalidateCanvas();
                    PreviewOverlay.InvalidateVisual();
                    SelectionOverlay.InvalidateVisual();
                    return true;
                }
            }

            // ---- Handle 浮动按钮按下：直接执行对应操作 ----
            if (wasSelected && !_engine.IsTeachingMode)
            {
                var handle = mindMap.HitTestNodeHandle(worldPt);
                var selectedNode = mindMap.GetSelectedNode();
                if (selectedNode != null)
                {
                    switch (handle)
                    {
                        case MindMapNodeHandle.AddChild:
                        {
                            // The new child follows the selected node's branch: a node on the left
                            // branch gets its child on the left, any other node gets it on the
                            // right.
                            var childSide = mindMap.IsOnLeftBranch(selectedNode)
                                ? MindMapSide.Left
                                : MindMapSide.Right;
                            MindMapNode? child = null;
                            ExecuteMindMapStructureChange(mindMap,
                                () => { child = mindMap.AddChildTo(selectedNode, "新节点", childSide); });
                            if (child != null)
                            {
                                mindMap.SelectedNodeId = child.Id;
                                StatusText.Text = "已添加子节点（双击节点编辑文字）";
                                return true;
                            }
                            // When no node was created, break lets the click fall through to the
                            // collapse and node tests below.
                            break;
                        }
                        case MindMapNodeHandle.InsertBelow:
                        case MindMapNodeHandle.InsertAbove:
                        {
                            MindMapNode? sibling = null;
                            ExecuteMindMapStructureChange(mindMap,
                                () => { sibling = mindMap.InsertSibling(selectedNode, "新节点", handle == MindMapNodeHandle.InsertBelow); });
                            if (sibling != null)
                            {
                                mindMap.SelectedNodeId = sibling.Id;
                                StatusText.Text = "已插入平行节点（双击节点编辑文字）";
                                return true;
                            }
                            break;
                        }
                        case MindMapNodeHandle.InsertParent:
                        {
                            MindMapNode? newParent = null;
                            ExecuteMindMapStructureChange(mindMap,
                                () => { newParent = mindMap.InsertParent(selectedNode, "新节点"); });
                            if (newParent != null)
                            {
                                mindMap.SelectedNodeId = newParent.Id;
                                StatusText.Text = "已插入父节点（原节点成为其子节点，双击编辑文字）";
                                return true;
                            }
                            break;
                        }
                        case MindMapNodeHandle.AddChildLeft:
                        {
                            MindMapNode? leftChild = null;
                            ExecuteMindMapStructureChange(mindMap,
                                () => { leftChild = mindMap.AddChildTo(selectedNode, "新节点", MindMapSide.Left); });
                            if (leftChild != null)
                            {
                                mindMap.SelectedNodeId = leftChild.Id;
                                StatusText.Text = "已添加子节点（双击节点编辑文字）";
                                return true;
                            }
                            break;
                        }
                    }
                }
            }
            // The collapse toggle is tested even in teaching mode and on maps that are not
            // selected. Toggling goes through the history, so it is undoable and the layout is
            // recalculated.
            var collapseNode = mindMap.HitTestCollapseHandle(worldPt);
            if (collapseNode != null)
            {
                ExecuteMindMapStructureChange(mindMap,
                    () => collapseNode.Collapsed = !collapseNode.Collapsed);
                // Read after the toggle, so the message reflects the new state.
                StatusText.Text = collapseNode.Collapsed ? "已收起子节点" : "已展开子节点";
                UpdateMindMapButtonsState(mindMap.GetSelectedNode() != null);
                return true;
            }

            // 附件按钮：仅在该思维导图已为选中状态下生效(优先级高于节点命中)
            if (wasSelected && !_engine.IsTeachingMode)
            {
                var attSel = mindMap.GetSelectedNode();
                if (attSel != null)
                {
                    var attHandle = mindMap.HitTestAttachmentEditHandle(attSel, worldPt);
                    // The range check rejects a negative miss result as well as any index past the
                    // end of the list.
                    if (attHandle >= 0 && attHandle < attSel.Attachments.Count)
                    {
                        BeginMindMapAttachmentRename(mindMap, attSel, attHandle);
                        return true;
                    }
                }
            }

            // ---- Mind-map attachment thumbnail click → open preview window ----
            // 当单击命中图片附件时弹出预览窗;非图片类附件不处理。
            var attHitNode = mindMap.HitTestNode(worldPt);
            if (attHitNode != null)
            {
                var attHit = mindMap.HitTestNodeAttachment(attHitNode, worldPt);
                if (attHit >= 0 && attHit < attHitNode.Attachments.Count)
                {
                    var attClicked = attHitNode.Attachments[attHit];
                    // Only image attachments that have an asset id open a preview; other
                    // attachments fall through to the node test.
                    if (attClicked.Kind == MindMapAttachmentKind.Image && !string.IsNullOrEmpty(attClicked.AssetId))
                    {
                        ShowMindMapImagePreview(attClicked);
                        return true;
                    }
                }
            }

            // 命中节点本体
            var node = mindMap.HitTestNode(worldPt);
            if (node != null)
            {
                // 教学模式下不激活节点。
                // 单击命中节点只选中激活;双击才进入文本编辑。
                if (_engine.IsTeachingMode) return false;

                if (!wasSelected) _engine.SelectElement(mindMap);
                // The map repaints only when the active node actually changes. The method still
                // returns false, so the caller goes on processing the click.
                if (mindMap.SelectedNodeId != node.Id)
                {
                    mindMap.SelectedNodeId = node.Id;
                    mindMap.SelectedRelationshipId = null; // 清除关系线选择
                    InvalidateCanvas();
                    PreviewOverlay.InvalidateVisual();
                    SelectionOverlay.InvalidateVisual();
                    UpdateMindMapButtonsState(true);
                }
                return false;
            }

            // 选中了但点到空白区域 - 取消节点激活 / 关系选择,只保留盒子选中态。
            if (wasSelected)
            {
                // A click on empty space inside the map's bounds clears the active node and
                // relationship but keeps the map selected. Outside the bounds nothing changes, and
                // the loop moves on to lower elements.
                if (mindMap.GetBounds().Contains(worldPt))
                {
                    var nodeActivationChanged = false;
                    if (mindMap.SelectedNodeId != null) { mindMap.SelectedNodeId = null; nodeActivationChanged = true; }
                    if (mindMap.SelectedRelationshipId != null) { mindMap.SelectedRelationshipId = null; nodeActivationChanged = true; }
                    if (nodeActivationChanged)
                    {
                        InvalidateCanvas();
                        PreviewOverlay.InvalidateVisual();
                        SelectionOverlay.InvalidateVisual();
                        UpdateMindMapButtonsState(false);
                    }
                }
            }
        }
        // No mind map on the page consumed the click.
        return false;
    }
}
