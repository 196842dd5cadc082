#nullable disable
using MassTransit;
using Newtonsoft.Json;
using Melvolin.Core.Business.Services.Interfaces;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Contracts;

namespace Melvolin.Core.Business.Services;

/// <summary>
/// The contracts the using service registers (ContractMetaData singletons), filled from entities'
/// JSON and published on the bus.
/// </summary>
public class ContractService(IEnumerable<ContractMetaData> contracts, IBus bus) : IContractService
{
    public ContractMetaData this[int contractApiKey] => contracts.First(c => c.ContractApiKey == contractApiKey);

    /// <summary>
    /// Fills the contract model from the entity's JSON (keys in any case) and returns it.
    /// </summary>
    public Task<T> GetModelAsync<T>(Dictionary<string, object> model, ContractBase contract)
    {
        JsonConvert.PopulateObject(model.Serialize(isdeep: true), contract,
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        return Task.FromResult((T)(object)contract);
    }

    public void PublishMessage(object message) => bus.Publish(message).GetAwaiter().GetResult();
}
