#nullable disable
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Models.Tree;

public enum NodeType
{
    Itinerary,
    Activity,
    Event,
    Child
}

/// <summary>
/// The critical-path figures of a step: its duration and its earliest start and finish, counted
/// from the start of the whole path.
/// </summary>
public interface ICriticalPath
{
    TimeSpan Duration { get; }
    TimeSpan EarlyStartDuration { get; }
    TimeSpan EarlyFinishDuration { get; set; }
}

/// <summary>
/// One step (event, itinerary or activity) of a plan: the steps that follow it are its Nodes, the
/// steps it waits for its Predecessors.
/// </summary>
public class Node : ICriticalPath
{
    public Node()
    {
    }

    public Node(object entity) => Entity = entity;

    public Guid Id { get; set; }
    public Guid TemplateId { get; set; }
    public Guid CorrelationId { get; set; }
    public NodeType NodeType { get; set; }
    public bool IsRootNode { get; set; }
    public object Entity { get; set; }
    public string Name { get; set; }
    public string Title { get; set; }
    public bool Autorun { get; set; }
    public int? NumberOfSlots { get; set; }
    public TimeSpan? Delay { get; set; }
    public Guid? LinkInId { get; set; }
    public Guid? LinkOutId { get; set; }
    public string ExtendedData { get; set; }
    public Guid? TrackingNumber { get; set; }
    public Guid? SubCategoryId { get; set; }
    public Guid ObjectConsentId { get; set; }
    public Guid ObjectId { get; set; }
    public Guid? TransactionConsentId { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }

    public TimeSpan Duration { get; set; }
    public TimeSpan EarlyStartDuration { get; set; }
    public TimeSpan EarlyFinishDuration { get; set; }
    public TimeSpan LateStartDuration { get; set; }
    public TimeSpan LateFinishDuration { get; set; }
    public DateTime StartDateTime { get; set; }
    public DateTime FinishDateTime { get; set; }
    public bool IsCritical { get; set; }

    public List<Node> Nodes { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public List<Node> Predecessors { get; } = [];

    public void Add(Node child)
    {
        Nodes.Add(child);
        child.Predecessors.Add(this);
    }

    /// <summary>
    /// Replaces the Entity of this node and of every node after it by its JSON text.
    /// </summary>
    public void ConvertNodeEntityToJson()
    {
        if (Entity != null && Entity is not string) Entity = Entity.Serialize(isdeep: true);
        foreach (var node in Nodes) node.ConvertNodeEntityToJson();
    }
}

/// <summary>
/// How one level of a plan is built from a list of items: each item's entity, the entity it follows
/// (none: it follows the level's parent node), its node, and the items of the next level under it.
/// </summary>
public class ChainDag
{
    public Func<IKey, Guid> Id { get; set; }
    public Func<IKey, Guid?> ParentEntityId { get; set; }
    public Func<IKey, Guid> EntityId { get; set; }
    public Func<IKey, Guid> CorrelationId { get; set; }
    public Func<List<IKey>, IKey, List<IKey>> GetItems { get; set; }
    public Func<IKey, ITimeDuration> TimeDuration { get; set; }
    public NodeType NodeType { get; set; }
    public Func<IKey, Node> SetNode { get; set; }
}
