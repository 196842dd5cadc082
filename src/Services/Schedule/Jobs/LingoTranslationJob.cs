using MassTransit;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Melvolin.Core.Api.Services.Clients;
using Melvolin.Core.Api.Services.CloudStorage.Translation;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Common.Services;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.BucketManager;
using Melvolin.Core.Domain.Services.Google;
using static Melvolin.Core.Common.Constants.Validate;

namespace Melvolin.Core.Api.Services.Schedule.Jobs;

/// <summary>
/// Gives an entity's Name and Title lingo keys, finding an existing key or requesting a new one,
/// then saves the entity.
/// </summary>
public class LingoTranslationJob(IServiceScopeFactory scopeFactory) : IJob
{
    // Repository instance for database operations
    private IRepository repository;
    // Factory for creating service scopes
    private IServiceScopeFactory _scopeFactory = scopeFactory;
    // Client service for interacting with Lingo
    private LingoClientService _lingoClient;
    // Service for translation operations
    private ITranslationService _translationService;
    // Logger for logging information
    private ILogger<LingoTranslationJob> _logger;
    // Request client for sending LingoTranslationCommon requests
    private IRequestClient<LingoTranslationCommon> _requestClient;
    // Class name constant for logging
    const string ClassName = nameof(LingoTranslationJob);
    // Base language code constant
    const string BaseLanguageCode = "en";
    // Conversion language code constant
    const string ConversionLanguageCode = "fr";
    // Executes the job
    public async Task Execute(IJobExecutionContext context)
    {
        // Create a new scope
        using var scope = _scopeFactory.CreateScope();
        // Get the Lingo client service
        _lingoClient = scope.ServiceProvider.GetService<LingoClientService>();
        // Get the translation service
        _translationService = scope.ServiceProvider.GetService<GoogleCloudTranslationService>();
        // Get the logger
        _logger = scope.ServiceProvider.GetService<ILogger<LingoTranslationJob>>();
        // Get the request client
        _requestClient = scope.ServiceProvider.GetService<IRequestClient<LingoTranslationCommon>>();

        // Get the Repository service
        repository = scope.ServiceProvider.GetService<IRepository>();

        _logger.LogTrace($"{nameof(LingoTranslationJob)} execution started.");

        // Get the input parameters.
        string jsonObject = context.JobDetail.JobDataMap.GetString("Entity").ThrowIfNullOrEmpty("Entity");
        // All three map entries are required; a missing or empty one throws before any work is
        // done.
        string entityTypeName = context.JobDetail.JobDataMap.GetString("EntityType").ThrowIfNullOrEmpty("EntityType");
        string project = context.JobDetail.JobDataMap.GetString("Project").ThrowIfNullOrEmpty("Project");

        // Deserialize the input to an object.
        var obj = jsonObject.Deserialize<MainBaseEntityModel>(throwException: true);
        // Get the entity type.
        var entityType = Type.GetType(entityTypeName.ThrowIfNullOrEmpty("type"));
        // An empty id ends the run without error, so the trigger is not retried.
        if (obj.Id == Guid.Empty)
        {
            _logger.LogTrace($"{nameof(LingoTranslationJob)}: The {nameof(MainBaseEntity.Id)} property is required");
            return;
        }

        // Retrieve the entity to update.
        var mainEntity = GetEntity(obj.Id, entityType);
        // The entity is reloaded with tracking on, so the key changes below are written back by
        // Update and SaveChangesAsync.
        if (mainEntity == default)
        {
            _logger.LogInformation($"{ClassName}: The record is not found for id:{obj.Id} with entity type: {entityType}");
            return;
        }

        // Find the lingo key based on the entity's Name.
        if (obj.NameLingoKey is null or 0
            && !String.IsNullOrEmpty(obj.Name))
        {
            var keyResult = await FindLingoKey(project, obj.Name, obj, entityType);

            // Update the entity's lingo key.
            if (keyResult.result)
            {
                // Null or 0 both count as no key, so only unassigned names are looked up.
                mainEntity.NameLingoKey = keyResult.lingoKey;

                // When the Name and Title are equal, the Title shares the same Lingo Key.
                if (mainEntity.Name == mainEntity.Title)
                    mainEntity.TitleLingoKey = keyResult.lingoKey;
            }
        }

        // Determine what to do when the Title differs and has no lingo key.
        if (mainEntity.Name != mainEntity.Title 
            && obj.TitleLingoKey is null or 0)
        {
            // Determine what to do when the Title is not empty.
            if (!string.IsNullOrEmpty(obj.Title))
            {
                // Find lingo key based on an entity's Title.
                var keyResult = await FindLingoKey(project, obj.Title, obj, entityType);

                // Update the entity's title lingo key.
                if (keyResult.result)
                {
                    mainEntity.TitleLingoKey = keyResult.lingoKey;
                }
            }
        }

        // Update leaves the tracked record to its change tracking: only the keys set above are written.
        repository.Update(mainEntity);
        await repository.SaveChangesAsync();

        _logger.LogInformation($"{ClassName}: Lingo keys are updated for id:{mainEntity.Id} with entity type: {entityType}");

        _logger.LogTrace($"{nameof(LingoTranslationJob)}: execution completed.");
    }

