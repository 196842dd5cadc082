#nullable disable
namespace Melvolin.Core.Domain.Entities.BucketManager;

/// <summary>
/// A language the lingo service knows, by its ISO 639-1 (or regional) code.
/// </summary>
public class LingoCode
{
    public Guid Id { get; set; }
    public string Alpha2Code { get; set; }
}

/// <summary>
/// A row of the lingo service's translations as a key search answers it.
/// </summary>
public class LingoTranslationResponse
{
    public string InputText { get; set; }
    public int? LingoKey { get; set; }
}

/// <summary>
/// A new translation sent to the lingo service, which stores it under the next lingo key.
/// </summary>
public class LingoTranslationCommon
{
    public Guid Id { get; set; }
    public Guid? LingoIsoCodeId { get; set; }
    public string InputText { get; set; }
    public string TranslationText { get; set; }
    public string LanguageCode { get; set; }
    public ICollection<LingoTranslationConsent> LingoTranslationConsents { get; set; } = new List<LingoTranslationConsent>();
}

/// <summary>
/// Links a translation (by its id) to the consent key of the record that asked for it.
/// </summary>
public class LingoTranslationConsent
{
    public int EntityConsentKey { get; set; }
    public Guid LingoTranslationId { get; set; }
}
