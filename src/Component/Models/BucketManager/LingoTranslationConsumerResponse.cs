#nullable disable
namespace Melvolin.Core.Component.Models.BucketManager;

/// <summary>
/// The lingo service's answer to a LingoTranslationCommon request: the key it stored the translation under.
/// </summary>
public class LingoTranslationConsumerResponse
{
    public bool IsSuccessfullyCompleted { get; set; }
    public int? LingoKey { get; set; }
}
