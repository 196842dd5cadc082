#nullable disable
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Melvolin.Core.Api.Filters;

/// <summary>
/// Marks every operation that does not allow anonymous access (no [AllowAnonymous] on the action
/// or its controller) as needing the "bearer" scheme.
/// </summary>
public class SwaggerAuthenticationRequirementsOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // ReflectedType is the concrete controller, also for actions a base controller declares.
        if (context.MethodInfo.IsDefined(typeof(AllowAnonymousAttribute), true) ||
            context.MethodInfo.ReflectedType.IsDefined(typeof(AllowAnonymousAttribute), true))
            return;

        operation.Security ??= [];
        operation.Security.Add(new OpenApiSecurityRequirement
        {
            [new OpenApiSecurityScheme { Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "bearer" } }] = []
        });
    }
}

/// <summary>
/// Documents the OData query options of operations marked [EnableQuery].
/// </summary>
public class ODataParametersSwaggerDefinition : IOperationFilter
{
    private static readonly (string Name, string Type, string Description)[] QueryOptions =
    [
        ("$filter", "string", "Filters the results, e.g. Name eq 'x'."),
        ("$select", "string", "Selects the properties to return."),
        ("$expand", "string", "Expands related entities."),
        ("$orderby", "string", "Orders the results."),
        ("$top", "integer", "Returns only the first n results."),
        ("$skip", "integer", "Skips the first n results."),
        ("$count", "boolean", "Includes the total count of the results.")
    ];

    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        if (!context.MethodInfo.IsDefined(typeof(EnableQueryAttribute), true))
            return;

        operation.Parameters ??= [];
        foreach (var (name, type, description) in QueryOptions)
            operation.Parameters.Add(new OpenApiParameter
            {
                Name = name,
                In = ParameterLocation.Query,
                Required = false,
                Description = description,
                Schema = new OpenApiSchema { Type = type }
            });
    }
}