    /// <summary>
    /// Asynchronously finds the Lingo key for the given parameters by detecting the language of the input text, 
    /// translating the text if necessary, and using the translated text to find the Lingo key. 
    /// If the Lingo key is not found, creates a new Lingo translation and sends it for processing.
    /// </summary>
    /// <param name="project">The project associated with the translation.</param>
    /// <param name="inputText">The input text for which the Lingo key is to be found.</param>
    /// <param name="obj">The main base entity model.</param>
    /// <param name="entityType">The type of the entity.</param>
    /// <returns>A tuple containing a boolean indicating if the Lingo key was found or created, and the Lingo key itself.</returns>
    private async Task<(bool result, int? lingoKey)> FindLingoKey(string project, string inputText, MainBaseEntityModel obj, Type entityType)
    {
        // Step 1: Initialize the lingo key
        int? lingoKey = default;

        // Step 2: Detect the language of the input text
        var detectedLanguages = await _translationService.DetectLanguageAsync(project, inputText);
        // MaxBy throws on an empty detection result, and only the most confident language is used.
        var code = detectedLanguages.MaxBy(f => f.Confidence).LanguageCode;

        // Step 3: Attempt to find the Lingo key for the detected language
        var lingoTranslation = await _lingoClient.FindLingoKeyAsync(project, inputText, code, false);

        // Step 4: If the Lingo key is not found, check if business rule needs to convert the language
        if (lingoTranslation == default)
        {
            // Step 4: Translate the input text if its source language is the same as the compared language.
            string newTranslationText;
            // Text already in the base language is round-tripped through the conversion language,
            // giving a reworded base-language text to search with.
            if (code == BaseLanguageCode)
            {
                // Step 1: Convert the input text to the target language.
                newTranslationText = await _translationService.TranslateTextAsync(project, inputText, ConversionLanguageCode, BaseLanguageCode);

                // Step 2: Convert the new input text to base translation.
                if (!string.IsNullOrEmpty(newTranslationText))
                    newTranslationText = await _translationService.TranslateTextAsync(project, newTranslationText, BaseLanguageCode, ConversionLanguageCode);
            }
            else
            {
                // Other languages are translated into the base language before the second search.
                newTranslationText = await _translationService.TranslateTextAsync(project, inputText, BaseLanguageCode, code);
            }

            // Step 5: Search again for the lingo key with the translated text
            lingoTranslation = await _lingoClient.FindLingoKeyAsync(project, newTranslationText, code, true);

            // Step 6: If still not found, create a new Lingo translation and send it for processing
            if (lingoTranslation == default)
            {
                // The new translation's language is the detected one, with both original and
                // translated text, and the consent links the entity's consent key to the new
                // translation's id.
                var lingoTranslationCommon = await CreateLingoTranslation(code);
                lingoTranslationCommon.InputText = inputText;
                lingoTranslationCommon.TranslationText = newTranslationText;
                lingoTranslationCommon.LingoTranslationConsents.Add(new LingoTranslationConsent
                {
                    EntityConsentKey = obj.ConsentKey,
                    LingoTranslationId = lingoTranslationCommon.Id,
                });
                // Send the LingoTranslationCommon object as request and wait for the consumer to respond.
                var response = await _requestClient.GetResponse<Component.Models.BucketManager.LingoTranslationConsumerResponse>(lingoTranslationCommon);
                // A failed consumer response leaves lingoKey null, and the result false.
                if (response.Message.IsSuccessfullyCompleted)
                {
                    lingoKey = response.Message.LingoKey;
                }

            }
        }
        else
        {
            lingoKey = lingoTranslation.LingoKey;
        }

        // True only when a key was found or created.
        return (lingoKey != null, lingoKey);
    }

    /// <summary>
    /// Creates a new LingoTranslationCommon object.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task<LingoTranslationCommon> CreateLingoTranslation(string targetLanguageCode)
    {
        // An unknown code yields a null language id rather than an error.
        var languageId = (await _lingoClient.GetLanguageCodeAsync(targetLanguageCode))?.Id;

        return new LingoTranslationCommon
        {
            Id = NewId.NextSequentialGuid(),
            LanguageCode = targetLanguageCode,
            LingoIsoCodeId = languageId,
        };
    }

    private IMainBaseEntity GetEntity(Guid value, Type entityType, bool track = true)
    {
        // Filters on the Id column by its string value, so only one record can match.
        List<FilterColumn> filters = new(1) { new FilterColumn { Name = "Id", Type = typeof(Guid).FullName, Value = value.ToString() } };
        return (IMainBaseEntity)repository.FindBy(IFilterBuilder.GetPredicate(filters, entityType), track);
    }
}
