/*
 * Builds ProxyAgent query specifications that all filter on the owning agent id and add ordering,
 * paging or an Owner include on top. The paged ByAgentId chains to the unpaged constructor, so
 * CreatedAt ordering is always set before paging.
 */
using PelmeTro.Domain.Entities;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Domain.Specifications;

public static class ProxySpecifications
{
    /// <summary>
    /// Proxies for an agent.
    /// </summary>
    public class ByAgentId : BaseSpecification<ProxyAgent>
    {
        public ByAgentId(Guid agentId) : base(p => p.AgentId == agentId)
        {
            ApplyOrderBy(p => p.CreatedAt);
        }
        
        /// <summary>
        /// Delegating through this(agentId) keeps the CreatedAt ordering, so skip 100 and take 100
        /// yield the second hundred proxies by creation time.
        /// </summary>
        public ByAgentId(Guid agentId, int skip, int take) : this(agentId)
        {
            ApplyPaging(skip, take);
        }
    }
    
    /// <summary>
    /// Proxy by agent and target URL.
    /// </summary>
    public class ByAgentAndTarget : BaseSpecification<ProxyAgent>
    {
        /// <summary>
        /// Compares AgentUrl by exact string equality, with no case folding or ordering.
        /// </summary>
        public ByAgentAndTarget(Guid agentId, string targetAgentUrl) 
            : base(p => p.AgentId == agentId && p.AgentUrl == targetAgentUrl)
        {
        }
    }
    
    /// <summary>
    /// Proxies by status.
    /// </summary>
    public class ByStatus : BaseSpecification<ProxyAgent>
    {
        public ByStatus(Guid agentId, ProxyStatus status) 
            : base(p => p.AgentId == agentId && p.Status == status)
        {
            ApplyOrderBy(p => p.CreatedAt);
        }
    }
    
    /// <summary>
    /// Confirmed proxies only.
    /// </summary>
    public class Confirmed : BaseSpecification<ProxyAgent>
    {
        public Confirmed(Guid agentId) 
            : base(p => p.AgentId == agentId && p.Status == ProxyStatus.Confirmed)
        {
            // Only this specification in the class loads the Owner navigation.
            AddInclude(p => p.Owner);
        }
    }
}
