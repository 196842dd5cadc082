/*
 * Builds one shared host for the "service" test collection: a slim web app serving the stubs on a
 * free local port, then a generic host wired through the Melvolin startup extensions against local
 * PostgreSQL, with every external URL pointed at the stubs. The order of startup matters. The
 * stubs start first because their bound URL and their LingoStore feed the host. The test database
 * is deleted and the Quartz store cleared before the host starts, and an AppSetting row is seeded
 * only after it starts. WaitFor is the polling helper the tests use to wait for background work.
 */
using MassTransit;
using Melvolin.Core.Api.Startup;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;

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

/// <summary>
/// Has no members of its own, so its table is shaped only by MainBaseEntity.
/// </summary>
public class TestNamedRecord : MainBaseEntity;

/// <summary>
/// Passed to AddDefaultDbContext below as the context type to register.
/// </summary>
public class TestDbContext(DbContextOptions<TestDbContext> options) : BaseDbContext(options)
{
    public DbSet<TestRecord> Records { get; set; }
    public DbSet<TestNamedRecord> NamedRecords { get; set; }
}

/// <summary>
/// One host for the service tests, on the local PostgreSQL (scripts/postgres.sh), wired through CoreStartup.
/// </summary>
public class ServiceFixture : IAsyncLifetime
{
    public IHost Host { get; private set; }
    /// <summary>The stand-ins of stubs/ on a free port.</summary>
    public WebApplication Stubs { get; private set; }
    /// <summary>
    /// Read only after StartAsync, when the address holds the port the OS actually bound.
    /// </summary>
    public string StubUrl => Stubs.Urls.First();
    public IServiceProvider Services => Host.Services;

    /// <summary>
    /// An environment variable wins over the fallback, so a different machine can point the tests
    /// elsewhere without code changes.
    /// </summary>
    static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// The same credentials serve both the service database and the Quartz database below.
    /// </summary>
    static readonly string User = Setting("PG_MICROSERVICE_DB_USER", "melvolin"), Password = Setting("PG_MICROSERVICE_DB_PASS", "melvolin");

    public async Task InitializeAsync()
    {
        var stubs = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, so parallel runs on one machine do not collide.
        stubs.WebHost.UseUrls("http://127.0.0.1:0");
        stubs.Services.AddStubs();
        Stubs = stubs.Build();
        Stubs.MapStubs();
        await Stubs.StartAsync();
        var settings = new Dictionary<string, string>
        {
            ["POSTGRES_HOST"] = Setting("POSTGRES_HOST", "127.0.0.1"), ["POSTGRES_PORT"] = Setting("POSTGRES_PORT", "5432"),
            ["PG_MICROSERVICE_DB_NAME"] = Setting("PG_MICROSERVICE_DB_NAME", "melvolin") + "_tests",
            ["PG_MICROSERVICE_DB_USER"] = User, ["PG_MICROSERVICE_DB_PASS"] = Password,
            ["PG_QUARTZ_DB_USER"] = User, ["PG_QUARTZ_DB_PASS"] = Password,
            ["ApiURLs:StateManagement"] = StubUrl + "/statem/",
            ["LingoClientUrl"] = StubUrl + "/lingo/",
            ["GoogleTranslationBaseUri"] = StubUrl + "/google/", ["GoogleTranslationApiKey"] = "stub-key"
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        Host = new HostBuilder().ConfigureServices(services =>
        {
            services.AddLogging();
            services.AddSingleton<IConfiguration>(configuration);
            // With the default Quartz database off, the custom name is used; StartupTests shows it
            // becoming QuartzDbName.
            services.MelvolinAddCommonServices(configuration, "Melvolin.Tests", useSwagger: false, useDefaultQuartzDb: false,
                customQuartzDbName: Setting("PG_QUARTZ_DB_NAME", "quartz"));
            services.AddDefaultDbContext(configuration, typeof(TestDbContext));
            services.MelvolinAddBackgroundServices();
            services.MelvolinAddQuartzJobs();
            // The host reuses the stubs' LingoStore instance, so its consumers and the stub
            // endpoints share one set of data.
            services.AddSingleton(Stubs.Services.GetRequiredService<LingoStore>());
            services.AddMassTransit(x =>
            {
                // Consumers come from the stubs' assembly and run on the in-memory transport, so
                // no broker is needed.
                x.AddConsumers(typeof(LingoStore).Assembly);
                x.UsingInMemory((context, cfg) => cfg.ConfigureEndpoints(context));
            });
        }).Build();

        await using (var scope = Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<TestDbContext>().Database.EnsureDeletedAsync();
        // Clear removes all jobs, triggers and calendars from the store, so persisted jobs from an
        // earlier run cannot fire during this one.
        await (await Services.GetRequiredService<ISchedulerFactory>().GetScheduler()).Clear();
        await Host.StartAsync();
        await using (var scope = Services.CreateAsyncScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<TestDbContext>();
            // Seeded after the host starts; "from-database" lets tests tell a stored setting apart
            // from configuration.
            context.AppSettings.Add(new AppSetting { Key = "LingoProjectName", Value = "from-database" });
            await context.SaveChangesAsync();
        }
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        // Quartz keeps its log provider in static state; resetting it stops it pointing at the
        // disposed host's logging.
        Quartz.Logging.LogProvider.SetCurrentLogProvider(null);
        await Stubs.StopAsync();
    }

    public static async Task<bool> WaitFor(Func<Task<bool>> condition, int seconds = 30)
    {
        // Checks at once, then every 200 ms until the deadline; with the 30 s default that is
        // about 150 checks before it gives false.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
            if (await condition()) return true;
        return false;
    }
}

/// <summary>
/// One ServiceFixture instance is shared by every test class in this collection, and xUnit runs
/// those classes one after another rather than in parallel.
/// </summary>
[CollectionDefinition("service")]
public class ServiceHostCollection : ICollectionFixture<ServiceFixture>;
