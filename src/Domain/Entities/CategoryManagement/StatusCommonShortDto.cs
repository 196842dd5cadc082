#nullable disable
namespace Melvolin.Core.Domain.Entities.CategoryManagement;

/// <summary>
/// A status as the state-management service lists it; its code's first two digits are its state's code.
/// </summary>
public class StatusCommonShortDto
{
    public int StatusCode { get; set; }
}
