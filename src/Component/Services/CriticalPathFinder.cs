#nullable disable
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Component.Services;

public interface ICriticalPathFinder
{
    /// <summary>
    /// Sets a node's EarlyFinishDuration from its EarlyStartDuration and Duration; unset, the
    /// finish is the start plus the duration.
    /// </summary>
    Action<ICriticalPath> CalculateDuration { get; set; }

    Node DAG(List<IKey> items, Node root, params ChainDag[] dags);

    void FindDagCriticalPath(Node root, TimeSpan startDuration, DateTime startDateTime, bool criticalPathOnly);
}

public class CriticalPathFinder : ICriticalPathFinder
{
    public Action<ICriticalPath> CalculateDuration { get; set; }

    /// <summary>
    /// Builds the plan under root level by level: the first ChainDag over the items, each later one
    /// over GetItems(items, item) under each node the level before made from an item.
    /// </summary>
    public Node DAG(List<IKey> items, Node root, params ChainDag[] dags)
    {
        List<(Node node, IKey item, List<IKey> items)> level = [(root, null, items)];
        foreach (var dag in dags)
        {
            List<(Node, IKey, List<IKey>)> next = [];
            foreach (var (parent, parentItem, parentItems) in level)
            {
                var levelItems = parentItem == null ? parentItems : dag.GetItems(parentItems, parentItem);
                foreach (var (node, item) in Chain(levelItems, parent, dag))
                    next.Add((node, item, levelItems));
            }
            level = next;
        }
        return root;
    }

    /// <summary>
    /// One node per entity of the items, under parent when the item follows no entity, else under
    /// the node of the entity it follows (parent when that entity is not among the items). An entity
    /// that several items name follows each of their entities.
    /// </summary>
    private static List<(Node node, IKey item)> Chain(List<IKey> items, Node parent, ChainDag dag)
    {
        Dictionary<Guid, (Node node, IKey item)> nodes = [];
        foreach (var item in items)
        {
            var entityId = dag.EntityId(item);
            if (!nodes.ContainsKey(entityId)) nodes[entityId] = (dag.SetNode(item), item);
        }
        foreach (var item in items)
        {
            var parentId = dag.ParentEntityId(item);
            var from = parentId.HasValue && nodes.TryGetValue(parentId.Value, out var p) ? p.node : parent;
            var node = nodes[dag.EntityId(item)].node;
            if (!from.Nodes.Contains(node)) from.Add(node);
        }
        return nodes.Values.ToList();
    }

    /// <summary>
    /// Forward pass from startDuration (a node starts when all its predecessors have finished; its
    /// finish comes from CalculateDuration), backward pass from the latest finish, and the nodes
    /// without slack marked critical. criticalPathOnly drops the other nodes from the tree.
    /// </summary>
    public void FindDagCriticalPath(Node root, TimeSpan startDuration, DateTime startDateTime, bool criticalPathOnly)
    {
        var order = TopologicalOrder(root);
        foreach (var node in order)
        {
            node.EarlyStartDuration = node == root ? startDuration : node.Predecessors.Max(p => p.EarlyFinishDuration);
            if (CalculateDuration == null) node.EarlyFinishDuration = node.EarlyStartDuration + node.Duration;
            else CalculateDuration(node);
            node.StartDateTime = startDateTime + node.EarlyStartDuration;
            node.FinishDateTime = startDateTime + node.EarlyFinishDuration;
        }

        var finish = order.Max(n => n.EarlyFinishDuration);
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var node = order[i];
            node.LateFinishDuration = node.Nodes.Count == 0 ? finish : node.Nodes.Min(n => n.LateStartDuration);
            node.LateStartDuration = node.LateFinishDuration - (node.EarlyFinishDuration - node.EarlyStartDuration);
            node.IsCritical = node.LateStartDuration == node.EarlyStartDuration;
        }

        if (criticalPathOnly)
            foreach (var node in order) node.Nodes.RemoveAll(n => !n.IsCritical);
    }

    private static List<Node> TopologicalOrder(Node root)
    {
        Dictionary<Node, int> waiting = [];
        List<Node> order = [root];
        for (var i = 0; i < order.Count; i++)
            foreach (var next in order[i].Nodes)
            {
                waiting[next] = (waiting.TryGetValue(next, out var count) ? count : next.Predecessors.Count) - 1;
                if (waiting[next] == 0) order.Add(next);
            }
        return order;
    }
}
