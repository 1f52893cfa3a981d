using System.Linq.Expressions;

namespace PelmeTro.Domain.Specifications;

/// <summary>
/// Specification pattern for building queries.
/// Allows composable, reusable query logic.
/// </summary>
public interface ISpecification<T> where T : class
{
    /// <summary>
    /// Filter expression (WHERE clause).
    /// </summary>
    Expression<Func<T, bool>> Criteria { get; }
    
    /// <summary>
    /// Navigation properties to include (JOIN).
    /// </summary>
    List<Expression<Func<T, object>>> Includes { get; }
    
    /// <summary>
    /// String-based includes (for string navigation).
    /// </summary>
    List<string> IncludeStrings { get; }
    
    /// <summary>
    /// Order by expression.
    /// </summary>
    Expression<Func<T, object>>? OrderBy { get; }
    
    /// <summary>
    /// Order by descending expression.
    /// </summary>
    Expression<Func<T, object>>? OrderByDescending { get; }
    
    /// <summary>
    /// Take count (LIMIT).
    /// </summary>
    int Take { get; }
    
    /// <summary>
    /// Skip count (OFFSET).
    /// </summary>
    int Skip { get; }
    
    /// <summary>
    /// Is paging enabled.
    /// </summary>
    bool IsPagingEnabled { get; }
}
