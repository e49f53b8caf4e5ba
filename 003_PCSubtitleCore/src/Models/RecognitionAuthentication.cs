/*
 * Immutable pairing of a Unix-epoch millisecond timestamp with a signature string.
 */
namespace PCSubtitle.Core.Models;

public sealed record RecognitionAuthentication(long UnixTimeMilliseconds, string Signature);
