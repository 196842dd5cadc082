/*
 * Loads one stored entity, named by the type and id in the job data, inside a fresh service scope
 * and hands it to the action processing service as a MassTransit route.
 */
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Component.Jobs;
using Melvolin.Core.Domain.Contracts;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Api.Services.Schedule.Jobs;

public class ActionProcessingJob(ILogger<BaseJob<JsonFetch>> logger,
                           IServiceScopeFactory factory) : BaseJob<JsonFetch>(logger)
{
    private IServiceScopeFactory _factory = factory;

    protected override async Task ExecuteCore(IJobExecutionContext context, JsonFetch jobData)
    {
        var scope = _factory.CreateAsyncScope();

        try
        {
            var repository = scope.ServiceProvider.GetService<IRepository>();
            var actionProcessingService = scope.ServiceProvider.GetService<IActionProcessingService>();

            // EntityType must be a type name that Type.GetType can resolve; otherwise it yields
            // null.
            var entityType = Type.GetType(jobData.EntityType);

            var entity = repository.GetById(entityType, jobData.EntityId);
            if (entity != null)
                await actionProcessingService.Execute((IMassTransitRoute)entity);
        }
        finally
        {
            // Disposing in finally releases the scoped services even when the lookup or the
            // processing throws.
            await scope.DisposeAsync();
        }
    }
}
