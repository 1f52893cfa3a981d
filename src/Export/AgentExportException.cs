using PelmeTro.Shared.Enums;
using System;

namespace PelmeTro.Domain.Export;

/// <summary>
/// Vyhozeno při nekompatibilní verzi agent-exportu, poškozeném JSONu nebo
/// integritní chybě. Nese <see cref="ErrorCode"/> pro chybový kód importu
/// konzumovaný UI (message je lokalizovaná, nelze podle ní větvit).
/// </summary>
public sealed class AgentExportException : Exception
{
    /// <summary>
    /// Null when the single-argument constructor was used; the UI branches on this code, never on
    /// the localized message.
    /// </summary>
    public ImportErrorCode? ErrorCode { get; }

    public AgentExportException(string message) : base(message)
    {
    }

    public AgentExportException(string message, ImportErrorCode errorCode)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Keeps the parse or zip failure as InnerException so the original cause stays visible in
    /// logs.
    /// </summary>
    public AgentExportException(string message, ImportErrorCode errorCode, Exception inner)
        : base(message, inner)
    {
        ErrorCode = errorCode;
    }
}
