#nullable disable
using Microsoft.AspNetCore.Mvc;
using Melvolin.Core.Common.Extensions;
using Melvolin.Core.Domain.Contracts;

namespace Melvolin.Core.Api.Controllers;

public abstract class BaseController : ControllerBase
{
    /// <summary>
    /// The outcome the action reports.
    /// </summary>
    protected MessageStatus Message { get; } = new();

    /// <summary>
    /// The model's errors as JSON: each field with its messages.
    /// </summary>
    protected string SerializedModelState => ModelState
        .Where(e => e.Value.Errors.Count > 0)
        .ToDictionary(e => e.Key, e => e.Value.Errors.Select(x => x.ErrorMessage).ToArray())
        .Serialize(isdeep: true);
}
