/*
 * Defines the kinds a name word can have and a lookup list that files each word under first names,
 * surnames or both. It also defines the JSON form of one dictionary entry, with its source,
 * sighting count and sighting dates.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForensicOffline.Core;

/// <summary>Which part of a name the word is: a first name (given), a surname, or both.</summary>
public static class NameKind
{
    public const string First = "first";
    public const string Surname = "surname";
    public const string Both = "both";

    /// <summary>The kind of a word met twice: two different kinds merge to both.</summary>
    public static string Merge(string a, string b) => a == b ? a : Both;
    /// <summary>
    /// A word of kind both answers true to both IsFirst and IsSurname.
    /// </summary>
    public static bool IsFirst(string k) => k is First or Both;
    public static bool IsSurname(string k) => k is Surname or Both;
    /// <summary>
    /// Any kind other than first or surname, including unknown strings, is labelled as both.
    /// </summary>
    public static string Label(string k) => k switch { First => "First name", Surname => "Surname", _ => "First name and surname" };
}

/// <summary>
/// A plain list of first names and surnames, nothing more.
/// </summary>
public sealed class NameList
{
    /// <summary>
    /// Lookups ignore case, so 'anna' and 'Anna' count as one word.
    /// </summary>
    private readonly HashSet<string> _first = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _surname = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A word of kind both sits in both sets and is counted twice.
    /// </summary>
    public int Count => _first.Count + _surname.Count;
    public bool IsFirst(string word) => _first.Contains(word);
    public bool IsSurname(string word) => _surname.Contains(word);
    /// <summary>
    /// A word of an unknown kind is added to neither set.
    /// </summary>
    public void Add(string name, string kind)
    {
        if (NameKind.IsFirst(kind)) _first.Add(name);
        if (NameKind.IsSurname(kind)) _surname.Add(name);
    }
}

/// <summary>
/// One dictionary entry.
/// </summary>
public sealed class NameEntry
{
    /// <summary>
    /// The JSON property names are fixed, so renaming a C# property keeps saved files readable. A
    /// new entry defaults to a first name from the source 'added'.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = NameKind.First;
    [JsonPropertyName("source")] public string Source { get; set; } = "added";
    [JsonPropertyName("seen")] public int Seen { get; set; }
    [JsonPropertyName("first_seen")] public string? FirstSeen { get; set; }
    [JsonPropertyName("last_seen")] public string? LastSeen { get; set; }
    [JsonPropertyName("countries")] public string Countries { get; set; } = "";
    [JsonPropertyName("removed")] public bool Removed { get; set; }
}
