#nullable disable
using Google.Cloud.Storage.V1;
using Melvolin.Core.Domain.Models;

namespace Melvolin.Core.Api.Services.CloudStorage.GoogleCloud;

/// <summary>
/// A Google Cloud Storage provider: a subclass builds StorageClient from its credentials and refreshes them.
/// </summary>
public abstract class GoogleCloudStorageProvider
{
    /// <summary>
    /// The subclass keeps what it needs of the token and settings; the client is built by the subclass.
    /// </summary>
    protected GoogleCloudStorageProvider(TokenHeaderModel model, IConfiguration configuration)
    {
    }

    public StorageClient StorageClient { get; protected set; }

    protected abstract void CreateService();
    protected abstract void SetConfigurations();
    protected abstract Task RefreshTokenIfExpired();
    protected abstract Task RefreshAccessTokenAsync();
}
