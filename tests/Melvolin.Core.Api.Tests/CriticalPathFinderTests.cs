/*
 * Builds a tree of Nodes from ItineraryActivityCommonDto items with CriticalPathFinder.DAG,
 * through ChainDag delegates. It then runs FindDagCriticalPath and checks early and late times,
 * the finish date and the critical flags. Durations come from each activity's TimeDuration, and
 * CalculateDuration only adds them up, so every expected time is plain hour arithmetic.
 */
using Melvolin.Core.Component.Services;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Tree;

namespace Melvolin.Core.Api.Tests;

public class CriticalPathFinderTests
{
    static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid(), C = Guid.NewGuid(), D = Guid.NewGuid();

    /// <summary>
    /// An item for an activity that follows the activity after; it starts a chain when after is
    /// null.
    /// </summary>
    static ItineraryActivityCommonDto Step(Guid activity, Guid? after, double hours) => new()
    {
        Id = Guid.NewGuid(),
        ActivityId = activity,
        ParentActivityId = after,
        Activity = new ActivityCommonDto { Id = activity, Name = activity.ToString(), TimeDuration = TimeSpan.FromHours(hours) }
    };

    /// <summary>
    /// Parent and entity ids come from ParentActivityId and ActivityId. Each node takes its
    /// activity's duration, or zero when the activity has none.
    /// </summary>
    static ChainDag Activities(Func<List<IKey>, IKey, List<IKey>> getItems) => new()
    {
        Id = k => k.Id,
        ParentEntityId = k => ((ItineraryActivityCommonDto)k).ParentActivityId,
        EntityId = k => ((ItineraryActivityCommonDto)k).ActivityId!.Value,
        GetItems = getItems,
        SetNode = k =>
        {
            var o = (ItineraryActivityCommonDto)k;
            return new Node { Id = Guid.NewGuid(), TemplateId = o.ActivityId!.Value, Entity = o.Activity, Duration = o.Activity.TimeDuration ?? TimeSpan.Zero };
        }
    };

    /// <summary>
    /// Early finish is early start plus duration, with no calendar applied.
    /// </summary>
    static CriticalPathFinder Finder() => new() { CalculateDuration = k => k.EarlyFinishDuration = k.EarlyStartDuration + k.Duration };

    // A forks to B (8h) and C (0h), both join in D, as FutureBaseController.ActivityCp builds it.
    [Fact]
    public void Marks_the_longest_branch_of_a_fork_and_join_as_critical()
    {
        var finder = Finder();
        // D is listed twice, once after B and once after C, and the items are out of order. The
        // assertions below show that both entries become one node.
        List<IKey> items = [Step(D, B, 4), Step(A, null, 2), Step(B, A, 8), Step(C, A, 0), Step(D, C, 4)];
        var root = new Node { IsRootNode = true };
        var start = new DateTime(2030, 1, 1);

        finder.DAG(items, root, Activities((items, k) => items));
        // With a start offset of 1h, A runs from 1h to 3h, B from 3h to 11h and C from 3h to 3h. D
        // starts at the later of 11h and 3h and finishes at 15h. Working back, C may start as late
        // as 11h, and its 8h of slack keeps it off the critical path.
        finder.FindDagCriticalPath(root, TimeSpan.FromHours(1), start, false);

        var a = Assert.Single(root.Nodes);
        Assert.Equal([B, C], a.Nodes.Select(n => n.TemplateId));
        Node b = a.Nodes[0], c = a.Nodes[1], d = Assert.Single(b.Nodes);
        Assert.Same(d, Assert.Single(c.Nodes));
        Assert.Equal(2, d.Predecessors.Count);

        Assert.Equal(TimeSpan.FromHours(3), b.EarlyStartDuration);
        Assert.Equal(TimeSpan.FromHours(3), c.EarlyFinishDuration);
        Assert.Equal(TimeSpan.FromHours(11), d.EarlyStartDuration);
        Assert.Equal(start.AddHours(15), d.FinishDateTime);
        Assert.Equal(TimeSpan.FromHours(11), c.LateStartDuration);
        Assert.True(root.IsCritical && a.IsCritical && b.IsCritical && d.IsCritical);
        Assert.False(c.IsCritical);

        // Entity becomes JSON text; it holds D's id because Step sets the activity's Name to that
        // id.
        root.ConvertNodeEntityToJson();
        Assert.Contains(D.ToString(), (string)d.Entity);
        Assert.Contains("\"TemplateId\"", System.Text.Json.JsonSerializer.Serialize(root));
    }

    // A later ChainDag builds under each node of the level before, from GetItems of its item (RoutingSlipEventCp).
    [Fact]
    public void Builds_each_level_under_the_nodes_of_the_level_before()
    {
        var itinerary = new ItineraryCommonDto { TimeDuration = TimeSpan.FromHours(1) };
        itinerary.ItineraryActivities = [Step(A, null, 2), Step(B, A, 3)];
        var slip = new RoutingSlipDetailCommonDto { Id = Guid.NewGuid(), ItineraryId = C, Itinerary = itinerary };
        var root = new Node { IsRootNode = true };
        ChainDag slips = new()
        {
            ParentEntityId = k => ((RoutingSlipDetailCommonDto)k).ParentItineraryId,
            EntityId = k => ((RoutingSlipDetailCommonDto)k).ItineraryId!.Value,
            SetNode = k => new Node { TemplateId = C, Duration = TimeSpan.FromHours(1) }
        };
        var finder = Finder();

        finder.DAG([slip], root, slips, Activities((items, k) => ((ItineraryActivityCommonDto)k).Itinerary.ItineraryActivities.ToList<IKey>()));
        // The slip node runs from 0h to 1h, A from 1h to 3h and B from 3h to 6h, so B finishes at
        // 6h.
        finder.FindDagCriticalPath(root, TimeSpan.Zero, DateTime.Today, false);

        var b = Assert.Single(Assert.Single(Assert.Single(root.Nodes).Nodes).Nodes);
        Assert.Equal(B, b.TemplateId);
        Assert.Equal(TimeSpan.FromHours(6), b.EarlyFinishDuration);
    }
}
