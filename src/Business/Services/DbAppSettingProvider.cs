#nullable disable
using Microsoft.EntityFrameworkCore;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Domain.Interfaces;

namespace Melvolin.Core.Business.Services;

/// <summary>
/// Reads a setting from the AppSettings table, through a fresh scope on each read since the
/// provider is a singleton; a key with no row there is read from the configuration.
/// </summary>
public class DbAppSettingProvider(IServiceScopeFactory scopeFactory, IConfiguration configuration) : IAppSettingProvider
{
    public string this[string key]
    {
        get
        {
            using var scope = scopeFactory.CreateScope();
            var setting = scope.ServiceProvider.GetRequiredService<BaseDbContext>().AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == key);
            return setting != null ? setting.Value : configuration[key];
        }
    }
}
