/*
 * Scans text for name pairs using the list's IsFirst and IsSurname lookups, and returns each match
 * as a character span with a short reason. Find splits the text into letter-run words with their
 * offsets, then walks them once. From a capitalised first name it looks up to four words ahead for
 * a surname, and failing that tries the surname-comma-first-name order. Gap decides whether two
 * words are close enough to belong together, and Capitalised whether a word can be part of a name.
 * After a match the walk resumes past its last word, so matches never overlap.
 */
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>
/// Finds name pairs in extracted text: a first name followed by a surname, or a surname followed by a comma
/// and a first name ("Smith, John"). The word boundary is what stops "Maennie" reading as the name Mae, and
/// requiring the pair rather than either word alone is what keeps a very long surname list from producing
/// noise.
/// </summary>
public static class NameFinder
{
    /// <summary>Particles that may sit between a first name and a surname (van der).</summary>
    private static readonly HashSet<string> Particles = new(StringComparer.OrdinalIgnoreCase)
    { "van", "von", "de", "du", "der", "den", "le", "la", "da", "dos", "das", "del", "di", "ter", "ten", "te", "bin", "ibn", "al", "el" };

    /// <summary>
    /// Digits, full stops and other punctuation end a word, so "W." yields the word "W" and Find
    /// deals with the stop.
    /// </summary>
    private static readonly Regex Word = new(@"\p{L}[\p{L}'’\-]*", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A word that starts with a capital: Capitalised, SHOUTED, a single initial, or with an inner capital
    /// (McDonald).
    /// </summary>
    private static bool Capitalised(string w) => char.IsUpper(w[0]) && (w.Length == 1 || w[1..].All(c => !char.IsLetter(c) || char.IsLower(c))
                                                 || w.All(c => !char.IsLetter(c) || char.IsUpper(c))
                                                 || HasInnerCapital(w));

    /// <summary>A CamelCase name such as "McDonald" or a compound such as "Anne-Pieter".</summary>
    private static bool HasInnerCapital(string w) => w.Length > 2 && char.IsLower(w[1]);

    /// <summary>
    /// How two words are joined: one to three spaces, tabs or non-breaking spaces, or, when asked for, with a
    /// single comma among them (surname, first).
    /// </summary>
    private static bool Gap(string text, int from, int to, bool comma = false)
    {
        // One to three characters: "Smith, John" has a gap of two (comma and space); four spaces
        // fail here, and a line break fails below.
        if (to - from < 1 || to - from > 3)
        {
            return false;
        }
        var hadComma = false;
        for (var i = from; i < to; i++)
        {
            var c = text[i];
            // A comma is allowed only in comma mode and only once.
            if (c == ',' && comma && !hadComma)
            {
                hadComma = true;
                continue;
            }
            if (c is not (' ' or '\t' or '\u00A0'))
            {
                return false;
            }
        }
        // In comma mode the comma is required, so "Smith John" does not pass this test.
        return !comma || hadComma;
    }

    /// <summary>
    /// Finds name pairs. Between a first name and its surname only particles ("van", "de"), other first names
    /// and middle initials with their full stop may stand, a few words at most; any other word or a line
    /// break ends the search. Failing that, a surname followed by a comma and a first name is a pair too.
    /// </summary>
    public static IEnumerable<(int Start, int End, string Reading)> Find(string text, NameList names)
    {
        // An empty list or text under four characters yields nothing.
        if (names.Count == 0 || text.Length < 4)
        {
            yield break;
        }
        // Offsets are kept so gaps can be measured on the original text.
        var words = new List<(int Start, int End, string W)>();
        foreach (Match m in Word.Matches(text))
        {
            words.Add((m.Index, m.Index + m.Length, m.Value));
        }

        for (var i = 0; i < words.Count; i++)
        {
            var (start1, end1, w1) = words[i];
            // One-letter and uncapitalised words never start a name.
            if (w1.Length < 2 || !Capitalised(w1))
            {
                continue;
            }

            if (names.IsFirst(w1))
            {
                // Look a little further for a surname so a particle, a middle name or an initial between the
                // two names still links them up: "John van der Smith" matches and not only "John Smith". The
                // furthest surname in the run is taken.
                int best = -1;
                // The window is the four words after the first name.
                for (var j = i + 1; j < words.Count && j <= i + 4; j++)
                {
                    var prev = words[j - 1];
                    var cur = words[j];
                    // A middle initial carries its own full stop ("John W. Smith"), which sits between the two
                    // names, so the gap is measured after it.
                    var from = prev.End < text.Length && text[prev.End] == '.' && prev.W.Length == 1 ? prev.End + 1 : prev.End;
                    if (!Gap(text, from, cur.Start))
                    {
                        break; // the line or the space ran out - nothing further along is this name
                    }
                    if (Particles.Contains(cur.W))
                    {
                        continue; // a particle belongs to the name
                    }
                    if (!Capitalised(cur.W))
                    {
                        break; // a word that is not capitalised is not part of the name
                    }
                    // For "John van der Smith": van and der are skipped as particles, Smith is a
                    // surname so best becomes 3, and the span runs from J to the final h.
                    if (cur.W.Length >= 2 && names.IsSurname(cur.W))
                    {
                        best = j;
                    }
                    else if (cur.W.Length != 1 && !names.IsFirst(cur.W))
                    {
                        // A capitalised word that is neither surname nor first name ends the run;
                        // an initial or another first name lets it go on.
                        break;
                    }
                }
                // With no surname in reach, a first name that is also a surname still gets the
                // comma test below.
                if (best > 0)
                {
                    yield return (start1, words[best].End, "first name + surname in the names list");
                    // The loop's own increment then starts after the surname.
                    i = best;
                    continue;
                }
            }

            // A surname followed by a comma and a first name.
            if (!names.IsSurname(w1) || i + 1 >= words.Count)
            {
                continue;
            }
            var (start2, end2, w2) = words[i + 1];
            // For "Smith, John": Smith is a surname, John a capitalised first name, and the gap ",
            // " holds one comma and a space.
            if (w2.Length < 2 || !Capitalised(w2) || !names.IsFirst(w2) || !Gap(text, end1, start2, comma: true))
            {
                continue;
            }
            yield return (start1, end2, "surname, first name in the names list");
            // Skips the first name just matched.
            i++;
        }
    }
}
