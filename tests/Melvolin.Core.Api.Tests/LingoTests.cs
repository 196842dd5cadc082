/*
 * Tests the lingo translation job, LingoClientService and the repository against the shared
 * ServiceFixture, whose StubUrl answers the "/google" and "/lingo" routes and whose LingoStore
 * shows what the lingo routes saved. Seed registers phrases, the en and fr codes and one "Hello"
 * translation once for all tests, then reloads this host's language codes. Stored and Load put
 * records in and read them back in fresh scopes. Run enqueues a LingoTranslationJob built from Map
 * and waits on a Quartz job listener for the exception it ended with.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using Melvolin.Core.Api.Services.Clients;
using Melvolin.Core.Api.Services.Schedule.Jobs;
using Melvolin.Core.Api.Stubs;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Models.Google;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Listener;

namespace Melvolin.Core.Api.Tests;

[Collection("service")]
public class LingoTests(ServiceFixture fixture)
{
    /// <summary>
    /// Shared by all instances, since xUnit creates a new class instance for each test.
    /// </summary>
    static readonly HttpClient Http = new();
    /// <summary>
    /// Kept static so the seeding runs once for all tests; ??= takes no lock, which holds only
    /// because the assembly runs tests one at a time.
    /// </summary>
    static Task<(LingoIsoCode en, LingoIsoCode fr, int hello)> seeded;
    LingoStore Store => fixture.Services.GetRequiredService<LingoStore>();

    async Task<T> Post<T>(string path, object body) =>
        await (await Http.PostAsJsonAsync(fixture.StubUrl + path, body)).Content.ReadFromJsonAsync<T>();

    Task<(LingoIsoCode en, LingoIsoCode fr, int hello)> Seed() => seeded ??= SeedOnce();

    async Task<(LingoIsoCode, LingoIsoCode, int)> SeedOnce()
    {
        // German "Hallo" is given a Google phrase but never a lingo code; the second test relies
        // on that.
        foreach (var phrase in new[] { new Phrase("Hello", "en", new() { ["fr"] = "Bonjour" }), new Phrase("Bonjour le monde", "fr", new() { ["en"] = "Hello world" }),
                     new Phrase("Hallo", "de", new() { ["en"] = "Hi" }), new Phrase("Good night", "en", new() { ["fr"] = "Bonne nuit" }) })
            await Http.PostAsJsonAsync(fixture.StubUrl + "/google/phrases", phrase);
        var en = await Post<LingoIsoCode>("/lingo/lingoisocodes", new LingoIsoCode { Alpha2Code = "en" });
        var fr = await Post<LingoIsoCode>("/lingo/lingoisocodes", new LingoIsoCode { Alpha2Code = "fr" });
        // The key of this "Hello" → "Bonjour" translation is what records named "Hello" are
        // expected to receive.
        var hello = await Post<LingoTranslation>("/lingo/lingotranslations", new LingoTranslation { InputText = "Hello", TranslationText = "Bonjour", LingoIsoCodeId = en.Id });
        await using var scope = fixture.Services.CreateAsyncScope(); // the client's codes are process-wide: take this host's
        await scope.ServiceProvider.GetRequiredService<LingoClientService>().GetAllLanguageCodesAsync(forceReload: true);
        return (en, fr, hello.LingoKey);
    }

    async Task<TestNamedRecord> Stored(string name, string title, int? key = null)
    {
        // The same key goes to both the name and the title, so a test can check whether the job
        // left them alone.
        var record = new TestNamedRecord { Id = Guid.NewGuid(), Name = name, Title = title, NameLingoKey = key, TitleLingoKey = key };
        await using var scope = fixture.Services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<TestDbContext>();
        db.Add(record);
        await db.SaveChangesAsync();
        return record;
    }

    async Task<TestNamedRecord> Load(Guid id)
    {
        await using var scope = fixture.Services.CreateAsyncScope();
        // A new scope and AsNoTracking make the read come from the database, not from an entity
        // cached in a context.
        return await scope.ServiceProvider.GetRequiredService<TestDbContext>().NamedRecords.AsNoTracking().SingleAsync(r => r.Id == id);
    }

    /// <summary>The job's map as EntityBaseController.TranslateEntity builds it.</summary>
    async Task<Dictionary<string, object>> Map(MainBaseEntity entity) => new()
    {
        ["Entity"] = await entity.CopyProperties<MainBaseEntityModel>().SerializeAsync(isdeep: true),
        ["EntityType"] = typeof(TestNamedRecord).AssemblyQualifiedNameWithNoVersion(),
        ["Project"] = fixture.Services.GetRequiredService<LingoSettings>().LingoProjectName
    };

    /// <summary>Runs the job; answers the exception it ended with, or null.</summary>
    async Task<Exception> Run(Dictionary<string, object> map)
    {
        // A unique job key lets the listener below match this run only.
        var key = "lingo-" + Guid.NewGuid();
        // Continuations run off Quartz's thread instead of inline inside the listener call.
        var done = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        var scheduler = await fixture.Services.GetRequiredService<ISchedulerFactory>().GetScheduler("Melvolin.Tests");
        // The listener is added before the job is enqueued, so a job that ends quickly cannot be
        // missed.
        scheduler.ListenerManager.AddJobListener(new Listener(done), KeyMatcher<JobKey>.KeyEquals(new JobKey(key)));
        await fixture.Services.GetRequiredService<IBackgroundJobService>().EnqueueJob<LingoTranslationJob>(map, key);
        // Fails with a TimeoutException if the job never reports within 30 seconds.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    class Listener(TaskCompletionSource<Exception> done) : JobListenerSupport
    {
        /// <summary>
        /// A fresh name for each listener keeps those added by earlier runs from clashing by name.
        /// </summary>
        public override string Name { get; } = Guid.NewGuid().ToString();
        /// <summary>
        /// GetBaseException unwraps Quartz's JobExecutionException, so tests see the error the job
        /// itself threw; TrySetResult ignores any second report.
        /// </summary>
        public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException exception, CancellationToken token = default) =>
            Task.FromResult(done.TrySetResult(exception?.GetBaseException()));
    }

    [Fact]
    public async Task LingoTranslationJob_gives_known_and_new_names_their_keys_and_saves_the_record()
    {
        var (_, fr, hello) = await Seed();
        var known = await Stored("Hello", "Hello");
        var unknown = await Stored("Bonjour le monde", "Hello");
        // The project name comes from LingoSettings, which in this fixture holds "from-database".
        Assert.Equal("from-database", (await Map(known))["Project"]);

        Assert.Null(await Run(await Map(known)));
        Assert.Null(await Run(await Map(unknown)));

        known = await Load(known.Id);
        Assert.Equal((hello, hello), (known.NameLingoKey, known.TitleLingoKey));
        var created = Store.Translations.Single(t => t.InputText == "Bonjour le monde");
        // The new translation takes Google's "Hello world", the fr code of its source text, and
        // exactly one consent row pointing back to it.
        Assert.Equal(("Hello world", fr.Id, created.Id), (created.TranslationText, created.LingoIsoCodeId, created.LingoTranslationConsents.Single().LingoTranslationId));
        unknown = await Load(unknown.Id);
        // Only the unknown name gets the new key; its title "Hello" still maps to the seeded key.
        Assert.Equal((created.LingoKey, hello), (unknown.NameLingoKey, unknown.TitleLingoKey));
    }

    [Fact]
    public async Task LingoTranslationJob_ends_without_id_or_record_keeps_keys_it_cannot_get_and_needs_its_map()
    {
        await Seed();
        var count = Store.Translations.Count();
        // A record with no id, or an id not in the database, ends without error and adds no
        // translation.
        Assert.Null(await Run(await Map(new MainBaseEntity { Name = "Hello" })));
        Assert.Null(await Run(await Map(new MainBaseEntity { Id = Guid.NewGuid(), Name = "Hello" })));
        Assert.Equal(count, Store.Translations.Count());

        // German is unknown to the lingo service: its consumer refuses the new key.
        var record = await Stored("Hallo", "Hallo", 7);
        Assert.Null(await Run(await Map(new MainBaseEntity { Id = record.Id, Name = "Hallo", Title = "Hallo" })));
        record = await Load(record.Id);
        // Because the lingo side refuses the German key, the existing key 7 stays on both fields.
        Assert.Equal((7, 7), (record.NameLingoKey, record.TitleLingoKey));

        var map = await Map(record);
        map["Project"] = "";
        // An empty project name ends the job with an ArgumentException, while a missing "Project"
        // entry ends it with a KeyNotFoundException.
        Assert.IsType<ArgumentException>(await Run(map));
        map.Remove("Project");
        Assert.IsType<KeyNotFoundException>(await Run(map));
    }

    [Fact]
    public async Task Repository_Update_of_a_tracked_record_saves_its_changes_over_another_scopes()
    {
        var record = await Stored("Hello", "Hello");
        await using var scope = fixture.Services.CreateAsyncScope();
        var repository = scope.ServiceProvider.GetRequiredService<IRepository>();
        Expression<Func<TestNamedRecord, bool>> byId = r => r.Id == record.Id;
        var tracked = (TestNamedRecord)repository.FindBy(byId, track: true);
        await using (var other = fixture.Services.CreateAsyncScope())
            await other.ServiceProvider.GetRequiredService<TestDbContext>().NamedRecords.Where(r => r.Id == record.Id).ExecuteUpdateAsync(s => s.SetProperty(r => r.Title, "Good night"));
        tracked.NameLingoKey = 3;
        repository.Update(tracked);
        await repository.SaveChangesAsync();
        record = await Load(record.Id);
        // The saved row keeps the other scope's title, so Update writes only the changed key, not
        // every column.
        Assert.Equal(("Good night", 3), (record.Title, record.NameLingoKey));
    }

    [Fact]
    public async Task LingoClientService_matches_codes_ignoring_case_reloads_them_and_finds_keys()
    {
        var (en, fr, _) = await Seed();
        await using var scope = fixture.Services.CreateAsyncScope();
        var client = scope.ServiceProvider.GetRequiredService<LingoClientService>();
        // "FR" finds the code stored as "fr".
        Assert.Equal(fr.Id, (await client.GetLanguageCodeAsync("FR")).Id);
        var zh = await Post<LingoIsoCode>("/lingo/lingoisocodes", new LingoIsoCode { Alpha2Code = "zh-CN" });
        // A code added after loading is found only with forceReload.
        Assert.Equal(zh.Id, (await client.GetLanguageCodeAsync("ZH-cn", forceReload: true)).Id);
        var pt = await Post<LingoIsoCode>("/lingo/lingoisocodes", new LingoIsoCode { Alpha2Code = "pt" });
        Assert.Contains(await client.GetAllLanguageCodesAsync(forceReload: true), c => c.Id == pt.Id);

        var cat = await Post<LingoTranslation>("/lingo/lingotranslations", new LingoTranslation { InputText = "Chat", TranslationText = "Cat", LingoIsoCodeId = fr.Id });
        var talk = await Post<LingoTranslation>("/lingo/lingotranslations", new LingoTranslation { InputText = "Chat", TranslationText = "Talk", LingoIsoCodeId = en.Id });
        // With no language given, both "Chat" entries match, one per language; they are sorted
        // before comparing.
        Assert.Equal([cat.LingoKey, talk.LingoKey], (await client.FindAllLingoKeysAsync("p", "Chat", null)).Select(k => k.LingoKey!.Value).Order());
        Assert.Equal(talk.LingoKey, (await client.FindLingoKeyAsync("p", "Chat", "EN")).LingoKey);
        // searchInTranslation matches on the translated text "Cat" instead of the input text.
        Assert.Equal(cat.LingoKey, (await client.FindLingoKeyAsync("p", "Cat", "fr", searchInTranslation: true)).LingoKey);
    }

    [Fact]
    public async Task SetLingoKeyAsync_sets_missing_keys_creating_one_for_an_unknown_name()
    {
        var (_, _, hello) = await Seed();
        await using var scope = fixture.Services.CreateAsyncScope();
        var client = scope.ServiceProvider.GetRequiredService<LingoClientService>();

        var keyed = await client.SetLingoKeyAsync(new MainBaseEntity { Name = "Bonjour le monde", NameLingoKey = 99, Title = "Hello" }, "p", "fr", "en");
        // A key already set (99) is kept; only the missing title key is filled with the seeded
        // "Hello" key.
        Assert.Equal((99, hello), (keyed.NameLingoKey, keyed.TitleLingoKey));

        var created = await client.SetLingoKeyAsync(new MainBaseEntity { Name = "Good night" }, "p", "fr", "en");
        var stored = Store.Translations.Single(t => t.InputText == "Good night");
        // An unknown name creates a translation from the Google phrase and puts its new key on the
        // entity.
        Assert.Equal(("Bonne nuit", stored.LingoKey), (stored.TranslationText, created.NameLingoKey));

        // A null entity or a null project name throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => client.SetLingoKeyAsync(null, "p", "fr", "en"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => client.SetLingoKeyAsync(new MainBaseEntity(), null, "fr", "en"));
    }
}
