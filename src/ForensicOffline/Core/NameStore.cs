/*
 * Keeps a case-insensitive table of first names and surnames. The table is built by laying a saved
 * JSON file over a list read from an embedded resource, and the rest of the program reads it
 * through ToNameList. Load fills the built-ins first, so saved entries for the same names
 * overwrite their removal flag and counts instead of being added twice. Load, learning, editing
 * and import all pass raw words through Clean, so every insertion path stores only name-shaped
 * words in one casing. Save writes back what differs from the shipped list, and the next Load
 * applies it again.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>
/// First names and surnames used to recognise people in evidence text.
///
/// A built-in list ships as a resource. The user can add, remove, restore, import and export names, and
/// learning adds the names that pass through the data. The list is saved as JSON, and a saved entry for a
/// built-in name carries its removal and learned counts over the shipped one.
/// </summary>
public sealed class NameStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Keyed without regard to case, so "SMITH" and "smith" reach the same entry; the key is the
    /// cleaned form that Clean returns.
    /// </summary>
    private readonly Dictionary<string, NameEntry> _names = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _builtIn = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Built-in names whose kind or countries the user has changed, so Save keeps them.</summary>
    private readonly HashSet<string> _edited = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether names seen in the data are learned.</summary>
    public bool Learn { get; set; } = true;

    /// <summary>Whether names are detected.</summary>
    public bool Detect { get; set; } = true;

    /// <summary>
    /// A live view of the table, removed entries included, so later edits show through it.
    /// </summary>
    public IReadOnlyCollection<NameEntry> All => _names.Values;

    /// <summary>Names that detection and learning use - everything not marked removed.</summary>
    public int Active => _names.Values.Count(n => !n.Removed);

    // ------------------------------------------------------------------ persistence

    private sealed class FileModel
    {
        /// <summary>
        /// A file that lacks these properties keeps these defaults, which leaves learning and
        /// detection on.
        /// </summary>
        [JsonPropertyName("learn")] public bool Learn { get; set; } = true;
        [JsonPropertyName("detect")] public bool Detect { get; set; } = true;
        [JsonPropertyName("names")] public List<NameEntry> Names { get; set; } = new();
    }

    public static NameStore Load(string path)
    {
        var store = new NameStore();
        // Built-ins go in first because the loop below merges saved state into them when it finds
        // them.
        store.LoadBuiltIn();
        // With no saved file the store is the shipped list alone, with learning and detection on.
        if (path == null || !File.Exists(path))
        {
            return store;
        }
        // A file holding the JSON literal null gives an empty model rather than a null reference;
        // malformed JSON throws to the caller.
        var model = JsonSerializer.Deserialize<FileModel>(File.ReadAllText(path)) ?? new FileModel();
        store.Learn = model.Learn;
        store.Detect = model.Detect;
        foreach (var entry in model.Names)
        {
            // A hand-edited file may carry words that are not name-shaped; they are dropped.
            var name = Clean(entry.Name);
            if (name == null)
            {
                continue;
            }
            entry.Name = name;
            // An unknown or missing kind falls back to "first".
            if (!_kinds.Contains(entry.Kind))
            {
                entry.Kind = "first";
            }
            // Only a built-in prior is merged; any other duplicate, such as the same name saved
            // twice, is replaced by the later entry.
            if (store._names.TryGetValue(name, out var prior) && prior.Source == "built-in")
            {
                // The saved file overrides what the install ships with: a name the reviewer had removed stays
                // removed, and what it has learned carries on. The two readings of the name are combined
                // rather than one discarded.
                prior.Removed = entry.Removed;
                prior.Seen = entry.Seen;
                prior.FirstSeen = entry.FirstSeen;
                prior.LastSeen = entry.LastSeen;
                prior.Kind = NameKind.Merge(prior.Kind, entry.Kind);
                prior.Countries = string.Join(" ", prior.Countries.Split(' ').Union(entry.Countries.Split(' ')).Where(c => c.Length > 0));
                store._edited.Add(name);
            }
            else
            {
                store._names[name] = entry;
            }
        }
        return store;
    }

    public void Save(string path)
    {
        var model = new FileModel
        {
            Learn = Learn,
            Detect = Detect,
            // Built-ins serialise with their learned counts; a built-in that has learned nothing, is not
            // removed and was not edited need not be stored at all, which keeps the file small.
            Names = _names.Values.Where(n => n.Source != "built-in" || n.Removed || n.Seen > 0 || _edited.Contains(n.Name))
                          .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList(),
        };
        // GetFullPath lets a bare file name resolve against the current directory, so
        // GetDirectoryName has a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        // The JSON (UTF-8, no byte order mark) goes to a side file that is then moved over the
        // target, so a failure while writing leaves the previous save in place.
        File.WriteAllText(temp, JsonSerializer.Serialize(model, Json), new UTF8Encoding(false));
        File.Move(temp, path, overwrite: true);
    }

    // ------------------------------------------------------------------ built-in

    private void LoadBuiltIn()
    {
        // When the resource is absent the store starts with no built-in names.
        using var stream = typeof(NameStore).Assembly.GetManifestResourceStream("ForensicOffline.names.txt");
        if (stream == null)
        {
            return;
        }
        using var reader = new StreamReader(stream, Encoding.UTF8);
        foreach (var (kind, country, name) in ParseBuiltIn(reader.ReadToEnd()))
        {
            if (_names.TryGetValue(name, out var existing))
            {
                // A name that is both a given name and a surname in different countries appears once, with
                // its countries collected and its reading widened.
                existing.Kind = NameKind.Merge(existing.Kind, kind);
                // Countries holds space-separated codes; splitting compares whole codes, so a code
                // is added only once however many lines list the name.
                var cs = existing.Countries.Split(' ');
                if (!cs.Contains(country))
                {
                    existing.Countries = (existing.Countries + " " + country).Trim();
                }
            }
            else
            {
                _names[name] = new NameEntry { Name = name, Kind = kind, Source = "built-in", Countries = country };
                _builtIn.Add(name);
            }
        }
    }

    /// <summary>A name is one word of letters, optionally with an apostrophe or hyphen, 2 to 30 characters long.</summary>
    private static readonly Regex NameWord = new(@"\A\p{L}[\p{L}'’\-]{1,29}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Words that are not names however often they stand beside one: honorifics, register roles, generic
    /// identifiers, particles and column headers.
    /// </summary>
    public static readonly HashSet<string> NotNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // honorifics
        "mr", "mrs", "ms", "miss", "mx", "dr", "prof", "sir", "madam",
        "mevrou", "meneer", "mnr", "mev", "rev", "adv",
        // register roles and generic identifiers
        "test", "testing", "tester", "admin", "administrator", "user", "users", "guest", "demo",
        "sample", "example", "default", "system", "service", "support", "info", "sales", "team",
        "staff", "manager", "director", "company", "ltd", "pty", "inc", "llc", "cc", "group",
        "department", "dept", "customer", "client", "employee", "member", "unknown", "none", "null",
        "nil", "na", "tbc", "tba", "dummy", "anonymous", "anon", "nobody", "noreply",
        // grammatical and generic capitalised words
        "the", "and", "of", "for",
        "van", "von", "de", "du", "der", "den", "le", "la", "da", "dos", "das", "del", "di", "ter", "ten",
        "te", "bin", "ibn", "al", "el",
        // suffixes and generic column headers
        "jr", "sr", "ii", "iii", "iv", "first", "last", "name", "surname",
    };

    /// <summary>
    /// Reads <c>kind country: Name, Name, ...</c> lines; any other line is ignored. The country is the second
    /// word, and of a name of several words only the last is kept.
    /// </summary>
    private static readonly Regex Line = new(@"^(first|surname)\s+([A-Z]{2})\s*:\s*(.+)$", RegexOptions.CultureInvariant);

    public static IEnumerable<(string Kind, string Country, string Name)> ParseBuiltIn(string text)
    {
        // Splitting on \n and then trimming each line also drops a trailing \r, so files with
        // Windows line endings parse.
        foreach (var line in text.Split('\n'))
        {
            var m = Line.Match(line.Trim());
            if (!m.Success)
            {
                continue;
            }
            // The pattern admits only these two words, so anything not "first" is "surname".
            var kind = m.Groups[1].Value == "first" ? "first" : "surname";
            foreach (var item in m.Groups[3].Value.Split(','))
            {
                // For "first ZA: Mary Ann, John" this yields (first, ZA, Ann) and (first, ZA,
                // John); an item whose last word Clean rejects, such as "Dr", is dropped.
                var words = item.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0 && Clean(words[^1]) is { } name)
                {
                    yield return (kind, m.Groups[2].Value, name);
                }
            }
        }
    }

    /// <summary>
    /// Cleans a candidate name: trims punctuation, drops anything that is not a name-shaped word and
    /// anything in <see cref="NotNames"/>, so the learner cannot poison the list by learning header labels
    /// ("Customer", "Client") as names.
    /// </summary>
    public static string Clean(string? word)
    {
        if (word == null)
        {
            return null!;
        }
        // Example: " SMITH," trims to "SMITH", matches, and is stored as "Smith"; "McDonald" is
        // mixed case and kept as written; "mr" is rejected through NotNames.
        var name = word.Trim().Trim('.', ',', ';', ':', '"', '(', ')');
        // The pattern needs a letter first and 2 to 30 characters in all, so digits, spaces and
        // single letters fail; NotNames is matched without regard to case.
        if (!NameWord.IsMatch(name) || NotNames.Contains(name))
        {
            return null!;
        }
        // A name written all upper case or all lower case is stored in title case.
        if (name.All(c => !char.IsLetter(c) || char.IsUpper(c)) || name.All(c => !char.IsLetter(c) || char.IsLower(c)))
        {
            // ToTitleCase leaves a fully upper-case word unchanged, so the word is lower-cased
            // first.
            name = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(name.ToLowerInvariant());
        }
        return name;
    }

    public NameList ToNameList()
    {
        var list = new NameList();
        foreach (var name in _names.Values)
        {
            // Removed entries are left out, so detection and learning ignore them.
            if (!name.Removed)
            {
                list.Add(name.Name, name.Kind);
            }
        }
        return list;
    }

    // ------------------------------------------------------------------ learning

    /// <summary>
    /// Adds or merges what learning has seen. A name the user removed stays removed; only its counts are
    /// updated. Returns how many names were new.
    /// </summary>
    public int Merge(IEnumerable<(string Name, string Kind, int Seen)> learned, DateTime when)
    {
        var added = 0;
        // Dates are kept as invariant year-month-day text.
        var date = when.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (var (raw, kind, count) in learned)
        {
            // Learned words are cleaned too, so a label such as "Customer" or a word with digits
            // never enters.
            var name = Clean(raw);
            if (name == null)
            {
                continue;
            }
            if (!_names.TryGetValue(name, out var entry))
            {
                // New names are tagged "learned", the source that ClearLearned deletes.
                _names[name] = entry = new NameEntry { Name = name, Kind = kind, Source = "learned", FirstSeen = date };
                added++;
            }
            else if (!entry.Removed)
            {
                // A removed entry keeps its kind but still gathers counts below, so restoring it
                // brings back its history.
                entry.Kind = NameKind.Merge(entry.Kind, kind);
            }
            // Example: ("JOHN", "first", 3) on a store without John adds "John" with Seen 3 and
            // returns 1; the same tuple again makes Seen 6 and adds nothing.
            entry.Seen += count;
            // Set only while empty, so the first date recorded for an entry is kept through later
            // merges.
            entry.FirstSeen ??= date;
            entry.LastSeen = date;
        }
        return added;
    }

    // ------------------------------------------------------------------ editing

    /// <summary>Adds a name the user has typed. Returns false when it is not name-shaped.</summary>
    public bool Add(string raw, string kind, string source = "added", string countries = "")
    {
        if (Clean(raw) is not { } name)
        {
            return false;
        }
        if (_names.TryGetValue(name, out var existing))
        {
            // Adding a name that exists restores it if removed and widens its kind, and still
            // reports true.
            existing.Removed = false;
            existing.Kind = NameKind.Merge(existing.Kind, kind);
            if (existing.Source == "built-in") _edited.Add(name);
            // A case-insensitive substring test, so the same code is not appended twice.
            if (countries.Length > 0 && !existing.Countries.Contains(countries, StringComparison.OrdinalIgnoreCase))
            {
                existing.Countries = (existing.Countries + " " + countries).Trim();
            }
            return true;
        }
        // The default source "added" is what Remove treats as deletable outright.
        _names[name] = new NameEntry { Name = name, Kind = kind, Source = source, Countries = countries };
        return true;
    }

    /// <summary>Soft removal - the name keeps its history and can be restored. A name the user added is deleted.</summary>
    public void Remove(string name)
    {
        if (!_names.TryGetValue(name, out var entry))
        {
            return;
        }
        // Entries with source "added", Import's included, are deleted outright; built-in and
        // learned entries are only flagged, and Save writes the flag so the removal survives a
        // reload.
        if (entry.Source == "added")
        {
            _names.Remove(name);
        }
        else
        {
            entry.Removed = true;
        }
    }

    /// <summary>
    /// An unknown name is ignored; an "added" name that Remove deleted cannot come back this way.
    /// </summary>
    public void Restore(string name)
    {
        if (_names.TryGetValue(name, out var entry))
        {
            entry.Removed = false;
        }
    }

    public int ClearLearned()
    {
        // Collected into a list first, since removing from the dictionary while enumerating its
        // values would throw; learned entries go even when marked removed.
        var gone = _names.Values.Where(n => n.Source == "learned").Select(n => n.Name).ToList();
        foreach (var g in gone)
        {
            _names.Remove(g);
        }
        // Built-ins lose their counts and dates but keep any removal flag; "added" entries are
        // untouched.
        foreach (var b in _names.Values.Where(n => n.Source == "built-in"))
        {
            b.Seen = 0;
            b.FirstSeen = b.LastSeen = null;
        }
        return gone.Count;
    }

    // ------------------------------------------------------------------ register import

    /// <summary>
    /// Imports names from a CSV/TSV sheet: a name column, optionally followed by a kind and a country code.
    /// A single-column sheet of names also imports. Returns how many lines were added and how many skipped.
    /// </summary>
    public (int Added, int Skipped) Import(string path, string defaultKind = "both")
    {
        int added = 0, skipped = 0;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            // Blank and '#' lines count as neither added nor skipped.
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            // The delimiter is chosen per line: ';' only when the line has no comma, otherwise a
            // tab if present, otherwise ','. "Smith;surname;za" splits on ';' while "Smith,Jan;x"
            // splits on ','.
            var parts = line.Split(line.Contains(';') && !line.Contains(',') ? ';' : line.Contains('\t') ? '\t' : ',')
                            .Select(p => p.Trim().Trim('"')).ToArray();
            // Kind text that ParseKind does not know falls back to defaultKind.
            var kind = parts.Length > 1 ? (ParseKind(parts[1]) ?? defaultKind) : defaultKind;
            // A country cell longer than three characters is ignored; shorter ones are
            // upper-cased, so "za" becomes "ZA".
            var country = parts.Length > 2 && parts[2].Length <= 3 ? parts[2].ToUpperInvariant() : "";
            // In a single-column sheet a full name gives its first word as a first name and its last word as
            // a surname. Otherwise the last word of the name column is added with the sheet's kind.
            var words = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                skipped++;
            }
            else if (parts.Length == 1 && words.Length >= 2)
            {
                // The single | runs both Add calls, and the line counts once as added if either
                // succeeds. "Anna Maria Jansen" adds Anna as first and Jansen as surname; Maria is
                // not added.
                if (Add(words[0], "first", countries: country) | Add(words[^1], "surname", countries: country))
                {
                    added++;
                }
                else
                {
                    skipped++;
                }
            }
            else if (Add(words[^1], kind, countries: country))
            {
                added++;
            }
            else
            {
                skipped++;
            }
        }
        return (added, skipped);
    }

    /// <summary>
    /// An empty kind cell reads as "both"; unrecognised text gives null.
    /// </summary>
    private static string? ParseKind(string s) => s.Trim().ToLowerInvariant() switch
    {
        "first" or "given" or "first name" or "given name" or "firstname" or "forename" => "first",
        "last" or "surname" or "last name" or "lastname" or "family" or "family name" => "surname",
        "both" or "either" or "" => "both",
        _ => null,
    };

    public void Export(string path, bool includeRemoved = false)
    {
        // CSV with a header row and CRLF line endings.
        var sb = new StringBuilder("name,kind,source,countries,seen,removed\r\n");
        foreach (var n in _names.Values.Where(n => includeRemoved || !n.Removed).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Fields are written unquoted; Clean keeps commas out of names.
            sb.Append($"{n.Name},{n.Kind},{n.Source},{n.Countries},{n.Seen},{(n.Removed ? "yes" : "")}\r\n");
        }
        // Written with a UTF-8 byte order mark, unlike the JSON save.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    /// <summary>
    /// The kinds Load keeps from a saved file; any other is reset to "first".
    /// </summary>
    private static readonly HashSet<string> _kinds = new() { "first", "surname", "both" };
}
