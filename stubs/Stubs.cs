// Registers and maps the stand-ins of this folder (see the README's "Stand-ins (stubs/)").
using Microsoft.AspNetCore.OData;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Melvolin.Core.Api.Stubs;

public static class StubExtensions
{
    /// <summary>
    /// The stand-ins' stores and the OData query services their lists use.
    /// </summary>
    public static IServiceCollection AddStubs(this IServiceCollection services)
    {
        services.AddOData(options => options.EnableAll());
        services.AddSingleton<LingoStore>();
        services.AddSingleton<PhraseTable>();
        services.AddSingleton<StatemStore>();
        services.AddSingleton<StateMachineInstances>();
        return services;
    }

    /// <summary>
    /// The lingo service under /lingo/, Google Cloud Translation v2 under /google/, Microsoft
    /// Graph's /v1.0/me and the state-management service under /statem/.
    /// </summary>
    public static IEndpointRouteBuilder MapStubs(this IEndpointRouteBuilder app)
    {
        LingoStore.Map(app);
        PhraseTable.Map(app);
        app.MapGraph();
        StatemStore.Map(app);
        return app;
    }
}
