/*
 * Tests the startup wiring, both through the example host fixtures of the "example" collection and
 * through bare containers built straight from in-memory settings. They check that the running
 * example serves its API, uses a clustered persistent Quartz store and documents its operations
 * with bearer security and a $filter parameter. They also check that project metadata, the named
 * statem client and messaging options are read from settings, and that the security guard setting
 * controls whether requests must carry a valid token. Configured lets one registration extension
 * be tested without a whole host.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Json.Nodes;
using Melvolin.Core.Api.Startup;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Quartz;

namespace Melvolin.Core.Api.Tests;

[Collection("example")]
public class StartupTests(ExampleHost host) : IClassFixture<ExampleHost>
{
    readonly HttpClient client = host.Client();

    [Fact]
    public async Task The_service_starts_on_its_tables_and_the_clustered_job_store_and_documents_its_operations()
    {
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Notes")).StatusCode);

        var scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler("Melvolin.Example");
        var meta = await scheduler.GetMetaData();
        // All three must hold: started, clustered and persistent.
        Assert.True(scheduler.IsStarted && meta.JobStoreClustered && meta.JobStoreSupportsPersistence);

        // A missing node on this path makes the next indexer throw, which also fails the test.
        var list = JsonNode.Parse(await client.GetStringAsync("swagger/v1/swagger.json"))["paths"]["/api/Notes"]["get"];
        Assert.NotNull(list["security"][0]["bearer"]);
        Assert.Contains(list["parameters"].AsArray(), p => (string)p["name"] == "$filter");
    }

    [Fact]
    public void Metadata_statem_client_and_messaging_options_come_from_settings()
    {
        var metadata = host.Services.GetRequiredService<IProjectMetadata>();
        // Falls back to "quartz" when PG_QUARTZ_DB_NAME is unset, the same fallback the service
        // fixture uses.
        Assert.Equal(("Melvolin.Example", Environment.GetEnvironmentVariable("PG_QUARTZ_DB_NAME") ?? "quartz"), (metadata.Name, metadata.QuartzDbName));
        Assert.Equal(new Uri(host.Url + "/statem/"), host.Services.GetRequiredService<IHttpClientFactory>().CreateClient("statem").BaseAddress);
        var email = host.Services.GetRequiredService<IOptions<EMAIL_OPTIONS>>().Value;
        Assert.Equal((465, true), (email.PORT, email.ENABLE_SSL));
    }

    /// <summary>
    /// Registers the configuration as a singleton before configure runs, then builds a fresh
    /// provider, so calls never share state.
    /// </summary>
    static IServiceProvider Configured(Dictionary<string, string> settings, Action<IServiceCollection, IConfiguration> configure)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration);
        configure(services, configuration);
        return services.BuildServiceProvider();
    }

    [Fact]
    public void Messaging_options_read_flat_keys_or_a_section()
    {
        // The unprefixed API_KEY and PORT keys must be ignored: the prefixed values "sms-key" and
        // 587 are expected to win.
        var flat = Configured(new() { ["SMS_OPTIONS_API_KEY"] = "sms-key", ["EMAIL_OPTIONS_PORT"] = "587", ["API_KEY"] = "other", ["PORT"] = "25", ["EMAIL_OPTIONS_ENABLE_SSL"] = "false" },
            (s, c) => s.RegisterMessagingServices(c));
        Assert.Equal("sms-key", flat.GetRequiredService<IOptions<SMS_OPTIONS>>().Value.API_KEY);
        Assert.Equal((587, false), (flat.GetRequiredService<IOptions<EMAIL_OPTIONS>>().Value.PORT, flat.GetRequiredService<IOptions<EMAIL_OPTIONS>>().Value.ENABLE_SSL));

        // The section form uses ':'; with only SERVER given, PORT and ENABLE_SSL keep 465 and
        // true.
        var section = Configured(new() { ["SMS_OPTIONS:API_KEY"] = "section-key", ["EMAIL_OPTIONS:SERVER"] = "smtp.local" },
            (s, c) => s.RegisterMessagingServices(c));
        Assert.Equal("section-key", section.GetRequiredService<IOptions<SMS_OPTIONS>>().Value.API_KEY);
        var email = section.GetRequiredService<IOptions<EMAIL_OPTIONS>>().Value;
        Assert.Equal(("smtp.local", 465, true), (email.SERVER, email.PORT, email.ENABLE_SSL));
    }

    [Fact]
    public void The_quartz_database_is_the_default_the_app_name_or_the_custom_name()
    {
        // Each call builds its own container, with the StateManagement URL as its only setting.
        string QuartzDb(bool useDefault, string custom) => Configured(new() { ["ApiURLs:StateManagement"] = "http://127.0.0.1/" },
            (s, c) => s.MelvolinProjectMetaData("Orders.Api", c, useDefault, custom)).GetRequiredService<IProjectMetadata>().QuartzDbName;
        // With the default on, "quartz" is used and the custom name is ignored.
        Assert.Equal("quartz", QuartzDb(true, "ignored"));
        // With no custom name, "Orders.Api" is lowercased and given a "-quartz" suffix.
        Assert.Equal("orders.api-quartz", QuartzDb(false, null));
        Assert.Equal("custom", QuartzDb(false, "custom"));
    }
}

[Collection("example")]
public class SecurityGuardTests(SecuredExampleHost host) : IClassFixture<SecuredExampleHost>
{
    readonly HttpClient client = host.Client();

    /// <summary>
    /// Uses HMAC-SHA256 over the UTF-8 bytes of the key, with the host's issuer and audience and a
    /// 5-minute expiry, so only the signing key differs between the good and the bad token.
    /// </summary>
    string Token(string signingKey)
    {
        var settings = host.Services.GetRequiredService<IConfiguration>();
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey)), SecurityAlgorithms.HmacSha256);
        return new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(settings["JWT_ISSUER"], settings["JWT_AUDIENCE"],
            [new Claim("name", "tester")], expires: DateTime.UtcNow.AddMinutes(5), signingCredentials: credentials));
    }

    async Task<HttpStatusCode> Get(string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "api/Notes");
        // A null token sends no Authorization header at all.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return (await client.SendAsync(request)).StatusCode;
    }

    [Fact]
    public async Task With_the_guard_on_only_a_token_signed_with_the_api_key_passes()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(null));
        Assert.Equal(HttpStatusCode.OK, await Get(Token(host.Services.GetRequiredService<IConfiguration>()["JWT_API_KEY"])));
        // The wrong key is long enough for HMAC-SHA256 signing, so the 401 comes from signature
        // validation and not from the key's length.
        Assert.Equal(HttpStatusCode.Unauthorized, await Get(Token("another-signing-key-of-32-bytes-or-more")));
        await using var scope = host.Services.CreateAsyncScope();
        // Calling the default challenge on a bare context shows it sets 401 without passing
        // through the request pipeline.
        var context = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        await context.ChallengeAsync();
        Assert.Equal(401, context.Response.StatusCode);
    }
}

public class UnsetGuardExampleHost : ExampleHost
{
    /// <summary>
    /// Copies the base settings and sets SecurityGuard to an empty string, which is not a boolean.
    /// </summary>
    protected override Dictionary<string, string> Settings => new(base.Settings) { ["SecurityGuard"] = "" };
}

[Collection("example")]
public class UnsetGuardTests(UnsetGuardExampleHost host) : IClassFixture<UnsetGuardExampleHost>
{
    /// <summary>
    /// An unreadable guard value leaves the guard on, so a request without a token gets 401.
    /// </summary>
    [Fact]
    public async Task Without_a_boolean_setting_the_guard_is_on() =>
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client().GetAsync("api/Notes")).StatusCode);
}
