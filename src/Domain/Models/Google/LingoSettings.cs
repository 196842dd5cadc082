#nullable disable
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Domain.Models.Google;

/// <summary>
/// Reads LingoProjectName from the app-setting provider afresh on every access.
/// </summary>
public class LingoSettings(IAppSettingProvider settings)
{
    public string LingoProjectName => settings["LingoProjectName"];
}
