/*
 * ContractService implements this: metadata lookup by API key, filling a contract from a
 * dictionary, and publishing messages.
 */
#nullable disable
using Melvolin.Core.Domain.Contracts;

namespace Melvolin.Core.Business.Services.Interfaces;

public interface IContractService
{
    ContractMetaData this[int contractApiKey] { get; }
    Task<T> GetModelAsync<T>(Dictionary<string, object> model, ContractBase contract);
    void PublishMessage(object message);
}
