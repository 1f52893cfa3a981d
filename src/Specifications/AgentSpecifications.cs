using PelmeTro.Domain.Entities;

namespace PelmeTro.Domain.Specifications;

/// <summary>
/// Specifications for Agent queries.
/// </summary>
public static class AgentSpecifications
{
    /// <summary>
    /// Agent with proxies loaded.
    /// </summary>
    public class ByIdWithProxies : BaseSpecification<Agent>
    {
        /// <summary>
        /// Matches one agent by id and eagerly loads its proxies.
        /// </summary>
        public ByIdWithProxies(Guid id) : base(a => a.Id == id)
        {
            AddInclude(a => a.Proxies);
        }
    }
    
    /// <summary>
    /// Agent by URL.
    /// </summary>
    public class ByUrl : BaseSpecification<Agent>
    {
        /// <summary>
        /// Exact, case-sensitive URL match.
        /// </summary>
        public ByUrl(string agentUrl) : base(a => a.AgentUrl == agentUrl)
        {
        }
    }
    
    /// <summary>
    /// Search agents by name.
    /// </summary>
    public class SearchByName : BaseSpecification<Agent>
    {
        /// <summary>
        /// Case-insensitive substring match: "ali" finds "Alice" because both sides are lowercased.
        /// </summary>
        public SearchByName(string searchTerm, int maxResults = 50) 
            : base(a => a.Name.ToLower().Contains(searchTerm.ToLower()))
        {
            // Ordering by name keeps the first page stable across calls.
            ApplyOrderBy(a => a.Name);
            // Returns at most maxResults rows, starting from the first.
            ApplyPaging(0, maxResults);
        }
    }
}
