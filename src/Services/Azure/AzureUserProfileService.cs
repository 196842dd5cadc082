/*
 * Fetches the signed-in user's email from Microsoft Graph's /v1.0/me endpoint, using a bearer
 * access token given at construction. The MICROSOFT_GRAPH_BASE_URL environment variable can
 * replace the default Graph host. A non-success status or a missing "mail" field yields an empty
 * string rather than an exception.
 */
namespace Melvolin.Core.Api.Services.Azure;

using System.Net.Http.Headers;
using System.Threading.Tasks;
using Melvolin.Core.Api.Services.Profile.Interfaces;
using Melvolin.Core.Common.Extensions;

/// <summary>
/// Minimal Azure UserProfileService implementation capable of returning user email
/// by querying Microsoft Graph using an access token.
/// </summary>
public class AzureUserProfileService : IUserProfileService
{
    private readonly string _accessToken;

    public AzureUserProfileService(string accessToken)
    {
        _accessToken = accessToken;
    }

    public async Task<string> GetUserEmailAsync()
    {
        var email = string.Empty;

        // A new client is created and disposed on each call, so the authorization header is set
        // fresh every time.
        using var client = new System.Net.Http.HttpClient();

        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

        var url = (Environment.GetEnvironmentVariable("MICROSOFT_GRAPH_BASE_URL") ?? "https://graph.microsoft.com") + "/v1.0/me";
        var response = await client.GetAsync(url);

        if (response.IsSuccessStatusCode)
        {
            var json = await response.Content.ReadAsStringAsync();
            var data = json.Deserialize<Dictionary<string, object>>();

            if (data.ContainsKey("mail"))
            {
                // A JSON null for "mail" also becomes an empty string.
                email = data["mail"]?.ToString() ?? string.Empty;
            }
        }

        return email;
    }

    private class UserInfoResponse
    {
        public string Email { get; set; }
    }
}
