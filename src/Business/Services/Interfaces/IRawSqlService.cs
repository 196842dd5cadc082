/*
 * Runs parameterized SQL and maps rows to T; PostgresRawSqlService implements it with Dapper on
 * the application database.
 */
#nullable disable
namespace Melvolin.Core.Business.Services.Interfaces;

public interface IRawSqlService
{
    Task<T> QueryFirstOrDefaultAsync<T>(string sql, object param = null);
    Task<T> QuerySingleAsync<T>(string sql, object param);
    Task<List<T>> QueryAsync<T>(string sql, object param);
    Task ExecuteAsync(string sql, object param);
}
