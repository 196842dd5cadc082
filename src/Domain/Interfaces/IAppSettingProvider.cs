#nullable disable
namespace Melvolin.Core.Domain.Interfaces;

/// <summary>
/// A named application setting.
/// </summary>
public interface IAppSettingProvider
{
    string this[string key] { get; }
}
