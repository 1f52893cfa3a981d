using PelmeTro.Contracts;

namespace PelmeTro.Domain.Models;

public enum RelationRequestStatus { Success, AlreadyExists, TargetNotFound, InvalidData }
public enum RelationResponseStatus { Success, RequestNotFound, AlreadyProcessed, InvalidData }
/// <summary>
/// Message is optional detail; callers branch on Status.
/// </summary>
public record RelationRequestResult(RelationRequestStatus Status, string? Message = null);
public record RelationResponseResult(RelationResponseStatus Status, string? Message = null);
