#nullable disable
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Melvolin.Core.Domain.Enums;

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

    /// <summary>
    /// Attaches an untracked entity as modified; a tracked one keeps its change tracking, so only its changed columns are saved.
    /// </summary>
    public void Update(object entity)
    {
        if (context.Entry(entity).State == EntityState.Detached) context.Update(entity);
    }

    public Task SaveChangesAsync() => context.SaveChangesAsync();
}

public interface IRepository<TEntity> where TEntity : class
{
    IQueryable<TEntity> Table { get; }
    TEntity GetById(Guid id);
    Task<TEntity> GetByIdAsync(Guid id);
    IQueryable<TEntity> TextSearch(string name, string title);
    Task InsertAsync(TEntity entity);
    Task InsertAsync(IEnumerable<TEntity> entities);
    Task UpdateAsync(TEntity entity);
    Task UpdateAsync(IEnumerable<TEntity> entities);
    Task DeleteAsync(TEntity entity);
    Task SyncEntityAsync(object entity, DBOperationType operationType);
}

/// <summary>
/// Reads and writes the records of one type through the service's context; each write is saved at once.
/// </summary>
public class EfRepository<TEntity>(BaseDbContext context) : IRepository<TEntity> where TEntity : class
{
    public IQueryable<TEntity> Table => context.Set<TEntity>();

    public TEntity GetById(Guid id) => context.Set<TEntity>().Find(id);

    public async Task<TEntity> GetByIdAsync(Guid id) => await context.Set<TEntity>().FindAsync(id);

    /// <summary>
    /// The records whose Name contains name or whose Title contains title (a null one is not searched).
    /// </summary>
    public IQueryable<TEntity> TextSearch(string name, string title) =>
        Table.Where(e => (name != null && EF.Property<string>(e, "Name").Contains(name)) ||
                         (title != null && EF.Property<string>(e, "Title").Contains(title)));

    public Task InsertAsync(TEntity entity) => Save(() => context.Add(entity));

    public Task InsertAsync(IEnumerable<TEntity> entities) => Save(() => context.AddRange(entities));

    public Task UpdateAsync(TEntity entity) => Save(() => context.Update(entity));

    public Task UpdateAsync(IEnumerable<TEntity> entities) => Save(() => context.UpdateRange(entities));

    public Task DeleteAsync(TEntity entity) => Save(() => context.Remove(entity));

    /// <summary>
    /// Adds, updates or removes a record that another service sent, as operationType says.
    /// </summary>
    public Task SyncEntityAsync(object entity, DBOperationType operationType) => Save(() =>
    {
        switch (operationType)
        {
            case DBOperationType.Add:
            case DBOperationType.Insert:
                context.Add(entity);
                break;
            case DBOperationType.Update:
            case DBOperationType.PropertyUpdate:
                context.Update(entity);
                break;
            case DBOperationType.Delete:
                context.Remove(entity);
                break;
        }
    });

    private Task Save(Action change)
    {
        change();
        return context.SaveChangesAsync();
    }
}
