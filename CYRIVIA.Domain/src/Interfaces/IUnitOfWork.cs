namespace CYRIVIA.Domain.Interfaces;

/// <summary>
/// Unit of Work pattern arayüzü
/// </summary>
public interface IUnitOfWork : IDisposable
{
    /// <summary>
    /// Değişiklikleri kaydet
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Transaction başlat
    /// </summary>
    Task BeginTransactionAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Transaction commit
    /// </summary>
    Task CommitTransactionAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Transaction rollback
    /// </summary>
    Task RollbackTransactionAsync(CancellationToken cancellationToken = default);
}
