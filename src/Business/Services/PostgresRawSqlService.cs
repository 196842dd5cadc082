/*
 * Each public method passes a Dapper call to Run, which resolves a BaseDbContext in a new async
 * scope and hands that context's database connection to the call. The scope is disposed only after
 * the awaited result comes back.
 */
#nullable disable
using System.Data.Common;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Melvolin.Core.Business.DataAccess;
using Melvolin.Core.Business.Services.Interfaces;

namespace Melvolin.Core.Business.Services;

/// <summary>
/// Runs SQL with Dapper on the application database, over the connection of a BaseDbContext taken
/// from a fresh scope for each call.
/// </summary>
public class PostgresRawSqlService(IServiceScopeFactory scopeFactory) : IRawSqlService
{
    /// <summary>
    /// The callback must finish its work before it returns: once Run returns, the scope and its
    /// context are disposed.
    /// </summary>
    private async Task<T> Run<T>(Func<DbConnection, Task<T>> query)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        return await query(scope.ServiceProvider.GetRequiredService<BaseDbContext>().Database.GetDbConnection());
    }

    public Task<T> QueryFirstOrDefaultAsync<T>(string sql, object param = null) =>
        Run(connection => connection.QueryFirstOrDefaultAsync<T>(sql, param));

    public Task<T> QuerySingleAsync<T>(string sql, object param) =>
        Run(connection => connection.QuerySingleAsync<T>(sql, param));

    public Task<List<T>> QueryAsync<T>(string sql, object param) =>
        Run(async connection => (await connection.QueryAsync<T>(sql, param)).ToList());

    public Task ExecuteAsync(string sql, object param) =>
        Run(connection => connection.ExecuteAsync(sql, param));
}
