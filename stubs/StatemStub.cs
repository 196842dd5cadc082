// Stands in for the state-management service reached by the named client "statem": its lists, queried with OData
// and filled by POST, and a record of the messages that are only published to it, listed at GET statem/published.
using System.Collections;
using System.Collections.Concurrent;
using System.Text.Json;
using MassTransit;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Entities.StateManagement;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Query.Wrapper;
using Microsoft.AspNetCore.Routing;

namespace Melvolin.Core.Api.Stubs;

public record PublishedMessage(string MessageType, string RoutingKey, Dictionary<string, object> Headers, JsonElement Message);

public class StatemStore
{
    private readonly ConcurrentDictionary<Type, List<object>> _lists = new();

    public ConcurrentQueue<PublishedMessage> Published { get; } = new();

    public void Add(Type type, object item)
    {
        var id = type.GetProperty("Id");
        if ((Guid)id.GetValue(item) == Guid.Empty) id.SetValue(item, Guid.NewGuid());
        var list = _lists.GetOrAdd(type, _ => []);
        lock (list) list.Add(item);
    }

    /// <summary>
    /// Copies of every stored row, each navigation property set to the copy it names: a single one by its
    /// "&lt;Name&gt;Id" property, a collection by the rows whose "&lt;Owner&gt;Id" names the owner.
    /// </summary>
    private Dictionary<Type, List<object>> Linked()
    {
        var copies = _lists.ToDictionary(l => l.Key, l => { lock (l.Value) return l.Value.Select(Copy).ToList(); });
        foreach (var (type, rows) in copies)
        foreach (var property in type.GetProperties().Where(p => p.CanWrite))
        {
            var single = copies.Keys.FirstOrDefault(t => property.PropertyType == t);
            var element = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : null;
            var many = element == null ? null : copies.Keys.FirstOrDefault(t => element == t && typeof(IEnumerable).IsAssignableFrom(property.PropertyType));
            foreach (var row in rows)
            {
                if (single != null && type.GetProperty(property.Name + "Id")?.GetValue(row) is Guid id)
                    property.SetValue(row, copies[single].FirstOrDefault(r => Id(r) == id));
                else if (many != null)
                {
                    var key = many.GetProperty(type.Name.Replace("CommonDto", "") + "Id");
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    foreach (var child in copies[many].Where(c => key?.GetValue(c) as Guid? == Id(row))) list.Add(child);
                    property.SetValue(row, list);
                }
            }
        }
        return copies;
    }

    private static Guid Id(object row) => (Guid)row.GetType().GetProperty("Id").GetValue(row);

    private static object Copy(object row) => JsonSerializer.Deserialize(JsonSerializer.Serialize(row, row.GetType()), row.GetType());

    public IQueryable<T> Query<T>() => (Linked().TryGetValue(typeof(T), out var rows) ? rows.Cast<T>() : []).AsQueryable();

    internal static void Map(IEndpointRouteBuilder app)
    {
        var statem = app.MapGroup("statem");
        MapList<ActivityCommonDto>(statem, nameof(Activity));
        MapList<ActivityVariableCommonDto>(statem, nameof(ActivityVariable));
        MapList<EventCommonDto>(statem, "Event");
        MapList<ItineraryCommonDto>(statem, "Itinerary");
        MapList<ItineraryActivityCommonDto>(statem, "ItineraryActivity");
        MapList<RoutingSlipDetailCommonDto>(statem, "RoutingSlipDetail");
        MapList<FutureBuilderCommonDto>(statem, "FutureBuilder");
        statem.MapGet("published", (StatemStore store) => store.Published.ToList());
    }

    private static void MapList<T>(RouteGroupBuilder statem, string name)
    {
        statem.MapGet(name, (ODataQueryOptions<T> query, StatemStore store) => query.ApplyTo(store.Query<T>()).Cast<object>().Select(Plain).ToList());
        statem.MapPost(name, (List<T> rows, StatemStore store) =>
        {
            foreach (var row in rows) store.Add(typeof(T), row);
            return rows;
        });
    }

    /// <summary>
    /// A row as JSON text takes it: the selected and expanded members of an OData wrapper, or a row's own
    /// values without its navigation properties, which only $expand brings.
    /// </summary>
    private static object Plain(object row) => row switch
    {
        ISelectExpandWrapper wrapper => wrapper.ToDictionary().ToDictionary(p => p.Key, p => p.Value switch
        {
            ISelectExpandWrapper inner => Plain(inner),
            IEnumerable items and not string => items.Cast<object>().Select(Plain).ToList(),
            var value => value
        }),
        null => null,
        _ => row.GetType().GetProperties().Where(p => !IsNavigation(p.PropertyType)).ToDictionary(p => p.Name, p => p.GetValue(row))
    };

    private static bool IsNavigation(Type type) =>
        type.Namespace == typeof(ActivityCommonDto).Namespace || type.IsGenericType && type.GetGenericArguments()[0].Namespace == typeof(ActivityCommonDto).Namespace;
}

/// <summary>
/// Keeps each message of type T that is published, with its routing key and headers.
/// </summary>
public class PublishedConsumer<T>(StatemStore store) : IConsumer<T> where T : class
{
    public Task Consume(ConsumeContext<T> context)
    {
        var headers = context.Headers.GetAll().ToDictionary(h => h.Key, h => h.Value);
        var message = JsonDocument.Parse(context.ReceiveContext.Body.GetBytes()).RootElement.GetProperty("message").Clone();
        store.Published.Enqueue(new PublishedMessage(typeof(T).Name, context.RoutingKey(), headers, message));
        return Task.CompletedTask;
    }
}

public class JsonStorePublished(StatemStore store) : PublishedConsumer<IJsonStore>(store);
