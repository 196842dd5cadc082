using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;

// Quartz logs through the logger factory of a host, process-wide: hosts must not overlap, so test
// collections (one host each) run one after another, and each host lets go of it when it stops.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melvolin.Core.Api.Tests;

/// <summary>
/// The example service (example/Program.cs) on a free local port, its stand-ins served by itself,
/// with the databases of this test run.
/// </summary>
public class ExampleHost : WebApplicationFactory<Program>
{
    public readonly string Url;

    public ExampleHost()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        UseKestrel(port);
    }

    protected virtual Dictionary<string, string> Settings => new()
    {
        ["PG_MICROSERVICE_DB_NAME"] = Environment.GetEnvironmentVariable("PG_MICROSERVICE_DB_NAME") ?? "melvolin",
        ["PG_QUARTZ_DB_NAME"] = Environment.GetEnvironmentVariable("PG_QUARTZ_DB_NAME") ?? "quartz",
        ["ApiURLs:StateManagement"] = Url + "/statem/",
        ["LingoClientUrl"] = Url + "/lingo/",
        ["GoogleTranslationBaseUri"] = Url + "/google/"
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        foreach (var setting in Settings) builder.UseSetting(setting.Key, setting.Value);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Quartz.Logging.LogProvider.SetCurrentLogProvider(null);
    }

    /// <summary>
    /// Waits until the service's job store holds no job, so background jobs (a translation saving its
    /// record) are done before a test changes or reads what they touch.
    /// </summary>
    public async Task JobsDone()
    {
        var scheduler = await Services.GetRequiredService<ISchedulerFactory>().GetScheduler("Melvolin.Example");
        Assert.True(await ServiceFixture.WaitFor(async () => (await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup())).Count == 0));
    }

    public HttpClient Client()
    {
        StartServer();
        return new HttpClient { BaseAddress = new Uri(Url) };
    }
}

public class SecuredExampleHost : ExampleHost
{
    protected override Dictionary<string, string> Settings => new(base.Settings) { ["SecurityGuard"] = "true" };
}

[CollectionDefinition("example")]
public class ExampleCollection;
