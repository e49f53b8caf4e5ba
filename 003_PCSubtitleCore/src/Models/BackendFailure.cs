/*
 * Immutable backend failure: code, message key, and whether it is recoverable.
 */
namespace PCSubtitle.Core.Models;

public sealed record BackendFailure(string Code, string MessageKey, bool IsRecoverable);
