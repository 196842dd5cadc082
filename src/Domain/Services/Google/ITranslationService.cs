/*
 * Defines text translation and language detection. GoogleCloudTranslationService implements it,
 * ignores the project argument and returns a single detection.
 */
#nullable disable
namespace Melvolin.Core.Domain.Services.Google;

public interface ITranslationService
{
    Task<string> TranslateTextAsync(string project, string text, string targetLanguageCode, string sourceLanguageCode = null);
    Task<IEnumerable<DetectedLanguage>> DetectLanguageAsync(string project, string text);
}

public class DetectedLanguage
{
    public string LanguageCode { get; set; }
    public float Confidence { get; set; }
}
