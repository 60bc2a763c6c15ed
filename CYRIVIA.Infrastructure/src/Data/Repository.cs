/*
 * Generic data access for any BaseEntity subtype, plus a unit of work that commits, and wraps in a
 * transaction, whatever the repositories tracked. Both classes receive a CyriviaDbContext. Changes
 * reach the database only when UnitOfWork.SaveChangesAsync runs on the same context instance the
 * repositories used. Reads are tracked queries, so an entity fetched here can be modified and then
 * saved through the unit of work. Transactions follow Begin, then either Commit or Rollback,
 * around one or more saves.
 */
using System.Linq.Expressions;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Generic repository over the scoped context. Add, update and delete only track the change;
/// IUnitOfWork.SaveChangesAsync writes them.
/// </summary>
public class Repository<T> : IRepository<T> where T : BaseEntity
{
    private readonly CyriviaDbContext _context;

    public Repository(CyriviaDbContext context) => _context = context;

    /// <summary>
    /// Returns null when no row has the given Id, rather than throwing.
    /// </summary>
    public async Task<T?> GetByIdAsync(int id, CancellationToken cancellationToken = default)
        => await _context.Set<T>().FirstOrDefaultAsync(e => e.Id == id, cancellationToken);

    public async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default)
        => await _context.Set<T>().ToListAsync(cancellationToken);

    /// <summary>
    /// The predicate is an expression tree, so EF Core translates it into the SQL WHERE clause
    /// instead of filtering in memory.
    /// </summary>
    public async Task<IReadOnlyList<T>> GetAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => await _context.Set<T>().Where(predicate).ToListAsync(cancellationToken);

    public async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        await _context.Set<T>().AddAsync(entity, cancellationToken);
        return entity;
    }

    public Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        _context.Set<T>().Update(entity);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        _context.Set<T>().Remove(entity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null predicate counts every row of the set.
    /// </summary>
    public Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null, CancellationToken cancellationToken = default)
        => predicate == null
            ? _context.Set<T>().CountAsync(cancellationToken)
            : _context.Set<T>().CountAsync(predicate, cancellationToken);

    public Task<bool> ExistsAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default)
        => _context.Set<T>().AnyAsync(predicate, cancellationToken);
}

/// <summary>
/// Saves and wraps in a transaction the changes of the scoped context that the repositories
/// share.
/// </summary>
public class UnitOfWork : IUnitOfWork
{
    private readonly CyriviaDbContext _context;
    private IDbContextTransaction? _transaction;

    public UnitOfWork(CyriviaDbContext context) => _context = context;

    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _context.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// The ??= keeps an already open transaction, so a second Begin before Commit or Rollback
    /// reuses it instead of nesting.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken cancellationToken = default)
        => _transaction ??= await _context.Database.BeginTransactionAsync(cancellationToken);

    public async Task CommitTransactionAsync(CancellationToken cancellationToken = default)
    {
        if (_transaction == null) return;
        await _transaction.CommitAsync(cancellationToken);
        await _transaction.DisposeAsync();
        // Clearing the field lets the next BeginTransactionAsync open a fresh transaction.
        _transaction = null;
    }

    public async Task RollbackTransactionAsync(CancellationToken cancellationToken = default)
    {
        if (_transaction == null) return;
        await _transaction.RollbackAsync(cancellationToken);
        await _transaction.DisposeAsync();
        _transaction = null;
    }

    /// <summary>
    /// Only a still-open transaction is disposed here; the context itself is left alone.
    /// </summary>
    public void Dispose() => _transaction?.Dispose();
}
