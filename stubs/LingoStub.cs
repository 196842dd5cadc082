// Stands in for the lingo (translation key) service at the setting LingoClientUrl: its lingoisocodes and lingotranslations lists and its LingoTranslationCommon consumer.
using MassTransit;
using Melvolin.Core.Component.Models.BucketManager;
using Melvolin.Core.Domain.Entities.BucketManager;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.OData.Query;
using Microsoft.AspNetCore.OData.Query.Wrapper;
using Microsoft.AspNetCore.Routing;

namespace Melvolin.Core.Api.Stubs;

public class LingoIsoCode
{
    public Guid Id { get; set; }
    public string Alpha2Code { get; set; }
    public string Name { get; set; }
}

public class LingoTranslation
{
    public Guid Id { get; set; }
    public int LingoKey { get; set; }
    public string InputText { get; set; }
    public string TranslationText { get; set; }
    public Guid? LingoIsoCodeId { get; set; }
    public string LanguageCode { get; set; }
    public ICollection<LingoTranslationConsent> LingoTranslationConsents { get; set; } = [];
}

/// <summary>
/// The service's two lists; each new translation is stored under the next lingo key.
/// </summary>
public class LingoStore
{
    private readonly List<LingoIsoCode> _codes = [];
    private readonly List<LingoTranslation> _translations = [];

    public IQueryable<LingoIsoCode> Codes { get { lock (_codes) return _codes.ToList().AsQueryable(); } }
    public IQueryable<LingoTranslation> Translations { get { lock (_translations) return _translations.ToList().AsQueryable(); } }

    public LingoIsoCode Add(LingoIsoCode code)
    {
        if (code.Id == Guid.Empty) code.Id = Guid.NewGuid();
        lock (_codes) _codes.Add(code);
        return code;
    }

    public LingoTranslation Add(LingoTranslation translation)
    {
        if (translation.Id == Guid.Empty) translation.Id = Guid.NewGuid();
        lock (_translations)
        {
            translation.LingoKey = _translations.Count == 0 ? 1 : _translations.Max(t => t.LingoKey) + 1;
            _translations.Add(translation);
        }
        return translation;
    }

    internal static void Map(IEndpointRouteBuilder app)
    {
        var lingo = app.MapGroup("lingo");
        lingo.MapGet("lingoisocodes", (ODataQueryOptions<LingoIsoCode> query, LingoStore store) => Plain(query.ApplyTo(store.Codes)));
        lingo.MapPost("lingoisocodes", (LingoIsoCode code, LingoStore store) => store.Add(code));
        lingo.MapGet("lingotranslations", (ODataQueryOptions<LingoTranslation> query, LingoStore store) => Plain(query.ApplyTo(store.Translations)));
        lingo.MapPost("lingotranslations", (LingoTranslation translation, LingoStore store) => store.Add(translation));
    }

    /// <summary>
    /// The rows as a plain JSON array; rows cut down by $select become dictionaries of the selected columns.
    /// </summary>
    private static List<object> Plain(IQueryable rows) =>
        rows.Cast<object>().AsEnumerable().Select(row => row is ISelectExpandWrapper wrapper ? wrapper.ToDictionary() : row).ToList();
}

/// <summary>
/// Stores the requested translation under the next lingo key and answers the key; a translation
/// whose language the service does not know is refused.
/// </summary>
public class LingoTranslationConsumer(LingoStore store) : IConsumer<LingoTranslationCommon>
{
    public Task Consume(ConsumeContext<LingoTranslationCommon> context)
    {
        var message = context.Message;
        if (message.LingoIsoCodeId == null || !store.Codes.Any(c => c.Id == message.LingoIsoCodeId))
            return context.RespondAsync(new LingoTranslationConsumerResponse { IsSuccessfullyCompleted = false });
        var stored = store.Add(new LingoTranslation
        {
            Id = message.Id,
            InputText = message.InputText,
            TranslationText = message.TranslationText,
            LingoIsoCodeId = message.LingoIsoCodeId,
            LanguageCode = message.LanguageCode,
            LingoTranslationConsents = message.LingoTranslationConsents
        });
        return context.RespondAsync(new LingoTranslationConsumerResponse { IsSuccessfullyCompleted = true, LingoKey = stored.LingoKey });
    }
}
