/*
 * Storage provider for Google Cloud that builds its StorageClient from a service-account JSON
 * string. The string comes from the first non-empty of three sources: the
 * GOOGLE_TRANSLATION_CREDENTIALS configuration key, the google-translation-credentials-file.json
 * configuration key, then an environment variable with that same name. The constructor calls
 * RefreshTokenIfExpired, which creates the client only while StorageClient is null. Token refresh
 * and configuration hooks do nothing.
 */
namespace Melvolin.Core.Api.Services.CloudStorage.GoogleCloud;

using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using global::Melvolin.Core.Common.Constants;
using global::Melvolin.Core.Domain.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

public class MelvolinGoogleStorageService : GoogleCloudStorageProvider
{
    private readonly IConfiguration _configuration;
    private readonly ILogger _logger;

    public MelvolinGoogleStorageService(TokenHeaderModel model, IConfiguration configuration, ILogger<StorageFactory> logger) :
        base(model, configuration)
    {
        _configuration = configuration;
        _logger = logger;
        // The override runs synchronously and returns a completed task, so the client exists once
        // the constructor returns even though the task is not awaited.
        RefreshTokenIfExpired();
    }

    private string GetGoogleTranslationCredentials()
    {
        string googleTranslationCredentials = string.Empty;
        try
        {
            #region Check for configuration created in app settings like google-translation-credentials-file.json preferably

            // Each configuration read has its own try, so a read that throws is logged and the
            // next source is still tried.
            try
            {
                // Retrieve credentials from appsettings.json
                googleTranslationCredentials = _configuration["GOOGLE_TRANSLATION_CREDENTIALS"];
                _logger.LogDebug("Loading configuration GOOGLE_TRANSLATION_CREDENTIALS via IConfiguration");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error thrown while reading _configuration[\"GOOGLE_TRANSLATION_CREDENTIALS\"]");
            }
            try
            {
                if (Validate.IsNullOrEmpty(googleTranslationCredentials))
                {
                    // Retrieve credentials from appsettings.json
                    googleTranslationCredentials = _configuration["google-translation-credentials-file.json"];
                    _logger.LogDebug("Loading configuration google-translation-credentials-file.json via IConfiguration");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error thrown while reading _configuration[\"google-translation-credentials-file\"]");
            }
            #endregion

            #region Using Environment

            if (Validate.IsNullOrEmpty(googleTranslationCredentials))
            {
                // The environment variable is named after the file, the same as the second
                // configuration key.
                googleTranslationCredentials = Environment.GetEnvironmentVariable("google-translation-credentials-file.json");
                _logger.LogDebug("Loading configuration google-translation-credentials-file.json via IConfiguration");
            }
            #endregion

            #region Once All Recieved

            // An empty result is only logged and is still returned, so failure shows up later,
            // when the credential is parsed.
            if (Validate.IsNullOrEmpty(googleTranslationCredentials))
            {
                _logger.LogError("Loading configuration via IConfiguration and Environment is failed");
            }
            _logger.LogInformation("GOOGLE_TRANSLATION_CREDENTIALS value is set : " + !Validate.IsNullOrEmpty(googleTranslationCredentials));
            return googleTranslationCredentials;
            #endregion
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error thrown while reading Environment.GetEnvironmentVariable(\"google-translation-credentials-file\")");

            _logger.LogError(ex, "Error while creating instance of MelvolinGoogleStorageService");
            _logger.LogInformation("GOOGLE_TRANSLATION_CREDENTIALS value is set : " + !Validate.IsNullOrEmpty(googleTranslationCredentials));
            throw;
        }
    }

    protected override void CreateService()
    {
        var stringCredential = GetGoogleTranslationCredentials();
        // The value is parsed as credential JSON content, not used as a file path.
        var credential = GoogleCredential.FromJson(stringCredential);
        StorageClient = StorageClient.Create(credential);
    }
    protected override void SetConfigurations()
    {

    }

    /// <summary>
    /// Creates the client only when none exists, so repeated calls keep the same StorageClient.
    /// </summary>
    protected override Task RefreshTokenIfExpired()
    {
        if (StorageClient == null)
        {
            CreateService();

        }
        // will refresh automatically
        return Task.CompletedTask;
    }

    protected override Task RefreshAccessTokenAsync()
    {
        return Task.CompletedTask;
    }

}
