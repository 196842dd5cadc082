/*
 * Declares relational and logical operator enums, each with one value.
 */
#nullable disable
namespace Melvolin.Core.Common.Enums;

public enum RelationalOperator
{
    Equal
}

public enum LogicalOperator
{
    And
}
