/*
 * Exposes one settable slot holding the current request's agent context.
 */
namespace PelmeTro.Domain.Abstractions;

public interface IAgentContextAccessor
{
    IAgentContext Current { get; set; }
}
