/*
 * Describes one detection rule: an id, label, category and severity level, a regex that finds
 * candidates, an optional validator that confirms each match, and the capture group holding the
 * secret.
 */
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>
/// A rule that identifies one artifact type by a regex, optionally confirmed by a
/// validator that runs on each candidate match.
/// </summary>
public sealed class Detector
{
    public required string Id { get; init; }

    /// <summary>The secret this family hunts.</summary>
    public required string Label { get; init; }

    /// <summary>A group of related detections.</summary>
    public required string Category { get; init; }

    /// <summary>3 high, 2 medium, 1 low.</summary>
    public required int Severity { get; init; }

    public required Regex Regex { get; init; }

    public Validator? Validator { get; init; }

    /// <summary>The capture group that is the actual secret.</summary>
    public int Group { get; init; }
}
