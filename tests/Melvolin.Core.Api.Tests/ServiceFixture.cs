using MassTransit;
using Melvolin.Core.Api.Services;
using Melvolin.Core.Api.Services.Clients;
using Melvolin.Core.Api.Services.CloudStorage.Translation;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Api.Services.Schedule;
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Business.Services;
using Melvolin.Core.Business.Services.Interfaces;
using Melvolin.Core.Component.Jobs;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Google;
using Melvolin.Core.Domain.Services;
using Melvolin.Core.Domain.Services.Google;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Spi;

namespace Melvolin.Core.Api.Tests;

/// <summary>
/// The caller's part: a service's own record type and its context deriving from BaseDbContext.
/// </summary>
public class TestRecord : IMassTransitRoute, INavigationAccessPath
{
    public Guid Id { get; set; }
    public int ConsentKey { get; set; }
    public string Name { get; set; }
    public decimal Value { get; set; }
    public decimal Weight { get; set; }
    public Guid? EventId { get; set; }
    public Guid? ActivityId { get; set; }
    public Guid? ActionId { get; set; }
    public Guid? TransactionConsentId { get; set; }
    public Guid? TransactionId { get; set; }
    public Guid? ObjectConsentId { get; set; }
    public Guid? ObjectId { get; set; }
    public Guid? ProposerConsentId { get; set; }
    public Guid? ProposerId { get; set; }
}

public class TestNamedRecord : MainBaseEntity;

public class TestDbContext(DbContextOptions<TestDbContext> options) : BaseDbContext(options)
{
    public DbSet<TestRecord> Records { get; set; }
    public DbSet<TestNamedRecord> NamedRecords { get; set; }
}

record ProjectMetadata(string Name, string QuartzDbName) : IProjectMetadata;

/// <summary>
/// One host for all tests, on the local PostgreSQL (scripts/postgres.sh), wired as CoreStartup wires a service.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    public IHost Host { get; private set; }
    /// <summary>The stand-ins of stubs/ on a free port.</summary>
    public WebApplication Stubs { get; private set; }
    public string StubUrl => Stubs.Urls.First();
    public IServiceProvider Services => Host.Services;

    static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    static string ConnectionString(string database) =>
        $"Host={Setting("POSTGRES_HOST", "127.0.0.1")};Port={Setting("POSTGRES_PORT", "5432")};Database={database};" +
        $"Username={Setting("PG_MICROSERVICE_DB_USER", "melvolin")};Password={Setting("PG_MICROSERVICE_DB_PASS", "melvolin")}";

    public async Task InitializeAsync()
    {
        var stubs = WebApplication.CreateSlimBuilder();
        stubs.WebHost.UseUrls("http://127.0.0.1:0");
        stubs.Services.AddStubs();
        Stubs = stubs.Build();
        Stubs.MapStubs();
        await Stubs.StartAsync();
        Host = new HostBuilder().ConfigureServices(services =>
        {
            services.AddLogging();
            services.AddHttpClient();
            services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["LingoClientUrl"] = StubUrl + "/lingo/",
                ["GoogleTranslationBaseUri"] = StubUrl + "/google/", ["GoogleTranslationApiKey"] = "stub-key"
            }).Build());
            services.AddDbContext<TestDbContext>(o => o.UseNpgsql(ConnectionString(Setting("PG_MICROSERVICE_DB_NAME", "melvolin") + "_tests"), x => x.UseNetTopologySuite()));
            services.AddScoped<BaseDbContext>(f => f.GetRequiredService<TestDbContext>());
            services.AddSingleton<IProjectMetadata>(new ProjectMetadata("Melvolin.Tests", "quartz"));
            services.AddSingleton<IRawSqlService, PostgresRawSqlService>();
            services.AddTransient(typeof(IRepository), typeof(EfRepository));
            services.AddTransient<BackgroundTaskService>();
            services.AddTransient<IBackgroundTaskService, BackgroundTaskService>(f => f.GetService<BackgroundTaskService>());
            services.AddTransient<IActionProcessingService, ActionProcessingService>();
            services.AddTransient<IBackgroundJobService, QuartzBackgroundJobService>();
            services.AddTransient<ActionProcessingJob>();
            services.AddHttpClient();
            services.AddSingleton<IAppSettingProvider, DbAppSettingProvider>();
            services.AddTransient<LingoClientService>();
            services.AddSingleton<GoogleCloudTranslationService>();
            services.AddSingleton<ITranslationService, GoogleCloudTranslationService>(f => f.GetService<GoogleCloudTranslationService>());
            services.AddTransient<LingoSettings>();
            services.AddTransient<LingoTranslationJob>();
            services.AddSingleton(Stubs.Services.GetRequiredService<LingoStore>());
            services.AddMassTransit(x =>
            {
                x.AddConsumers(typeof(LingoStore).Assembly);
                x.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context));
            });
            services.AddSingleton<IJobFactory, GenericJobFactory>();
            services.AddQuartz(q =>
            {
                q.SchedulerName = "Melvolin.Tests";
                q.SchedulerId = "AUTO";
                q.Properties.Add("quartz.serializer.type", "newtonsoft");
                q.UseJobFactory<GenericJobFactory>();
                q.UsePersistentStore(s =>
                {
                    s.UseProperties = true;
                    s.PerformSchemaValidation = true;
                    s.UsePostgres(ConnectionString(Setting("PG_QUARTZ_DB_NAME", "quartz")) + ";Enlist=false");
                    s.UseClustering();
                });
            });
            services.AddQuartzHostedService();
        }).Build();

        await using (var scope = Services.CreateAsyncScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TestDbContext>();
            await context.Database.EnsureDeletedAsync();
            await context.Database.EnsureCreatedAsync();
            context.AppSettings.Add(new AppSetting { Key = "LingoProjectName", Value = "from-database" });
            await context.SaveChangesAsync();
        }
        await (await Services.GetRequiredService<ISchedulerFactory>().GetScheduler()).Clear();
        await Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await Stubs.StopAsync();
    }

    public static async Task<bool> WaitFor(Func<Task<bool>> condition, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (await condition()) return true;
        return false;
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
