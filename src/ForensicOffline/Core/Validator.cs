namespace ForensicOffline.Core;

/// <summary>Finds one field type in a bounded window around a keyword. Returns the
/// trimmed, cleaned match, or null.</summary>
public delegate string? Validator(string? value, string text, int start, int end);
