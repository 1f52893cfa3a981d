// In-memory stand-in for the host application's generic repository: one table of
// InMemoryDatabase, keyed by id, queried through specifications.
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Specifications;

namespace PelmeTro.Stubs;

/// <summary>
/// Keeps the rows of one table; adding an id that exists fails like a primary key.
/// </summary>
public abstract class InMemoryRepository<T> : IRepository<T> where T : class
{
    private readonly Func<T, Guid> _id;

    protected InMemoryRepository(List<T> rows, Func<T, Guid> id)
    {
        Rows = rows;
        _id = id;
    }

    protected List<T> Rows { get; }

    public Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default) =>
        Task.FromResult(Rows.FirstOrDefault(r => _id(r) == id));

    public Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<T>>(Rows.ToList());

    public Task<IReadOnlyList<T>> FindAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<T>>(Query(specification).ToList());

    public Task<T?> FindOneAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        Task.FromResult(Query(specification).FirstOrDefault());

    public Task<int> CountAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        Task.FromResult(Query(specification).Count());

    public Task<bool> AnyAsync(ISpecification<T> specification, CancellationToken cancellationToken = default) =>
        Task.FromResult(Query(specification).Any());

    public virtual Task AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        if (Rows.Any(r => _id(r) == _id(entity)))
            throw new InvalidOperationException($"{typeof(T).Name} {_id(entity)} already exists.");
        Rows.Add(entity);
        return Task.CompletedTask;
    }

    public Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        var index = Rows.FindIndex(r => _id(r) == _id(entity));
        if (index < 0)
            throw new InvalidOperationException($"{typeof(T).Name} {_id(entity)} does not exist.");
        Rows[index] = entity;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(T entity, CancellationToken cancellationToken = default) =>
        DeleteByIdAsync(_id(entity), cancellationToken);

    public virtual Task DeleteByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Rows.RemoveAll(r => _id(r) == id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the criteria, then the ordering, then the paging, as a database query would.
    /// </summary>
    private IQueryable<T> Query(ISpecification<T> specification)
    {
        var query = Rows.AsQueryable();
        if (specification.Criteria is not null)
            query = query.Where(specification.Criteria);
        if (specification.OrderBy is not null)
            query = query.OrderBy(specification.OrderBy);
        else if (specification.OrderByDescending is not null)
            query = query.OrderByDescending(specification.OrderByDescending);
        if (specification.IsPagingEnabled)
            query = query.Skip(specification.Skip).Take(specification.Take);
        return query;
    }
}
