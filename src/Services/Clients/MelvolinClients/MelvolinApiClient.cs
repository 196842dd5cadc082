/*
 * Thin HTTP client for one project's API. Each URL is the project's BaseUrl joined by "/" to a
 * path or query string built by OdataModel. Reads deserialize a JSON array. Posts throw when the
 * status is not a success. Disposing it disposes the HttpClient it was given.
 */
namespace Melvolin.Core.Api.Services.Clients.MelvolinClients
{
    using System.Net.Http;
    using System.Net.Http.Json;
    using System.Text.Json;
    using Melvolin.Core.Domain.Entities.Common;
    using Melvolin.Core.Domain.Services.Clients;
    public class MelvolinApiClient : IMelvolinApiClient, IDisposable
    {
        private HttpClient _client;
        private MelvolinProjectInformation _projectInformation;

        public MelvolinApiClient(HttpClient client, MelvolinProjectInformation projectInformation)
        {
            _client = client;
            _projectInformation = projectInformation;
        }
        private string GetBaseUrl()
        {
            return _projectInformation.BaseUrl;
        }

        public async Task<TViewModel> GetAsync<TViewModel>(OdataModel model)
        {
            string url = GetBaseUrl() + "/" + model.ToQueryString();
            var result = await _client.GetFromJsonAsync<List<TViewModel>>(url);
            // An empty array gives default(TViewModel), which is null for reference types.
            return result.FirstOrDefault();
        }

        public async Task<List<TViewModel>> GetAllAsync<TViewModel>(OdataModel model)
        {
            string url = GetBaseUrl() + "/" + model.ToQueryString();
            return await _client.GetFromJsonAsync<List<TViewModel>>(url);
        }

        public async Task PostAsync<TPostModel>(TPostModel entity, OdataModel model)
        {
            string url = GetBaseUrl() + "/" + model.ToPostEndpoint();
            var response = await _client.PostAsJsonAsync(url, entity);
            response.EnsureSuccessStatusCode();
        }
        public void Dispose()
        {
            _client?.Dispose();
        }
    }
}
