/*
 * Runs the action-processing service on TestRecords in the fixture's database and reads back what
 * it stored. Each test saves an ActionCommon with its settings as JSON in ExtendedData; its
 * NameLingoKey is 1001 for one aggregate, 1002 for a list of aggregates or 1003 for a stored SQL
 * query. The test then saves or builds records that point at the action and executes one of them.
 * Every helper opens its own scope, so each save, run and read goes through a fresh TestDbContext.
 */
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.FieldDataManagement;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Melvolin.Core.Api.Tests;

[Collection("service")]
public class ActionProcessingTests(ServiceFixture fixture)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test has its own TransactionId; Stored
    /// filters on it, which keeps rows written by other tests in the shared database out.
    /// </summary>
    readonly Guid transaction = Guid.NewGuid();

    async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> work)
    {
        await using var scope = fixture.Services.CreateAsyncScope();
        return await work(scope.ServiceProvider);
    }

    Task<int> Save(params object[] rows) => InScope(sp =>
    {
        var context = sp.GetRequiredService<TestDbContext>();
        context.AddRange(rows);
        return context.SaveChangesAsync();
    });

    /// <summary>
    /// ExtendedData of an aggregate action: the function, the decimal property it folds, and a
    /// filter on TransactionId, so only records of this test's transaction take part.
    /// </summary>
    static object Aggregate(string function, string property = nameof(TestRecord.Value)) => new
    {
        Function = function,
        Parameter = new { Name = property, Type = "System.Decimal" },
        FilterList = new[] { new { Name = nameof(TestRecord.TransactionId), Type = "System.Guid" } },
        EntityConsentKey = 7
    };

    async Task<Guid> Action(int kind, object extendedData, bool forceRefresh = false)
    {
        var action = new ActionCommon { Id = Guid.NewGuid(), NameLingoKey = kind, ExtendedData = JsonConvert.SerializeObject(extendedData), ForceRefresh = forceRefresh };
        await Save(action);
        return action.Id;
    }

    /// <summary>
    /// Built but not saved here: a record handed straight to Execute never reaches the table, so an
    /// aggregate that is recomputed from the table leaves it out.
    /// </summary>
    TestRecord Record(decimal value, Guid? action, decimal weight = 0) =>
        new() { Id = Guid.NewGuid(), ConsentKey = 7, Value = value, Weight = weight, ActionId = action, TransactionId = transaction };

    /// <summary>
    /// The 0 is returned only to fit InScope's Task&lt;T&gt;.
    /// </summary>
    Task Execute(TestRecord record) => InScope(async sp =>
    {
        await sp.GetRequiredService<IActionProcessingService>().Execute(record);
        return 0;
    });

    /// <summary>
    /// Sorted by PropertyName, so the list test meets "Value" before "Weight".
    /// </summary>
    Task<List<AggregatedData>> Stored() => InScope(sp =>
        sp.GetRequiredService<TestDbContext>().AggregatedData.Where(a => a.TransactionId == transaction).OrderBy(a => a.PropertyName).ToListAsync());

    [Fact]
    public async Task An_enqueued_ActionProcessingJob_stores_the_aggregate_of_its_record()
    {
        var action = await Action(1001, Aggregate("SUM"));
        var first = Record(10, action);
        await Save(first, Record(20, action));

        // The job gets only the record's type name and Id. It runs in the background, so the test
        // polls with WaitFor until the row exists.
        await fixture.Services.GetRequiredService<IBackgroundJobService>().EnqueueJob<ActionProcessingJob>(
            new JsonFetch { EntityType = typeof(TestRecord).AssemblyQualifiedNameWithNoVersion(), EntityId = first.Id });

        Assert.True(await ServiceFixture.WaitFor(async () => (await Stored()).Count == 1));
        var stored = (await Stored()).Single();
        Assert.Equal((30m, "Value", "SUM", 7), (stored.AggregatedValue, stored.PropertyName, stored.AggregationFunction, stored.EntityConsentKey));
        Assert.Equal(typeof(TestRecord).AssemblyQualifiedNameWithNoVersion(), stored.EntityName);
    }

    [Fact]
    public async Task A_sum_adds_each_later_record_and_recomputes_on_force_refresh()
    {
        var action = await Action(1001, Aggregate("SUM"));
        await Save(Record(10, action), Record(20, action));
        // No aggregate is stored yet, so the sum is taken from the saved records: 10 + 20, plus
        // the unsaved 0, gives 30.
        await Execute(Record(0, action));
        Assert.Equal(30m, (await Stored()).Single().AggregatedValue);

        // An aggregate is now stored, so the 5 is added to it: 30 + 5 = 35.
        await Execute(Record(5, action));
        Assert.Equal(35m, (await Stored()).Single().AggregatedValue);

        // A new action with ForceRefresh takes the sum again from the table, where only the 10 and
        // the 20 are saved, so 35 falls back to 30.
        await Execute(Record(5, await Action(1001, Aggregate("SUM"), forceRefresh: true)));
        Assert.Equal(30m, (await Stored()).Single().AggregatedValue);
    }

    [Fact]
    public async Task Other_functions_recompute_instead_of_adding()
    {
        var action = await Action(1001, Aggregate("max"));
        await Save(Record(50, action), Record(20, action));
        await Execute(Record(0, action));
        // A max is recomputed from the table and stays 50; adding the 30 would have given 80.
        await Execute(Record(30, action));
        Assert.Equal(50m, (await Stored()).Single().AggregatedValue);
    }

    [Fact]
    public async Task A_list_of_aggregates_keeps_each_property_in_its_own_row()
    {
        var action = await Action(1002, new[] { Aggregate("SUM"), Aggregate("SUM", nameof(TestRecord.Weight)) });
        await Save(Record(10, action, weight: 2), Record(20, action, weight: 3));
        await Execute(Record(0, action));
        // Each property keeps its own row and is added separately: Value 10 + 20 + 0 + 1 = 31,
        // Weight 2 + 3 + 0 + 1 = 6.
        await Execute(Record(1, action, weight: 1));

        Assert.Equal([("Value", 31m), ("Weight", 6m)], (await Stored()).Select(a => (a.PropertyName, a.AggregatedValue)));
    }

    [Fact]
    public async Task A_stored_query_runs_with_the_record_values_unless_it_only_validates()
    {
        var query = new { Query = @"update ""Records"" set ""Name"" = 'processed' where ""Id"" = @Id", FilterList = new[] { new { Name = "Id", Type = "System.Guid" } } };
        // The same query marked as a ValidationQuery must leave the row's Name unchanged.
        var validation = await Action(1003, new { query.Query, query.FilterList, QueryType = "ValidationQuery" });
        var run = await Action(1003, query);
        var record = Record(1, validation);
        await Save(record);

        await Execute(record);
        Assert.Null(await NameOf(record));
        // Only the in-memory record changes and the stored row keeps the validation action, so the
        // run action reaches the service through the record passed to Execute.
        record.ActionId = run;
        await Execute(record);
        Assert.Equal("processed", await NameOf(record));
    }

    Task<string> NameOf(TestRecord record) => InScope(sp =>
        sp.GetRequiredService<TestDbContext>().Records.Where(r => r.Id == record.Id).Select(r => r.Name).SingleAsync());

    [Fact]
    public async Task Records_without_an_action_are_skipped_and_bad_actions_throw()
    {
        await Execute(Record(1, null));
        Assert.Empty(await Stored());

        // An ActionId that names no stored action throws ArgumentNullException. An unsupported
        // function throws a plain Exception whose message names the function.
        await Assert.ThrowsAsync<ArgumentNullException>(() => Execute(Record(1, Guid.NewGuid())));
        var median = await Action(1001, Aggregate("MEDIAN"));
        var error = await Assert.ThrowsAsync<Exception>(() => Execute(Record(1, median)));
        Assert.Contains("MEDIAN", error.Message);
    }
}
