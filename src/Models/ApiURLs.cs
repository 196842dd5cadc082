#nullable disable
namespace Melvolin.Core.Api.Models;

/// <summary>
/// Base addresses of the services this one calls (configuration section "ApiURLs").
/// </summary>
public class ApiURLs
{
    public string StateManagement { get; set; }
}
