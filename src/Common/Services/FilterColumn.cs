#nullable disable
using Melvolin.Core.Common.Enums;

namespace Melvolin.Core.Common.Services;

/// <summary>
/// One condition of a filter: the column, its type's full name and, when fixed, its value.
/// </summary>
public class FilterColumn
{
    public FilterColumn()
    {
    }

    public FilterColumn(string name, string value, string type, RelationalOperator relationalOperator, LogicalOperator logicalOperator)
    {
        Name = name;
        Value = value;
        Type = type;
        RelationalOperator = relationalOperator;
        LogicalOperator = logicalOperator;
    }

    public string Name { get; set; }
    public string Value { get; set; }
    public string Type { get; set; }
    public RelationalOperator RelationalOperator { get; set; }
    public LogicalOperator LogicalOperator { get; set; }
}

public enum QueryType
{
    Query,
    ValidationQuery
}
