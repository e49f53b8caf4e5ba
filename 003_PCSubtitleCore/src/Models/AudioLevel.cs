/*
 * Immutable pair of peak and RMS audio level values.
 */
namespace PCSubtitle.Core.Models;

public sealed record AudioLevel(double Peak, double Rms);
