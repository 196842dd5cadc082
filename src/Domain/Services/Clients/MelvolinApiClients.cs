#nullable disable
using Melvolin.Core.Domain.Entities.Common;

namespace Melvolin.Core.Domain.Services.Clients;

public interface IMelvolinApiClient : IDisposable
{
    Task<TViewModel> GetAsync<TViewModel>(OdataModel model);
    Task<List<TViewModel>> GetAllAsync<TViewModel>(OdataModel model);
    Task PostAsync<TPostModel>(TPostModel entity, OdataModel model);
}

public interface IMelvolinApiClientFactory
{
    /// <summary>
    /// A client for the project stored under that name in MelvolinProjectInformation.
    /// </summary>
    Task<IMelvolinApiClient> GetMelvolinClient(string projectName);
}

/// <summary>
/// An OData request to another project: the entity set and the query options that are set.
/// </summary>
public class OdataModel
{
    public string EntitySet { get; set; }
    public string Filter { get; set; }
    public string Select { get; set; }
    public string Expand { get; set; }
    public string OrderBy { get; set; }
    public int? Top { get; set; }
    public int? Skip { get; set; }

    /// <summary>
    /// The entity set followed by the options that are set, e.g. "Items?$filter=Name%20eq%20%27a%27&amp;$top=1".
    /// </summary>
    public string ToQueryString()
    {
        var options = new[]
        {
            ("$filter", Filter), ("$select", Select), ("$expand", Expand), ("$orderby", OrderBy),
            ("$top", Top?.ToString()), ("$skip", Skip?.ToString())
        }.Where(o => !string.IsNullOrEmpty(o.Item2)).Select(o => o.Item1 + "=" + Uri.EscapeDataString(o.Item2)).ToList();
        return options.Count == 0 ? EntitySet : EntitySet + "?" + string.Join("&", options);
    }

    /// <summary>
    /// Posts go to the entity set itself; query options do not apply.
    /// </summary>
    public string ToPostEndpoint() => EntitySet;
}
