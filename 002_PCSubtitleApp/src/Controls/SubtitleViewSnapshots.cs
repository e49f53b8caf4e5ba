/*
 * Sealed positional records hold subtitle geometry and diagnostic counters as immutable values; as
 * records they compare by value over every member, so snapshots with equal fields are equal.
 */
using PCSubtitle.Core.Models;
using PCSubtitle.Core.Subtitles;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace PCSubtitle.App.Controls;

/// <summary>
/// No range check is made, so any double, including NaN, is stored as given.
/// </summary>
internal sealed record SubtitleGeometryRowSnapshot(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double Baseline);

/// <summary>
/// Adds ActualWidth and ActualHeight beside Width and Height, and locates the text by a line index
/// plus a start and length.
/// </summary>
internal sealed record SubtitleBarGeometryLineSnapshot(
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double ActualWidth,
    double ActualHeight,
    double Baseline,
    int LineIndex,
    int TextStart,
    int TextLength);

/// <summary>
/// Six totals, split between the original text and the translation.
/// </summary>
internal sealed record SubtitleFinalTransitionDiagnosticSnapshot(
    long OriginalPostFinalTextMutationTotal,
    long OriginalPostFinalGeometryChangeTotal,
    long TranslationPostFinalTextMutationTotal,
    long TranslationPostFinalGeometryChangeTotal,
    long OriginalFinalColorOnlyTransitionTotal,
    long TranslationFinalColorOnlyTransitionTotal);

/// <summary>
/// Plain longs with no enforced relation, so completed plus cancelled need not equal started.
/// </summary>
internal sealed record SubtitleBarAnimationDiagnosticSnapshot(
    long ExitAnimationStarted,
    long ExitAnimationRenderFrameObserved,
    long ExitAnimationCompleted,
    long ExitAnimationCancelled,
    long ExitAnimationTransformResetEarly);
