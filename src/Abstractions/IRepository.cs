using System.Linq.Expressions;
using PelmeTro.Domain.Specifications;

namespace PelmeTro.Domain.Abstractions;

/// <summary>
/// Base repository interface for all domain repositories.
/// Provides generic CRUD and query operations.
/// </summary>
public interface IRepository<T> where T : class
{
    /// <summary>
    /// Get entity by ID.
    /// </summary>
    Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all entities.
    /// </summary>
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Find entities matching specification.
    /// </summary>
    Task<IReadOnlyList<T>> FindAsync(
        ISpecification<T> specification,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Find first entity matching specification.
    /// </summary>
    Task<T?> FindOneAsync(
        ISpecification<T> specification,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Count entities matching specification.
    /// </summary>
    Task<int> CountAsync(
        ISpecification<T> specification,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check if any entity matches specification.
    /// </summary>
    Task<bool> AnyAsync(
        ISpecification<T> specification,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Add new entity.
    /// </summary>
    Task AddAsync(T entity, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update existing entity.
    /// </summary>
    Task UpdateAsync(T entity, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete entity.
    /// </summary>
    Task DeleteAsync(T entity, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete by ID.
    /// </summary>
    Task DeleteByIdAsync(Guid id, CancellationToken cancellationToken = default);
}
