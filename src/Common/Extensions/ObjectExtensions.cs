#nullable disable
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Reflection;

namespace Melvolin.Core.Common.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// JSON of the object, null for null. Unless isdeep is set, only simple values (numbers, text,
    /// ids, dates, enums) are written and nested objects and collections are left out.
    /// </summary>
    public static string Serialize(this object obj, bool isdeep = false) =>
        Serialize(obj, isdeep, ReferenceLoopHandling.Error);

    public static Task<string> SerializeAsync(this object obj, bool isdeep = false, ReferenceLoopHandling referenceLoopHandling = ReferenceLoopHandling.Error) =>
        Task.FromResult(Serialize(obj, isdeep, referenceLoopHandling));

    private static string Serialize(object obj, bool isdeep, ReferenceLoopHandling referenceLoopHandling)
    {
        if (obj == null) return null;
        return JsonConvert.SerializeObject(obj, new JsonSerializerSettings
        {
            ReferenceLoopHandling = referenceLoopHandling,
            ContractResolver = isdeep ? new DefaultContractResolver() : new ShallowContractResolver(),
            Converters = [new JsonElementConverter()]
        });
    }

    /// <summary>
    /// Writes a System.Text.Json element (a value of a dictionary bound from a request) as its own JSON.
    /// </summary>
    private class JsonElementConverter : JsonConverter<System.Text.Json.JsonElement>
    {
        public override void WriteJson(JsonWriter writer, System.Text.Json.JsonElement value, JsonSerializer serializer) => writer.WriteRawValue(value.GetRawText());

        public override System.Text.Json.JsonElement ReadJson(JsonReader reader, Type objectType, System.Text.Json.JsonElement existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            System.Text.Json.JsonDocument.Parse(Newtonsoft.Json.Linq.JToken.ReadFrom(reader).ToString()).RootElement;
    }

    private class ShallowContractResolver : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (!IsSimple(property.PropertyType)) property.ShouldSerialize = _ => false;
            return property;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) ||
                   type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
        }
    }

    public static T CopyProperties<T>(this object source) where T : new()
    {
        var target = new T();
        source.CopyProperties(target);
        return target;
    }

    /// <summary>
    /// Copies each readable property of the source onto the writable destination property of the
    /// same name whose type accepts it.
    /// </summary>
    public static void CopyProperties(this object source, object destination) =>
        source.CopySelectedProperties(destination, null);

    /// <summary>
    /// CopyProperties for the named properties only (all of them when properties is null).
    /// </summary>
    public static void CopySelectedProperties(this object source, object destination, IEnumerable<string> properties)
    {
        if (source == null || destination == null) return;
        foreach (var from in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            if (properties != null && !properties.Contains(from.Name)) continue;
            var to = destination.GetType().GetProperty(from.Name);
            if (to == null || !to.CanWrite || !to.PropertyType.IsAssignableFrom(from.PropertyType)) continue;
            to.SetValue(destination, from.GetValue(source));
        }
    }

    public static object GetPropertyValue(this object obj, string propertyName) =>
        obj?.GetType().GetProperty(propertyName)?.GetValue(obj);

    /// <summary>
    /// Each readable property of the object by name with its value.
    /// </summary>
    public static Dictionary<string, object> ToDictionary(this object obj) =>
        obj.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .ToDictionary(p => p.Name, p => p.GetValue(obj));
}
