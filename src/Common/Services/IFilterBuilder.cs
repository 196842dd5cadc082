#nullable disable
using System.ComponentModel;
using System.Linq.Expressions;

namespace Melvolin.Core.Common.Services;

public interface IFilterBuilder
{
    /// <summary>
    /// x => x.Column1 == value1 &amp;&amp; x.Column2 == value2 ... over the entity type, each value read
    /// from its text as the filter's type.
    /// </summary>
    static LambdaExpression GetPredicate(List<FilterColumn> filters, Type entityType)
    {
        var parameter = Expression.Parameter(entityType, "x");
        Expression body = null;
        foreach (var filter in filters)
        {
            var property = Expression.Property(parameter, filter.Name);
            var valueType = Type.GetType(filter.Type) ?? property.Type;
            Expression value = Expression.Constant(TypeDescriptor.GetConverter(valueType).ConvertFromInvariantString(filter.Value), valueType);
            if (valueType != property.Type) value = Expression.Convert(value, property.Type);
            var condition = Expression.Equal(property, value);
            body = body == null ? condition : Expression.AndAlso(body, condition);
        }
        return Expression.Lambda(body ?? Expression.Constant(true), parameter);
    }
}
