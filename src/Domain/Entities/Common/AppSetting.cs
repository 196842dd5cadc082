#nullable disable
using System.ComponentModel.DataAnnotations;

namespace Melvolin.Core.Domain.Entities.Common;

/// <summary>
/// A setting stored in the application database; it wins over the configuration value of the same key.
/// </summary>
public class AppSetting
{
    [Key]
    public string Key { get; set; }
    public string Value { get; set; }
}
