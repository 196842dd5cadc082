#nullable disable
using Microsoft.EntityFrameworkCore;
using Melvolin.Core.Business.DataAccess;

namespace Melvolin.Core.Api.HostedServices;

/// <summary>
/// Creates the application schema before the host serves requests: applies the migrations of the
/// registered BaseDbContext when it has any, else creates its tables from the model.
/// </summary>
public class ApplicationContextMigrationHost(IServiceScopeFactory scopeFactory) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        using var scope = scopeFactory.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<BaseDbContext>();
        if (context.Database.GetMigrations().Any())
            await context.Database.MigrateAsync(cancellationToken);
        else
            await context.Database.EnsureCreatedAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public class SeedAppGuardData : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}

public class SeedData : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}

public class DataSyncService : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}

public class MelvolinGeneralBackgroundServices : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
