#nullable disable
using Microsoft.EntityFrameworkCore;

namespace Melvolin.Core.Business.DataAccess;

/// <summary>
/// The application context as CoreStartup registers it; BaseDbContext implements it.
/// </summary>
public interface IDbContext
{
}

/// <summary>
/// The application context as the data synchronisation sees it; BaseDbContext implements it.
/// </summary>
public interface IDbSyncContext
{
}

/// <summary>
/// The audit database (settings PG_AUDIT_DB_*).
/// </summary>
public class AuditContext(DbContextOptions<AuditContext> options) : DbContext(options);
