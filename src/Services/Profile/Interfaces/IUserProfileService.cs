#nullable disable
namespace Melvolin.Core.Api.Services.Profile.Interfaces;

public interface IUserProfileService
{
    /// <summary>
    /// The mail of the signed-in user's profile, or an empty string.
    /// </summary>
    Task<string> GetUserEmailAsync();
}
