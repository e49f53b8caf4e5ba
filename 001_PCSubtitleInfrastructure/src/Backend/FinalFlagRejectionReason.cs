/*
 * Gives why a final flag was rejected: none, absent, or wrongly typed.
 */
using System.Text.Json;

namespace PCSubtitle.Infrastructure.Backend;

internal enum FinalFlagRejectionReason
{
    None,
    Missing,
    InvalidType,
}
