using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Melvolin.Core.Api.Services.Azure;
using Melvolin.Core.Api.Services.Clients.MelvolinClients;
using Melvolin.Core.Api.Services.CloudStorage;
using Melvolin.Core.Api.Services.CloudStorage.GoogleCloud;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Models;
using Melvolin.Core.Domain.Services.Clients;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Melvolin.Core.Api.Tests;

public record Item(string Name);

[Collection("service")]
public class MelvolinApiClientTests(ServiceFixture fixture)
{
    /// <summary>
    /// Serves endpoints on a free port of 127.0.0.1; the address is in Urls.
    /// </summary>
    public static async Task<WebApplication> Serve(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system choose a free port. After StartAsync the chosen address is in
        // Urls, and the caller disposes the app.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    async Task<(MelvolinApiClientFactory, string)> Project(string url)
    {
        // A unique name keeps this project's row apart from the rows of other tests.
        var name = "project-" + Guid.NewGuid();
        await using var scope = fixture.Services.CreateAsyncScope();
        var context = scope.ServiceProvider.GetRequiredService<TestDbContext>();
        context.MelvolinProjectInformation.Add(new MelvolinProjectInformation { Name = name, BaseUrl = url });
        await context.SaveChangesAsync();
        // Each call makes a new factory, with its dependencies resolved from the fixture's
        // services.
        return (ActivatorUtilities.CreateInstance<MelvolinApiClientFactory>(fixture.Services), name);
    }

    [Fact]
    public async Task A_client_for_a_stored_project_posts_and_reads_at_its_base_url()
    {
        var items = new List<Item>();
        await using var other = await Serve(app =>
        {
            app.MapPost("/Items", (Item item) => items.Add(item));
            app.MapGet("/Items", ([FromQuery(Name = "$filter")] string filter, [FromQuery(Name = "$top")] int? top) =>
                items.Where(i => filter == null || filter == $"Name eq '{i.Name}'").Take(top ?? items.Count));
        });
        var (factory, name) = await Project(other.Urls.First());
        using var client = await factory.GetMelvolinClient(name);

        // EntitySet names the path under the project's base URL, here /Items.
        await client.PostAsync(new Item("a"), new OdataModel { EntitySet = "Items" });
        await client.PostAsync(new Item("b"), new OdataModel { EntitySet = "Items" });
        Assert.Equal([new Item("a"), new Item("b")], await client.GetAllAsync<Item>(new OdataModel { EntitySet = "Items" }));
        Assert.Equal(new Item("b"), await client.GetAsync<Item>(new OdataModel { EntitySet = "Items", Filter = "Name eq 'b'", Top = 1 }));
    }

    [Fact]
    public async Task Projects_are_cached_once_even_on_concurrent_first_calls_and_an_unknown_one_throws()
    {
        // Nothing listens on port 1, yet the calls below succeed, so getting a client makes no
        // request to the project.
        var (factory, name) = await Project("http://127.0.0.1:1");
        await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => factory.GetMelvolinClient(name)));

        // Once the row is deleted, the factory's cached entry is the only place the project can
        // come from, so the next call still succeeds.
        await using (var scope = fixture.Services.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<TestDbContext>().MelvolinProjectInformation.Where(p => p.Name == name).ExecuteDeleteAsync();
        Assert.NotNull(await factory.GetMelvolinClient(name));

        var error = await Assert.ThrowsAsync<Exception>(() => factory.GetMelvolinClient("nowhere"));
        Assert.Equal("Project nowhere is not found in the database. Please add project information in MelvolinProjectInformation table", error.Message);
    }
}

public class AzureUserProfileServiceTests : IAsyncLifetime
{
    WebApplication graph;
    /// <summary>
    /// Environment variables are process-wide, so the old value is kept and put back in
    /// DisposeAsync.
    /// </summary>
    readonly string before = Environment.GetEnvironmentVariable("MICROSOFT_GRAPH_BASE_URL");

    public async Task InitializeAsync()
    {
        graph = await MelvolinApiClientTests.Serve(app => app.MapGraph());
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_BASE_URL", graph.Urls.First());
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("MICROSOFT_GRAPH_BASE_URL", before);
        await graph.DisposeAsync();
    }

    async Task<string> Mail(string token, string mail, string asked)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(graph.Urls.First() + "/graph/users", new GraphUser(token, mail))).EnsureSuccessStatusCode();
        return await new AzureUserProfileService(asked).GetUserEmailAsync();
    }

    [Fact]
    public async Task The_mail_of_the_tokens_profile_is_given() =>
        Assert.Equal("ann@example.org", await Mail("t-ann", "ann@example.org", "t-ann"));

    [Fact]
    public async Task A_refused_token_or_a_profile_without_mail_gives_an_empty_string()
    {
        Assert.Equal("", await Mail("t-bob", "bob@example.org", "t-unknown"));
        Assert.Equal("", await Mail("t-nomail", null, "t-nomail"));
    }
}

public class MelvolinGoogleStorageServiceTests
{
    /// <summary>
    /// File is used both as a configuration key and as an environment variable name.
    /// </summary>
    const string Key = "GOOGLE_TRANSLATION_CREDENTIALS", File = "google-translation-credentials-file.json";

    static string ServiceAccount()
    {
        // A fresh 2048-bit RSA key in PKCS#8 PEM makes a service-account JSON that parses; its
        // other fields are fixed test values.
        using var rsa = RSA.Create(2048);
        return JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["type"] = "service_account", ["project_id"] = "tests", ["private_key_id"] = "k1",
            ["private_key"] = rsa.ExportPkcs8PrivateKeyPem(), ["client_email"] = "tests@tests.iam.gserviceaccount.com",
            ["client_id"] = "1", ["token_uri"] = "https://oauth2.googleapis.com/token"
        });
    }

    /// <summary>
    /// The configuration holds at most one in-memory setting; when there is none, the environment
    /// variable is the test's only source of credentials.
    /// </summary>
    static MelvolinGoogleStorageService Create(string setting = null, string value = null) =>
        new(new TokenHeaderModel(), new ConfigurationBuilder().AddInMemoryCollection(setting == null ? [] : [new(setting, value)]).Build(),
            NullLogger<StorageFactory>.Instance);

    [Fact]
    public void A_service_account_in_GOOGLE_TRANSLATION_CREDENTIALS_gives_a_storage_client() =>
        Assert.NotNull(Create(Key, ServiceAccount()).StorageClient);

    [Fact]
    public void The_other_two_places_are_read_and_no_credentials_throw()
    {
        Assert.NotNull(Create(File, ServiceAccount()).StorageClient);
        var before = Environment.GetEnvironmentVariable(File);
        try
        {
            Environment.SetEnvironmentVariable(File, ServiceAccount());
            Assert.NotNull(Create().StorageClient);
            // With neither a setting nor the variable, the constructor throws; finally puts the
            // variable back.
            Environment.SetEnvironmentVariable(File, null);
            Assert.ThrowsAny<Exception>(() => Create());
        }
        finally { Environment.SetEnvironmentVariable(File, before); }
    }
}
