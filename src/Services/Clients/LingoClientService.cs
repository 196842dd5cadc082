/*
 * Looks up and creates translation keys on a remote translations service through OData-style query
 * strings. Language codes are fetched into a static list that all instances share. The constructor
 * fills that list, and later lookups match Alpha2 codes to ids against it, ignoring case.
 * SetLingoKeyAsync reuses an existing key for an entity's Name or Title when the service finds
 * one. For the Name only, it otherwise translates the text, posts a new translation and takes the
 * key from the response.
 */
using System.Net.Http.Json;
using Melvolin.Core.Common.Constants;
using Melvolin.Core.Domain.Interfaces;
using Melvolin.Core.Domain.Entities.Base;
using Melvolin.Core.Domain.Entities.BucketManager;
using Melvolin.Core.Domain.Services.Google;
using Melvolin.Core.Domain.Enums;
using Melvolin.Core.Common.Extensions;


namespace Melvolin.Core.Api.Services.Clients;

public class LingoClientService : ILingoClientService
{

    private readonly IAppSettingProvider _appSetting;
    private readonly ITranslationService _translationService;
    private readonly HttpClient _client;
    /// <summary>
    /// Static, so every instance reads the same list, and any reload replaces it for all of them.
    /// </summary>
    private static List<LingoCode> _languageCodes;
    private readonly string _url;
    public LingoClientService(IHttpClientFactory factory, IAppSettingProvider appSetting, ITranslationService translationService)
    {
        _appSetting = appSetting;
        _translationService = translationService;
        string url = appSetting["LingoClientUrl"];
        Validate.ThrowIfNull(url, "url");
        _client = factory.CreateClient("LingoClientService");
        _client.BaseAddress = new Uri(url);
        // Blocks on the async fetch, so a failed request surfaces from the constructor. If the
        // shared list is already non-empty, no request is made.
        _languageCodes = GetAllLanguageCodesAsync().Result;
    }
    public void CreateTranslation(IMainBaseEntity entity)
    {
    }
    public Task CreateTranslationAsync()
    {
        return Task.CompletedTask;
    }
    /// <summary>
    /// Returns the cached list whenever it is non-empty unless forceReload is set. An empty
    /// list from the service causes a refetch on the next call.
    /// </summary>
    public async Task<List<LingoCode>> GetAllLanguageCodesAsync(bool forceReload = false)
    {
        if (!forceReload && _languageCodes != null && _languageCodes.Count > 0)
        {
            return _languageCodes;
        }
        // $select limits each returned record to the Id and Alpha2Code the lookups need.
        string params1 = "$select=Id,Alpha2Code";
        string url = $"{_url}lingoisocodes?{params1}";
        _languageCodes = await _client.GetFromJsonAsync<List<LingoCode>>(url);
        return _languageCodes;
    }
    /// <summary>
    /// On the cached path, returns the first entry whose Alpha2Code matches ignoring case ("EN"
    /// matches "en"), or null. A forced or empty-cache call refetches the whole list before
    /// searching.
    /// </summary>
    public async Task<LingoCode> GetLanguageCodeAsync(string languageCode, bool forceReload = false)
    {
        if (!forceReload && _languageCodes != null && _languageCodes.Count > 0)
        {
            return _languageCodes.FirstOrDefault(f => string.Equals(f.Alpha2Code, languageCode, StringComparison.OrdinalIgnoreCase));
        }
        string params1 = "$select=Id,Alpha2Code";
        string url = $"{_url}lingoisocodes?{params1}";
        _languageCodes = await _client.GetFromJsonAsync<List<LingoCode>>(url);
        return _languageCodes.FirstOrDefault(f => string.Equals(f.Alpha2Code, languageCode, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Passes singleRecord false so no $top is added and every matching InputText record comes
    /// back.
    /// </summary>
    public async Task<List<LingoTranslationResponse>> FindAllLingoKeysAsync(string parent, string input, string sourceLanguageCode)
    {
        return await this.GetLingoKeyAsync(parent, input, sourceLanguageCode, false, false);
    }
    /// <summary>
    /// Null when the service returns no list or an empty one.
    /// </summary>
    public async Task<LingoTranslationResponse> FindLingoKeyAsync(string parent, string input, string sourceLanguageCode, bool searchInTranslation = false)
    {
        var result = await this.GetLingoKeyAsync(parent, input, sourceLanguageCode, searchInTranslation);
        return result?.FirstOrDefault();
    }
    private async Task<List<LingoTranslationResponse>> GetLingoKeyAsync(string parent, string input, string sourceLanguageCode, bool searchInTranslation = false, bool singleRecord = true)
    {
        string extraParams = "";
        if (!string.IsNullOrEmpty(sourceLanguageCode))
        {
            // Relies on the list the constructor loaded. An unknown code adds no language filter,
            // so the search spans all languages.
            LingoCode lingoSourceLanguageCode = _languageCodes.FirstOrDefault(f => string.Equals(f.Alpha2Code, sourceLanguageCode, StringComparison.OrdinalIgnoreCase));

            if (lingoSourceLanguageCode != null)
            {
                extraParams = $"and LingoIsoCodeId eq {lingoSourceLanguageCode.Id}";
            }
        }
        var column = searchInTranslation ? "TranslationText" : "InputText";
        // Single quotes are doubled for an OData string literal and then URI-escaped: O'Neil
        // becomes 'O%27%27Neil'. extraParams follows after a space, giving e.g. "... eq 'x' and
        // LingoIsoCodeId eq 5".
        string params1 = $"$filter={column} eq '{Uri.EscapeDataString(input.Replace("'", "''"))}' {extraParams}";
        string params2 = $"$select=InputText, LingoKey";
        string getLingoKeyUrl = $"{_url}lingotranslations?{params1}&{params2}" + (singleRecord ? "&$top=1" : "");
        return await _client.GetFromJsonAsync<List<LingoTranslationResponse>>(getLingoKeyUrl);
    }
    /// <summary>
    /// Fills only keys that are still null. A Title gets a key only when an existing translation
    /// matches; no new one is created for it.
    /// </summary>
    public async Task<IMainBaseEntity> SetLingoKeyAsync(IMainBaseEntity entity, string projectName, string targetLanguageCode, string sourceLanguageCode)
    {
        Validate.ThrowIfNullArgument(entity, nameof(entity));
        Validate.ThrowIfNullArgument(projectName, nameof(projectName));

        if (entity.NameLingoKey == null && !string.IsNullOrEmpty(entity.Name))
        {
            var nameLingoKey = await this.FindLingoKeyAsync(projectName, entity.Name, sourceLanguageCode);
            if (nameLingoKey != null)
            {
                entity.NameLingoKey = nameLingoKey.LingoKey;
            }
            else
            {
                // The Name is translated and sent as a new translation; its answer gives the key.
                var translatedValue = await _translationService.TranslateTextAsync(projectName, entity.Name, targetLanguageCode);
                // An empty translation leaves NameLingoKey null, so a later call tries again.
                if (string.IsNullOrEmpty(translatedValue) == false)
                {
                    var createLingoKey = CreateLingoTranslation(targetLanguageCode);
                    createLingoKey.InputText = entity.Name;
                    createLingoKey.TranslationText = translatedValue;
                    var created = await _client.PostAsJsonAsync($"{_url}lingotranslations", createLingoKey);
                    // The key comes from the translation record returned by the POST.
                    entity.NameLingoKey = (await created.Content.ReadFromJsonAsync<LingoTranslationResponse>()).LingoKey;
                }
            }
        }
        if (entity.TitleLingoKey == null && !string.IsNullOrEmpty(entity.Title))
        {
            var titleLingoKey = await this.FindLingoKeyAsync(projectName, entity.Title, sourceLanguageCode);
            if (titleLingoKey != null)
            {
                entity.TitleLingoKey = titleLingoKey.LingoKey;
            }
        }

        return entity;
    }
    /// <summary>
    /// Builds an unsaved translation with a new sequential id. The caller fills in the input and
    /// translation text.
    /// </summary>
    private LingoTranslationCommon CreateLingoTranslation(string targetLanguageCode)
    {
        // An unmatched code leaves LingoIsoCodeId unset.
        var languageCode = _languageCodes.FirstOrDefault(f => string.Equals(f.Alpha2Code, targetLanguageCode, StringComparison.OrdinalIgnoreCase));

        var result = new LingoTranslationCommon
        {
            Id = MassTransit.NewId.NextSequentialGuid(),
        };
        if (languageCode != null)
        { 
            result.LingoIsoCodeId = languageCode.Id;
        }
        return result;
    }

}
