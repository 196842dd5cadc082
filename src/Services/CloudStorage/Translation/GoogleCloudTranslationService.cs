#nullable disable
using Google.Cloud.Translation.V2;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Services.Google;

namespace Melvolin.Core.Api.Services.CloudStorage.Translation;

/// <summary>
/// Detects and translates text with Google Cloud Translation v2. The API key and base URI are the
/// settings GoogleTranslationApiKey and GoogleTranslationBaseUri; without a base URI the client's
/// default address is used.
/// </summary>
public class GoogleCloudTranslationService(IAppSettingProvider settings) : ITranslationService
{
    private readonly TranslationClient _client = new TranslationClientBuilder
    {
        ApiKey = settings["GoogleTranslationApiKey"],
        BaseUri = settings["GoogleTranslationBaseUri"]
    }.Build();

    public async Task<string> TranslateTextAsync(string project, string text, string targetLanguageCode, string sourceLanguageCode = null) =>
        (await _client.TranslateTextAsync(text, targetLanguageCode, sourceLanguageCode)).TranslatedText;

    public async Task<IEnumerable<DetectedLanguage>> DetectLanguageAsync(string project, string text)
    {
        var detection = await _client.DetectLanguageAsync(text);
        return [new DetectedLanguage { LanguageCode = detection.Language, Confidence = detection.Confidence }];
    }
}
