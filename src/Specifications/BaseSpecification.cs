/*
 * Holds the query parts that a specification describes for entity type T: an optional filter,
 * ascending and descending sort keys, paging values, and navigations to include either as
 * expressions or as string paths. Derived classes set these through the protected helpers.
 */
using System.Linq.Expressions;
using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Specifications;

public abstract class BaseSpecification<T> : ISpecification<T> where T : class
{
    public Expression<Func<T, bool>>? Criteria { get; private set; }
    public Expression<Func<T, object>>? OrderBy { get; private set; }
    public Expression<Func<T, object>>? OrderByDescending { get; private set; }
    public int Take { get; private set; }
    public int Skip { get; private set; }
    /// <summary>
    /// Skip and Take stay zero and have no meaning until ApplyPaging sets this flag.
    /// </summary>
    public bool IsPagingEnabled { get; private set; } = false;

    public List<Expression<Func<T, object>>> Includes { get; } = new();
    public List<string> IncludeStrings { get; } = new();

    protected BaseSpecification(Expression<Func<T, bool>>? criteria = null)
    {
        Criteria = criteria;
    }

    protected void AddInclude(Expression<Func<T, object>> includeExpression)
    {
        Includes.Add(includeExpression);
    }

    protected void AddInclude(string includeString)
    {
        IncludeStrings.Add(includeString);
    }

    protected void ApplyPaging(int skip, int take)
    {
        Skip = skip;
        Take = take;
        IsPagingEnabled = true;
    }

    /// <summary>
    /// Each call replaces the previous ascending key rather than adding a secondary one.
    /// </summary>
    protected void ApplyOrderBy(Expression<Func<T, object>> orderByExpression)
    {
        OrderBy = orderByExpression;
    }

    protected void ApplyOrderByDescending(Expression<Func<T, object>> orderByDescendingExpression)
    {
        OrderByDescending = orderByDescendingExpression;
    }
}
