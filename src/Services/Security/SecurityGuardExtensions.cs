#nullable disable
using Microsoft.AspNetCore.Authorization;

namespace Melvolin.Core.Api.Services.Security;

/// <summary>
/// Unless the setting "SecurityGuard" is false, unauthenticated requests get 401. The flag that
/// UseSecurityGuard reads travels to UseODataGuard in the builder's properties.
/// Both must come after UseRouting and UseAuthentication.
/// </summary>
public static class SecurityGuardExtensions
{
    private const string SecurityGuardKey = "SecurityGuard";

    private static readonly string[] ODataQueryOptions = ["$filter", "$select", "$expand", "$orderby", "$top", "$skip", "$count"];

    /// <summary>
    /// Reads "SecurityGuard" (on unless false) and records it in app.Properties; when on, answers 401 to an
    /// unauthenticated request for an endpoint that does not allow anonymous access.
    /// </summary>
    public static IApplicationBuilder UseSecurityGuard(this IApplicationBuilder app)
    {
        var configuration = app.ApplicationServices.GetRequiredService<IConfiguration>();
        var securityGuard = !bool.TryParse(configuration[SecurityGuardKey], out var flag) || flag;
        app.Properties[SecurityGuardKey] = securityGuard;
        if (securityGuard)
            app.Use(async (context, next) =>
            {
                var endpoint = context.GetEndpoint();
                if (endpoint != null && endpoint.Metadata.GetMetadata<IAllowAnonymous>() == null && !IsAuthenticated(context))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next(context);
            });
        return app;
    }

    /// <summary>
    /// When the flag UseSecurityGuard recorded is on, answers 401 to an unauthenticated request
    /// that carries OData query options, whatever its endpoint allows.
    /// </summary>
    public static IApplicationBuilder UseODataGuard(this IApplicationBuilder app, IApplicationBuilder securityGuard)
    {
        if (securityGuard.Properties.TryGetValue(SecurityGuardKey, out var flag) && flag is true)
            app.Use(async (context, next) =>
            {
                if (context.Request.Query.Keys.Any(k => ODataQueryOptions.Contains(k, StringComparer.OrdinalIgnoreCase)) && !IsAuthenticated(context))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
                await next(context);
            });
        return app;
    }

    private static bool IsAuthenticated(HttpContext context) => context.User.Identity?.IsAuthenticated == true;
}
