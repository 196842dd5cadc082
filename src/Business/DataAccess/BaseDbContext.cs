#nullable disable
using Microsoft.EntityFrameworkCore;
using Melvolin.Core.Domain.Entities.Common;
using Melvolin.Core.Domain.Entities.FieldDataManagement;
using Melvolin.Core.Domain.Entities.StateManagement;

namespace Melvolin.Core.Business.DataAccess;

/// <summary>
/// The tables every service shares; a service's own context derives from it and adds its sets.
/// </summary>
public abstract class BaseDbContext(DbContextOptions options) : DbContext(options), IDbContext, IDbSyncContext
{
    public static string AuditConnectionString { get; private set; }

    public DbSet<ActionCommon> Actions { get; set; }
    public DbSet<AggregatedData> AggregatedData { get; set; }
    public DbSet<AppSetting> AppSettings { get; set; }
    public DbSet<BackgroundTaskStatus> BackgroundTaskStatuses { get; set; }
    public DbSet<MelvolinProjectInformation> MelvolinProjectInformation { get; set; }

    public static void SetAuditContext(string connectionString) => AuditConnectionString = connectionString;

    /// <summary>
    /// The table the model maps the type to, or null for a type it does not map.
    /// </summary>
    public string GetTableName(Type entityType) => Model.FindEntityType(entityType)?.GetTableName();
}
