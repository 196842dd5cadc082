using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Melvolin.Core.Api.Services.Clients;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Domain.Entities.StateManagement;
using Melvolin.Core.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static System.Net.Http.HttpMethod;

namespace Melvolin.Core.Api.Tests;

[Collection("example")]
public class EntityApiTests(ExampleHost host) : IClassFixture<ExampleHost>
{
    readonly HttpClient client = host.Client();
    /// <summary>
    /// Eight hex digits of a new Guid after an "n". Note names start with it, so startswith filters
    /// and text searches find only this test's notes.
    /// </summary>
    readonly string tag = "n" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// ConsentKey of this test's notes, from 1000 to 999999; broadcasts are matched on a RoutingKey
    /// equal to it.
    /// </summary>
    readonly int key = Random.Shared.Next(1000, 1_000_000);
    /// <summary>
    /// Static, so all instances share it: the first Translatable starts SeedEnglish, and later
    /// calls await the same task.
    /// </summary>
    static Task seeded;

    async Task<(HttpStatusCode, string)> Send(HttpMethod method, string path, object body = null)
    {
        var response = await client.SendAsync(new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) });
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Sends the request and asserts the status, then answers the body text so that error messages
    /// can be checked.
    /// </summary>
    async Task<string> Answer(HttpStatusCode expected, HttpMethod method, string path, object body = null)
    {
        var (status, text) = await Send(method, path, body);
        Assert.Equal(expected, status);
        return text;
    }

    async Task<T> Db<T>(Func<ExampleDbContext, Task<T>> work)
    {
        await using var scope = host.Services.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<ExampleDbContext>());
    }

    /// <summary>
    /// An untracked read in a fresh scope; null when the note is missing.
    /// </summary>
    Task<Note> Load(Guid id) => Db(db => db.Notes.AsNoTracking().FirstOrDefaultAsync(n => n.Id == id));

    async Task<Note> Stored(decimal amount, string title = null, int? lingoKey = null)
    {
        // Name is the tag followed by the amount, so two notes of one test differ. lingoKey goes
        // into both lingo key columns.
        var note = new Note { Id = Guid.NewGuid(), ConsentKey = key, Name = tag + amount, Title = title, Amount = amount, NameLingoKey = lingoKey, TitleLingoKey = lingoKey };
        await Db(db => { db.Add(note); return db.SaveChangesAsync(); });
        return note;
    }

    async Task<Guid> Action(int kind, object extendedData)
    {
        // Null ExtendedData stays null rather than being serialized, so the query endpoint's
        // required-field check can be tested.
        var action = new ActionCommon { Id = Guid.NewGuid(), NameLingoKey = kind, ExtendedData = extendedData == null ? null : JsonSerializer.Serialize(extendedData) };
        await Db(db => { db.Add(action); return db.SaveChangesAsync(); });
        return action.Id;
    }

    IEnumerable<PublishedMessage> Published => host.Services.GetRequiredService<StatemStore>().Published;

    /// <summary>The lingo service knows English and the Google stand-in the tag, so the tag can get a lingo key.</summary>
    async Task Translatable()
    {
        await (seeded ??= SeedEnglish());
        await Send(Post, "google/phrases", new Phrase(tag, "en", new()));
    }

    /// <summary>The lingo client keeps the codes process-wide: it reloads them from this host's lingo stand-in.</summary>
    async Task SeedEnglish()
    {
        await Send(Post, "lingo/lingoisocodes", new { Alpha2Code = "en" });
        await using var scope = host.Services.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<LingoClientService>().GetAllLanguageCodesAsync(forceReload: true);
    }

    [Fact]
    public async Task Get_lists_with_odata_options_through_the_projection_by_id_and_by_text()
    {
        var (a, b) = (await Stored(1, "T" + tag), await Stored(2, "T" + tag));
        // The amounts are 1 and 2. Ordering by Amount descending with $top=1 leaves only b, and
        // $select cuts it down to Name.
        Assert.Equal($"[{{\"Name\":\"{b.Name}\"}}]", await Answer(HttpStatusCode.OK, Get, $"api/Notes?$filter=startswith(Name,'{tag}')&$select=Name&$top=1&$orderby=Amount desc"));
        Assert.Equal(a.Name, (await client.GetFromJsonAsync<Note>($"api/Notes/{a.Id}")).Name);
        // Both notes have the title "T" plus the tag; the exact name matches only b.
        Assert.Equal(2, (await client.GetFromJsonAsync<List<Note>>($"api/Notes/textsearch?title=T{tag}")).Count);
        Assert.Equal(b.Id, (await client.GetFromJsonAsync<List<Note>>($"api/Notes/textsearch?name={b.Name}")).Single().Id);
    }

    [Fact]
    public async Task Post_saves_the_record_gives_it_lingo_keys_runs_its_action_and_broadcasts_it()
    {
        await Translatable();
        // A SUM over Amount filtered by TransactionId: one note of 4 gives an aggregate of 4.
        var action = await Action(1001, new { Function = "SUM", Parameter = new { Name = "Amount" }, FilterList = new[] { new { Name = "TransactionId", Type = "System.Guid" } } });
        var (id, transaction) = (Guid.NewGuid(), Guid.NewGuid());
        await Answer(HttpStatusCode.OK, Post, "api/Notes", new { Id = id, ConsentKey = key, Name = tag, Amount = 4, ActionId = action, TransactionId = transaction, IsBroadcast = true });

        // The lingo key is set after the response, so the test polls for it.
        Assert.True(await ServiceFixture.WaitFor(async () => (await Load(id)).NameLingoKey != null));
        Assert.True(await ServiceFixture.WaitFor(() => Db(db => db.AggregatedData.AnyAsync(d => d.TransactionId == transaction && d.AggregatedValue == 4))));
        // IsBroadcast publishes the note with the ConsentKey as routing key, and its data holds
        // the name.
        Assert.Contains(tag, Published.Single(m => m.RoutingKey == key.ToString()).Message.GetProperty("data").GetString());
    }

    [Fact]
    public async Task Post_with_addJob_queues_the_activity_and_asks_for_its_job_and_needs_an_ActivityId_and_the_job()
    {
        var (activity, id) = (Guid.NewGuid(), Guid.NewGuid());
        await Send(Post, "statem/Activity", new[] { new ActivityCommonDto { Id = activity, Name = tag } });
        // Without an ActivityId the request is refused, and nothing is saved.
        Assert.Equal("ActivityId is required field", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes?addJob=true", new { Id = id, ConsentKey = key, Name = tag }));
        Assert.Null(await Load(id));

        var machine = Guid.NewGuid();
        // The CorrelationId is first posted to api/Notes/csm. The last request below uses a new
        // CorrelationId that was never posted there and is refused with isSuccessfullyCompleted
        // false.
        await Send(Post, "api/Notes/csm", new { correlationId = machine });
        await Answer(HttpStatusCode.OK, Post, "api/Notes?addJob=true", new { Id = id, ConsentKey = key, Name = tag, ActivityId = activity, CorrelationId = machine });
        // The job is published with routing key 30200 and is found by the activity id in its data.
        var job = Published.Single(m => m.RoutingKey == "30200" && m.Message.GetProperty("data").GetString().Contains(activity.ToString())).Message;
        Assert.Equal((int)MappingType.AddActionToQueue, job.GetProperty("mappingType").GetInt32());
        Assert.Contains($"\"Name\":\"{tag}\"", job.GetProperty("data").GetString());
        Assert.NotNull(await Load(id));
        Assert.Contains("\"isSuccessfullyCompleted\":false", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes?addJob=true", new { Id = Guid.NewGuid(), ConsentKey = key, ActivityId = activity, CorrelationId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task Post_of_a_requisite_saves_only_when_its_variables_are_met_and_an_invalid_model_is_refused()
    {
        var (met, unmet) = (Guid.NewGuid(), Guid.NewGuid());
        // A variable with value "yes" under ActivityId met, and an empty one under
        // ParentActivityId unmet. A requisite for met is saved; one for unmet is refused.
        await Send(Post, "statem/ActivityVariable", new[] { new ActivityVariableCommonDto { ActivityId = met, Value = "yes" }, new ActivityVariableCommonDto { ParentActivityId = unmet, Value = "" } });
        object Requisite(Guid id, Guid activity, Guid? correlation) => new { Id = id, ConsentKey = key, IsRequisite = true, ActivityId = activity, EventId = Guid.NewGuid(), CorrelationId = correlation };
        var (a, b, c) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        await Answer(HttpStatusCode.OK, Post, "api/Notes", Requisite(a, met, Guid.NewGuid()));
        Assert.Contains("\"isSuccessfullyCompleted\":false", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes", Requisite(b, unmet, Guid.NewGuid())));
        Assert.Equal("CorrelationId is required field", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes", Requisite(c, met, null)));
        // Only a was saved: b failed its variables, and c had no CorrelationId.
        Assert.Equal((true, false, false), (await Load(a) != null, await Load(b) != null, await Load(c) != null));
        // A ConsentKey that is not a number fails JSON binding, and the error names the JSON path.
        Assert.Contains("$.consentKey", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes", new { ConsentKey = "x" }));
    }

    [Fact]
    public async Task Put_saves_and_translates_a_changed_name_and_delete_removes_the_record()
    {
        await Translatable();
        // The title gets a phrase too, so both columns can be translated.
        await Send(Post, "google/phrases", new Phrase("T" + tag, "en", new()));
        // The old lingo keys are 1_000_000; the wait below ends once the name's key has been
        // replaced.
        var note = await Stored(1, "old", 1_000_000);
        await Answer(HttpStatusCode.OK, Put, "api/Notes", new { note.Id, ConsentKey = key, Name = tag, Title = "T" + tag, Amount = 5 });
        Assert.True(await ServiceFixture.WaitFor(async () => (await Load(note.Id)).NameLingoKey is not (null or 1_000_000)));
        int LingoKey(string text) => host.Services.GetRequiredService<LingoStore>().Translations.Single(t => t.InputText == text).LingoKey;
        var put = await Load(note.Id);
        Assert.Equal((tag, 5m, LingoKey(tag), LingoKey("T" + tag)), (put.Name, put.Amount, put.NameLingoKey, put.TitleLingoKey));

        // Deleting an Id that is not stored answers 204 No Content; deleting a stored one answers
        // 200.
        await Answer(HttpStatusCode.NoContent, Delete, $"api/Notes?id={Guid.NewGuid()}");
        await Answer(HttpStatusCode.OK, Delete, $"api/Notes?id={note.Id}");
        Assert.Null(await Load(note.Id));
    }

    [Fact]
    public async Task Patch_needs_Id_ConsentKey_and_a_stored_record_saves_properties_and_broadcasts_a_PropertyUpdate()
    {
        var note = await Stored(1);
        // Patch needs both Id and ConsentKey, and an Id that names a stored note.
        Assert.Contains("properties are missing", await Answer(HttpStatusCode.BadRequest, Put, "api/Notes/patch", new { note.Id }));
        Assert.Contains("Record not found", await Answer(HttpStatusCode.BadRequest, Put, "api/Notes/patch", new { Id = Guid.NewGuid(), ConsentKey = key }));
        // This patch has no IsBroadcast, so the broadcast found below is the only one with this
        // key.
        await Answer(HttpStatusCode.OK, Put, "api/Notes/patch", new { note.Id, ConsentKey = key, Amount = 7 });
        Assert.Equal(7m, (await Load(note.Id)).Amount);

        await Answer(HttpStatusCode.OK, Put, "api/Notes/patch", new Dictionary<string, object> { ["Id"] = note.Id, ["ConsentKey"] = key, ["Amount"] = 8, ["IsBroadcast"] = true });
        Assert.True(await ServiceFixture.WaitFor(() => Task.FromResult(Published.Any(m => m.RoutingKey == key.ToString()))));
        var update = Published.Single(m => m.RoutingKey == key.ToString()).Message;
        // The broadcast carries PropertyUpdate, with the patched values as JSON text in data.
        Assert.Equal(((int)DBOperationType.PropertyUpdate, 8m), (update.GetProperty("operationType").GetInt32(),
            JsonDocument.Parse(update.GetProperty("data").GetString()).RootElement.GetProperty("Amount").GetDecimal()));
    }

    [Fact]
    public async Task Aggregate_answers_the_function_of_a_column_over_the_table_and_refuses_an_unknown_one()
    {
        await Stored(3);
        // The sum covers every note in the table, not just this test's notes. The endpoint accepts
        // the field name in lower case.
        var sum = await Db(db => db.Notes.SumAsync(n => n.Amount));
        Assert.Equal(sum, await client.GetFromJsonAsync<decimal>("api/Notes/aggregate?aggregationFunction=sum&targetModelField=amount&fieldType=System.Decimal"));
        Assert.Contains("Invalid aggregated function", await Answer(HttpStatusCode.BadRequest, Get, "api/Notes/aggregate?aggregationFunction=total&targetModelField=amount&fieldType=System.Decimal"));
    }

    [Fact]
    public async Task Query_runs_the_actions_sql_with_the_models_values_and_needs_an_action_with_ExtendedData()
    {
        await Stored(3); await Stored(2);
        // FilterList binds @ConsentKey from the posted model, so only this test's notes 3 and 2
        // come back, ordered as 2, 3.
        var action = await Action(1003, new { Query = "select \"Amount\" from \"Notes\" where \"ConsentKey\" = @ConsentKey order by \"Amount\"", FilterList = new[] { new { Name = "ConsentKey", Type = "System.Int32" } } });
        var rows = JsonSerializer.Deserialize<List<Note>>(await Answer(HttpStatusCode.OK, Post, "api/Notes/query", new Dictionary<string, object> { ["ActionId"] = action, ["ConsentKey"] = key }));
        Assert.Equal([2m, 3m], rows.Select(r => r.Amount));
        Assert.Contains("ActionId is required", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes/query", new Dictionary<string, object> { ["ConsentKey"] = key }));
        // An action without ExtendedData is refused.
        Assert.Contains("ExtendedData is a required field", await Answer(HttpStatusCode.BadRequest, Post, "api/Notes/query", new Dictionary<string, object> { ["ActionId"] = await Action(1003, null) }));
    }

    [Fact]
    public async Task Collections_are_inserted_put_and_patched_at_once()
    {
        var (a, b) = (Guid.NewGuid(), Guid.NewGuid());
        object Item(Guid id, decimal amount) => new { Id = id, ConsentKey = key, Name = tag, Amount = amount };
        await Answer(HttpStatusCode.OK, Post, "api/Notes/collection", new[] { Item(a, 1), Item(b, 2) });
        await Answer(HttpStatusCode.OK, Put, "api/Notes/collection", new[] { Item(a, 10), Item(b, 20) });
        // The patch changes only a: a ends at 100, while b keeps the 20 it got from the put.
        await Answer(HttpStatusCode.OK, Patch, "api/Notes/collection", new[] { Item(a, 100) });
        Assert.Equal((100m, 20m), ((await Load(a)).Amount, (await Load(b)).Amount));
    }

    [Fact]
    public async Task Contract_publishes_the_contract_models_and_copies_their_properties_onto_the_record()
    {
        var note = await Stored(1);
        // TransactionId names the note. The contract's Amount 9 is copied onto the note, and a
        // ContractBase message with that transactionId is published.
        await Answer(HttpStatusCode.OK, Put, "api/Notes/contract", new[] { new Dictionary<string, object>
            { ["TransactionId"] = note.Id, ["ContractApiKeys"] = new[] { 1 }, ["ProjectInformation"] = new[] { new { Name = tag } }, ["Amount"] = 9 } });
        Assert.Equal(9m, (await Load(note.Id)).Amount);
        Assert.True(await ServiceFixture.WaitFor(() => Task.FromResult(Published.Any(m => m.MessageType == "ContractBase" && m.Message.GetProperty("transactionId").GetGuid() == note.Id))));
    }
}
