/*
 * Drives the example service's Notes API over HTTP through the host's own client and checks each
 * endpoint's answers, including what the service publishes and what the state management routes on
 * the same host have stored. All tests in the class share one ExampleHost, so Graph gives each run
 * fresh ids, and tests pick their own random consent keys or ids before searching the published
 * list, which keeps growing. Send is the single entry point: Gm wraps the "gm" request, Published
 * polls for a message, and Tree flattens a critical-path answer into one comparable string.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Melvolin.Core.Api.Tests;

[Collection("example")]
public class FutureApiTests(ExampleHost host) : IClassFixture<ExampleHost>
{
    readonly HttpClient client = host.Client();
    const string Post = "NotePostModel, Melvolin.Core.Api.Example", Put = "NotePutModel, Melvolin.Core.Api.Example";

    /// <summary>
    /// Builds every request under api/Notes/; a null body sends no content at all rather than a
    /// JSON null.
    /// </summary>
    async Task<(HttpStatusCode status, JsonNode body)> Send(string path, object body = null, string method = "POST")
    {
        var response = await client.SendAsync(new(new HttpMethod(method), "api/Notes/" + path) { Content = body == null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        // An empty body becomes null; a body that is not JSON is kept as a string node through
        // JsonNode's implicit conversion from string, so callers can compare error text the same
        // way.
        return (response.StatusCode, text.Length == 0 ? null : response.Content.Headers.ContentType?.MediaType == "application/json" ? JsonNode.Parse(text) : text);
    }

    /// <summary>
    /// modelData travels as a JSON string, not as a nested object, and every call carries consent
    /// key 4, which is the routing key the publish test expects.
    /// </summary>
    Task<(HttpStatusCode status, JsonNode body)> Gm(int execution, int operation, string modelType, object data, Guid id = default, string api = null, string entity = null) =>
        Send("gm", new { executionType = execution, operationType = operation, modelType, modelData = JsonSerializer.Serialize(data), id, modelAPI = api, entityType = entity, consentKey = 4 });

    /// <summary>
    /// Polls the published list up to 50 times, 100 ms apart, so about five seconds; on a miss it
    /// answers null and the caller's indexing then fails the test.
    /// </summary>
    async Task<JsonNode> Published(Func<JsonNode, bool> match)
    {
        for (var i = 0; i < 50; i++)
        {
            if ((await client.GetFromJsonAsync<JsonArray>("statem/published")).FirstOrDefault(match) is { } found) return found;
            await Task.Delay(100);
        }
        return null;
    }

    // Activities, itineraries and events a (8h), b (16h) and c (4h), each itinerary and event on its activity; b and c
    // follow a in itinerary i, itineraries j and k follow i on the routing slip of event e (8h), events a, b, c its future;
    // a deleted future row of e and a deleted k after j are left out.
    async Task<Dictionary<string, Guid>> Graph()
    {
        // Activity a and event a share id["a"], and so do b and c, which is how each event is tied
        // to its activity.
        var id = "aijkbce".ToDictionary(c => c.ToString(), _ => Guid.NewGuid());
        Task Fill(string list, params object[] rows) => client.PostAsJsonAsync("statem/" + list, rows);
        object Timed(string k, int hours, string activity) => new { id = id[k], name = k, timeDuration = TimeSpan.FromHours(hours), activityId = id[activity] };
        await Fill("Activity", Timed("a", 8, "a"), Timed("b", 16, "b"), Timed("c", 4, "c"));
        await Fill("Itinerary", Timed("i", 8, "a"), Timed("j", 16, "b"), Timed("k", 4, "c"));
        await Fill("Event", Timed("e", 8, "a"), Timed("a", 8, "a"), Timed("b", 16, "b"), Timed("c", 4, "c"));
        await Fill("ItineraryActivity", new { itineraryId = id["i"], activityId = id["a"] },
            new { itineraryId = id["i"], activityId = id["b"], parentActivityId = id["a"] }, new { itineraryId = id["i"], activityId = id["c"], parentActivityId = id["a"] });
        // Of k's two rows, the deleted one hangs k under j and the live one hangs it under i, so
        // in the expected trees k appears beside j under i.
        await Fill("RoutingSlipDetail", new { itineraryId = id["i"], eventId = id["e"] }, new { itineraryId = id["k"], eventId = id["e"], parentItineraryId = id["j"], deleted = true },
            new { itineraryId = id["j"], eventId = id["e"], parentItineraryId = id["i"] }, new { itineraryId = id["k"], eventId = id["e"], parentItineraryId = id["i"] });
        // The deleted row for e has no parent; a, b and c hang under e through parentEventId.
        await Fill("FutureBuilder", new { eventId = id["e"], deleted = true }, new { eventId = id["a"], parentEventId = id["e"] }, new { eventId = id["b"], parentEventId = id["e"] }, new { eventId = id["c"], parentEventId = id["e"] });
        return id;
    }

    // Each node as "name early-start-early-finish" in days of 8 service hours, * when critical, [the nodes after it].
    static string Tree(JsonNode n) => $"{n["name"]} {TimeSpan.Parse((string)n["earlyStartDuration"]).TotalDays}-{TimeSpan.Parse((string)n["earlyFinishDuration"]).TotalDays}"
        + ((bool)n["isCritical"] ? "*" : "") + (n["nodes"].AsArray().Count == 0 ? "" : $" [{string.Join(" ", n["nodes"].AsArray().Select(Tree))}]");

    /// <summary>
    /// Worked example for cp_rsd_event: e starts at day 1 and runs 8 h to day 2; i follows, 2-3;
    /// then j (16 h) runs 3-5, k 3-3.5, and activity a 3-4 with b 4-6. b ends last at 6, so that
    /// branch is critical. Without activity nodes, j at 5 ends last and becomes critical.
    /// </summary>
    [Theory]
    [InlineData("cp_activity?itineraryId={i}", "i 0-1* [a 1-2* [b 2-4* c 2-2.5]]")]
    [InlineData("cp_itinerary?itineraryId={i}", "i 0-1* [i 1-2* [j 2-4* k 2-2.5]]")]
    [InlineData("cp_event?eventId={e}&startDuration=1.00:00", "e 1-2* [a 2-3 b 2-4* c 2-2.5]")]
    [InlineData("cp_rsd_event?eventId={e}&startDuration=1.00:00", "e 1-2* [i 2-3* [j 3-5 k 3-3.5 a 3-4* [b 4-6* c 4-4.5]]]")]
    [InlineData("cp_rsd_event?eventId={e}&startDuration=1.00:00&addActivitNodes=false", "e 1-2* [i 2-3* [j 3-5* k 3-3.5]]")]
    public async Task Critical_paths_of_a_fork_in_days_from_the_start(string query, string tree)
    {
        var id = await Graph();
        // Swaps each {letter} placeholder for that letter's Guid.
        query = id.Aggregate(query, (q, p) => q.Replace("{" + p.Key + "}", p.Value.ToString()));
        // The query already holds a '?', so the required ids are appended with '&'.
        var (status, root) = await Send($"{query}&correlationId={id["a"]}&objectConsentId={id["a"]}&objectId={id["a"]}", method: "GET");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(tree, Tree(root));
        // Only for cp_itinerary: the itinerary node i and its children j and k must all report
        // nodeType 0.
        if (query.StartsWith("cp_itinerary")) Assert.Equal([0, 0, 0], root["nodes"][0]["nodes"].AsArray().Prepend(root["nodes"][0]).Select(n => (int)n["nodeType"]));
    }

    [Fact]
    public async Task Sm_publishes_each_model_with_its_consent_key_as_routing_key_and_tr_with_a_consent_key_header()
    {
        // Random keys keep this run's messages apart from ones earlier tests left in the published
        // list.
        int k1 = Random.Shared.Next(1000, 9999), k2 = k1 + 1, k3 = k1 + 2;
        // One "sm" request carrying two models must produce one published message per model.
        Assert.Equal(HttpStatusCode.OK, (await Send("sm", new[] { new { consentKey = k1 }, new { consentKey = k2 } })).status);
        foreach (var k in new[] { k1, k2 })
            Assert.Equal(k.ToString(), (string)(await Published(m => (int?)m["message"]["consentKey"] == k))["routingKey"]);

        Assert.Equal(HttpStatusCode.OK, (await Send("tr", new { consentKey = k3 }, "PATCH")).status);
        var tr = await Published(m => (string)m["messageType"] == "TransitRouteModel" && (int?)m["message"]["consentKey"] == k3);
        // For "tr" the consent key arrives as a message header rather than as the routing key.
        Assert.Equal(k3, (int)tr["headers"]["ConsentKey"]);
    }

    [Fact]
    public async Task Custom_state_machines_answer_through_the_controller_and_a_child_one_is_made_child_of_its_parent()
    {
        Guid parent = Guid.NewGuid(), child = Guid.NewGuid();
        var inquiry = new { correlationId = parent, activityIds = new[] { child } };
        // Before any "csm" call the parent is unknown, so the inquiry reports no success.
        Assert.False((bool)(await Send("csm_activities_status", inquiry)).body["isSuccessfullyCompleted"]);
        Assert.Equal(HttpStatusCode.OK, (await Send("csm", new { correlationId = parent, state = new { currentState = "Running" }, root = new { nodes = new[] { new { } } } })).status);
        // The single node in the root is the one activity counted as Running.
        Assert.Equal("1 activities in state Running", (string)(await Send("csm_activities_status", inquiry)).body["message"]);
        var schedule = (await Send("csm_modify_activity_schedule", new { correlationId = parent, activityId = child, startDateTime = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) })).body;
        Assert.Equal((true, $"{child} starts at 2030-01-01T00:00:00.0000000Z"), ((bool)schedule["isSuccessfullyCompleted"], (string)schedule["message"]));

        var update = new { parentCorrelationId = parent, correlationId = child, state = new { currentState = "Done" } };
        // Without parentCorrelationId the request is refused outright.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("update_child_sm", new { correlationId = child })).status);
        // A well-formed update still fails while the child has not been created.
        Assert.False((bool)(await Send("update_child_sm", update)).body["isSuccessfullyCompleted"]);
        // Creating the child with parentCorrelationId links it to the parent, so the same update
        // then succeeds.
        await Send("csm", new { parentCorrelationId = parent, correlationId = child });
        var updated = (await Send("update_child_sm", update)).body;
        Assert.Equal((true, "Done"), ((bool)updated["isSuccessfullyCompleted"], (string)updated["data"]["currentState"]));
    }

    [Fact]
    public async Task Gm_direct_adds_updates_by_put_or_patch_and_deletes_and_refuses_a_mismatched_model_type()
    {
        var id = Guid.NewGuid();
        async Task<string> Name() => (string)(await Send(id.ToString(), method: "GET")).body?["name"];
        Assert.Equal(HttpStatusCode.OK, (await Gm(0, 0, Post, new { Id = id, Name = "added" })).status);
        // The add is saved by a background job, so the read waits for the job store to empty
        // first.
        await host.JobsDone();
        Assert.Equal("added", await Name());
        await Gm(0, 2, Put, new { Id = id, Name = "put" });
        Assert.Equal("put", await Name());
        // Waiting here lets the put's job finish before the patch, so it cannot overwrite
        // "patched".
        await host.JobsDone();
        await Gm(0, 2, "NotePatchModel, Melvolin.Core.Api.Example", new { Id = id, Name = "patched" });
        Assert.Equal("patched", await Name());
        // A Put model with operation 0, or a Post model with operation 2, is refused as a
        // mismatch.
        Assert.Equal(HttpStatusCode.BadRequest, (await Gm(0, 0, Put, new { })).status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Gm(0, 2, Post, new { })).status);
        // The delete works from the id alone; the model data is empty.
        Assert.Equal(HttpStatusCode.OK, (await Gm(0, 4, Post, new { }, id)).status);
        Assert.Null(await Name());
    }

    [Fact]
    public async Task Gm_direct_url_posts_the_model_data_to_the_model_api_of_a_service_in_ApiURLs()
    {
        var id = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.BadRequest, (await Gm(1, 0, null, new { Id = id }, api: host.Url.Replace("127.0.0.1", "localhost") + "/api/Notes")).status);
        Assert.Equal(HttpStatusCode.OK, (await Gm(1, 0, null, new { Id = id, Name = "by url" }, api: host.Url + "/api/Notes")).status);
        Assert.Equal("by url", (string)(await Send(id.ToString(), method: "GET")).body["name"]);
    }

    [Fact]
    public async Task Gm_consumer_and_backup_follow_the_answer_tasker_asks_it_and_publish_publishes_with_the_consent_key()
    {
        Assert.Equal(HttpStatusCode.OK, (await Gm(3, 0, Post, new { })).status);
        // An unresolvable model type name is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Gm(2, 0, "Unknown", new { })).status);
        Assert.Equal(HttpStatusCode.OK, (await Gm(6, 0, Post, new { })).status);

        var id = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.OK, (await Gm(4, 0, Post, new { }, id)).status);
        // The routing key is "4", the consent key Gm always sends.
        Assert.Equal("4", (string)(await Published(m => (string)m["message"]["id"] == id.ToString()))["routingKey"]);
    }

    [Fact]
    public async Task Gm_entity_synchronises_the_mapped_entity_and_starts_a_live_instance_only_without_event()
    {
        Guid id = Guid.NewGuid(), withEvent = Guid.NewGuid();
        var (status, body) = await Gm(5, 0, Post, new { Id = id, Name = "synced" }, id, entity: "Note, Melvolin.Core.Api.Example");
        // Without an EventId the entity is synchronised and a live instance starts under the
        // record's own id.
        Assert.Equal((HttpStatusCode.OK, id.ToString(), "live instance of Note, Melvolin.Core.Api.Example"), (status, (string)body["correlationId"], (string)body["message"]));
        Assert.Equal("synced", (string)(await Send(id.ToString(), method: "GET")).body["name"]);

        (status, body) = await Gm(5, 0, Post, new { Id = withEvent, EventId = id }, withEvent, entity: "Note, Melvolin.Core.Api.Example");
        // With an EventId no instance starts and the body is empty, yet the record is still saved
        // with that EventId.
        Assert.True(status == HttpStatusCode.OK && body == null);
        Assert.Equal(id.ToString(), (string)(await Send(withEvent.ToString(), method: "GET")).body["eventId"]);
    }

    [Fact]
    public async Task Ts_needs_an_activity_or_event_and_follows_the_transition_answer()
    {
        var activity = Guid.NewGuid();
        // A bare consent key, or an activity id alone, is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("ts", new { consentKey = 1 }, "PATCH")).status);
        Assert.Equal(HttpStatusCode.BadRequest, (await Send("ts", new { consentKey = 1, activityId = activity }, "PATCH")).status);
        var (status, body) = await Send("ts", new { consentKey = 1, eventId = activity, trackingNumber = activity, useModel = 1 }, "PATCH");
        Assert.Equal((HttpStatusCode.OK, $"Status of {activity} moved on {activity}"), (status, (string)body["message"]));
    }
}
