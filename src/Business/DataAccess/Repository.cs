#nullable disable
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Melvolin.Core.Business.DataAccess;

/// <summary>
/// Reads and writes records whose type is known only at run time.
/// </summary>
public interface IRepository
{
    object GetById(Type entityType, Guid id);
    object FindBy(LambdaExpression predicate, bool track);
    void Update(object entity);
    Task SaveChangesAsync();
}

public class EfRepository(BaseDbContext context) : IRepository
{
    public object GetById(Type entityType, Guid id) => context.Find(entityType, id);

    /// <summary>
    /// The first record of the predicate's parameter type that matches it, or null.
    /// </summary>
    public object FindBy(LambdaExpression predicate, bool track) =>
        GetType().GetMethod(nameof(FindFirst), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(predicate.Parameters[0].Type)
            .Invoke(this, [predicate, track]);

    private TEntity FindFirst<TEntity>(Expression<Func<TEntity, bool>> predicate, bool track) where TEntity : class =>
        (track ? context.Set<TEntity>() : context.Set<TEntity>().AsNoTracking()).FirstOrDefault(predicate);

    public void Update(object entity) => context.Update(entity);

    public Task SaveChangesAsync() => context.SaveChangesAsync();
}
