#nullable disable
using System.Collections;
using System.ComponentModel;
using Dapper;
using Melvolin.Core.Common.Services;

namespace Melvolin.Core.Common.Extensions;

public static class ApiExtensions
{
    /// <summary>
    /// " where "A" = @A and "B" = @B" for the filters' columns (a double quote in a name doubled), or an
    /// empty text for none; the values travel as parameters (ToDynamicParameters).
    /// </summary>
    public static string ToWhereClause(this List<FilterColumn> filters)
    {
        if (filters == null || filters.Count == 0) return string.Empty;
        return " where " + string.Join(" and ", filters.Select(f => $@"""{f.Name.Replace("\"", "\"\"")}"" = @{f.Name}"));
    }

    /// <summary>
    /// One parameter per filter: its fixed Value, else the model's value of that name (a property,
    /// or a key of a dictionary model), converted to the filter's Type.
    /// </summary>
    public static DynamicParameters ToDynamicParameters(this List<FilterColumn> filters, object model)
    {
        var parameters = new DynamicParameters();
        foreach (var filter in filters ?? [])
        {
            object value = filter.Value;
            if (value == null && model is IDictionary dictionary)
                value = dictionary.Contains(filter.Name) ? dictionary[filter.Name] : null;
            else if (value == null)
                value = model.GetPropertyValue(filter.Name);

            var type = filter.Type == null ? null : Type.GetType(filter.Type);
            if (value != null && type != null && !type.IsInstanceOfType(value))
                value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value.ToString());
            parameters.Add(filter.Name, value);
        }
        return parameters;
    }
}
