using PCSubtitle.Core.Models;

namespace PCSubtitle.Core.Subtitles;

/// <summary>
/// Gives original and translation subtitle events that carry no protocol id a shared one.
///
/// Each finished original line is queued, and the next translation line takes the
/// oldest queued id. Events that already carry an id are passed through unchanged.
/// </summary>
public sealed class SubtitleCorrelationTracker
{
    private const int MaximumAwaitingTranslations = 64;

    private readonly object _gate = new();
    private readonly Queue<string> _awaitingTranslations = new();
    private long _sequence;
    private string? _activeOriginal;
    private string? _activeTranslation;

    public BackendSubtitleEvent Assign(BackendSubtitleEvent value)
    {
        if (!string.IsNullOrEmpty(value.ProtocolCorrelationHash))
            return value;

        lock (_gate)
        {
            // Events that are neither Original nor finished originals all go through the
            // translation path.
            var id = value.Kind is BackendSubtitleKind.Original
                ? AssignOriginal(value.IsFinal)
                : AssignTranslation(value.IsFinal);
            return id is null ? value : value with { ProtocolCorrelationHash = id };
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _awaitingTranslations.Clear();
            _activeOriginal = _activeTranslation = null;
            _sequence = 0;
        }
    }

    private string AssignOriginal(bool isFinal)
    {
        if (_activeOriginal is null)
            _activeOriginal = $"L{++_sequence:X11}";

        var id = _activeOriginal;
        if (isFinal)
        {
            // At 64 unanswered originals the oldest id is dropped, so its translation takes the
            // next id instead.
            if (_awaitingTranslations.Count >= MaximumAwaitingTranslations)
                _awaitingTranslations.Dequeue();
            _awaitingTranslations.Enqueue(id);
            _activeOriginal = null;
        }
        return id;
    }

    private string? AssignTranslation(bool isFinal)
    {
        // A translation with nothing queued gets no id and is returned unchanged.
        if (_activeTranslation is null && _awaitingTranslations.Count > 0)
            _activeTranslation = _awaitingTranslations.Dequeue();

        var id = _activeTranslation;
        // Partial translations keep the same id until their final, which frees the next queued
        // original.
        if (isFinal)
            _activeTranslation = null;
        return id;
    }
}
