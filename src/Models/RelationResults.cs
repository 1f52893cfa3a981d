/*
 * Pairs a relation request or response status with an optional message.
 */
using PelmeTro.Contracts;

namespace PelmeTro.Domain.Models;

public record RelationRequestResult(RelationRequestStatus Status, string? Message = null);
public record RelationResponseResult(RelationResponseStatus Status, string? Message = null);
