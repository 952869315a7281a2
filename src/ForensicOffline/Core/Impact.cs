/*
 * Counts the individuals behind a set of findings and what kinds of data were exposed about them.
 * Analyse groups findings into rows by file and record, then uses a union-find over normalised
 * identifier keys (from Key) to link identifiers that share a row. Rows naming too many people are
 * treated as lists and not linked. A second pass builds one AffectedPerson per linked group,
 * gathers its kinds (from KindOf), records and name, and ranks the people. The summary it returns
 * counts people per kind, unlinked names and list rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ForensicOffline.Core;

/// <summary>Who is affected and what was exposed</summary>
public sealed class ImpactSummary
{
    [JsonPropertyName("people")] public int People { get; set; }
    [JsonPropertyName("by_kind")] public Dictionary<string, int> ByKind { get; set; } = [];
    /// <summary>
    /// Distinct name values, compared case-insensitively, found only in rows that carry no
    /// identifier.
    /// </summary>
    [JsonPropertyName("names_without_identifier")] public int NamesOnly { get; set; }
    [JsonPropertyName("list_records")] public int ListRecords { get; set; }
    [JsonPropertyName("approximate")] public bool Approximate { get; set; }
}

/// <summary>One individual, linked across rows by their identifiers</summary>
public sealed class AffectedPerson
{
    /// <summary>
    /// A 1-based rank assigned by Analyse after sorting, so person 1 has the most kinds exposed.
    /// </summary>
    public int Number;

    /// <summary>Identifiers used to join, in their normalised form</summary>
    public HashSet<string> Keys { get; } = new(System.StringComparer.Ordinal);
    /// <summary>The value as written, for the report</summary>
    public List<(string Detector, string Value)> Identifiers { get; } = [];
    /// <summary>
    /// The first name containing a space seen in one of the person's ordinary rows; it stays null
    /// if there is none, and list rows never set it.
    /// </summary>
    public (string Detector, string Value)? Name;
    public SortedSet<string> Kinds { get; } = new(System.StringComparer.Ordinal);
    /// <summary>Files the person appears in</summary>
    public IEnumerable<string> Files => Records.Select(r => r.File).Distinct(System.StringComparer.Ordinal);
    /// <summary>Each row once, so a phone number and an email sharing a row are one record</summary>
    public HashSet<(string File, string Record)> Records { get; } = [];
}

/// <summary>Works out how many people a set of findings involves and what was exposed about them</summary>
public static class Impact
{
    /// <summary>What each kind of finding is reported as</summary>
    public const string Id = "ID or passport number";
    public const string Contact = "Contact details";
    public const string Financial = "Bank or card details";
    public const string Credential = "Passwords and credentials";
    public const string Special = "Special personal information (POPIA s26)";
    public const string Birth = "Date of birth";
    public const string Name = "Name";
    public const string Account = "Usernames and accounts";
    public const string Address = "Address or location";
    public static readonly string[] KindOrder = [Id, Name, Contact, Address, Birth, Financial, Credential, Special, Account];

    /// <summary>The identifier a finding carries, in the form used to join; email and phone numbers are normalised so the same person written two ways joins</summary>
    public static string? Key(Finding f)
    {
        // Only ASCII digits are kept, so spaces, dashes and a leading "+" do not change an ID or
        // phone key.
        string digits = new(f.Value.Where(char.IsAsciiDigit).ToArray());
        return f.Detector switch
        {
            "SA_ID" => "id:" + digits,
            "PASSPORT_ZA" => "pp:" + f.Value.ToUpperInvariant().Replace(" ", ""),
            "EMAIL" => "em:" + f.Value.Trim().ToLowerInvariant(),
            "FIELD_CONTACT" when f.Value.Contains('@') => "em:" + f.Value.Trim().ToLowerInvariant(),
            "PHONE_ZA" or "PHONE_INTL" or "FIELD_CONTACT" when digits.Length >= 9 =>
                "ph:" + (digits.StartsWith("27", System.StringComparison.Ordinal) || digits.StartsWith('0') ? digits[^9..] : digits),
            _ => null,
        };
    }

    /// <summary>
    /// The first matching arm wins, and usernames are checked before the category fallback. Every
    /// detector that Key can give a key to maps here to Id or Contact, never to null.
    /// </summary>
    public static string? KindOf(Finding f) => f.Detector switch
    {
        "SA_ID" or "FIELD_GOVID" or "PASSPORT_ZA" or "TAX_REF_ZA" => Id,
        "EMAIL" or "PHONE_INTL" or "PHONE_ZA" or "FIELD_CONTACT" => Contact,
        "GPS_COORDS" or "FIELD_ADDRESS" => Address,
        "FIELD_DOB" => Birth,
        "PERSON_NAME" or "FIELD_NAME" or "FIELD_NAME_GENERIC" or "PERSON_MATCH" => Name,
        "MEDICAL_AID" or "FIELD_SPECIAL" => Special,
        _ when Detectors.IsUsername(f.Detector) => Account,
        _ => f.Category switch { "FINANCIAL" => Financial, "CREDENTIAL" => Credential, _ => null },
    };

    /// <param name="truncated">Whether the underlying findings were cut off at the scan limit</param>
    public static (ImpactSummary Summary, List<AffectedPerson> People) Analyse(IReadOnlyList<Finding> findings, bool truncated)
    {
        // Findings are grouped by row, so each row counts as one record below
        var rows = findings.GroupBy(f => (f.File, Scanner.RecordKey(f.Location))).ToList();

        // 1. Identifiers that name the same person: join them when they share a row
        var parent = new Dictionary<string, string>(System.StringComparer.Ordinal);
        // This follows parents to the root, pointing each visited key at its grandparent on the
        // way. A key never registered would throw, so every key is added to parent before any
        // lookup.
        string Root(string k) { while (parent[k] != k) k = parent[k] = parent[parent[k]]; return k; }
        void Join(string a, string b)
        {
            a = Root(a); b = Root(b);
            // The second root is hung under the first; there is no ranking by size.
            if (a != b) parent[b] = a;
        }
        HashSet<(string File, string Record)> listRows = [];
        foreach (var g in rows)
        {
            List<(Finding F, string K)> keyed = [.. g.Select(f => (F: f, K: Key(f))).Where(x => x.K is not null)];
            foreach (var (_, k) in keyed)
                parent.TryAdd(k, k);
            // ID and passport numbers count together, so a row with two SA ID numbers is a list;
            // three emails plus one ID is still treated as one person.
            int ids = keyed.Select(x => x.K).Distinct().Where(k => k.StartsWith("id:") || k.StartsWith("pp:")).Count();
            int emails = keyed.Select(x => x.K).Distinct().Where(k => k.StartsWith("em:")).Count();
            int phones = keyed.Select(x => x.K).Distinct().Where(k => k.StartsWith("ph:")).Count();
            // A row naming several people is a list, mixing them together would understate who is affected
            if (ids > 1 || emails > 3 || phones > 3)
            {
                listRows.Add(g.Key);
                continue;
            }
            // Chaining every key to the first puts the whole row into one set. Links carry across
            // rows: {ID X, email E} in one row and {E, phone P} in another make X, E and P one
            // person.
            for (int i = 1; i < keyed.Count; i++)
                Join(keyed[0].K, keyed[i].K);
        }

        // 2. Collect the people
        Dictionary<string, AffectedPerson> people = new(System.StringComparer.Ordinal);
        AffectedPerson Person(string key)
        {
            string r = Root(key);
            if (!people.TryGetValue(r, out var p))
                people[r] = p = new();
            return p;
        }
        HashSet<string> namesOnly = new(System.StringComparer.OrdinalIgnoreCase), linkedNames = new(System.StringComparer.OrdinalIgnoreCase);
        foreach (var g in rows)
        {
            List<Finding> keyed = [.. g.Where(f => Key(f) is not null)];
            if (keyed.Count == 0)
            {
                // No identifier: only the names are counted
                foreach (Finding f in g.Where(f => f.Detector == "PERSON_NAME" || (f.Detector == "FIELD_NAME" && f.Value.Contains(' '))))
                    namesOnly.Add(f.Value);
                continue;
            }
            // A name that also stands beside an identifier belongs to a person, not to the unlinked names.
            foreach (Finding f in g.Where(f => f.Detector == "PERSON_NAME" || (f.Detector == "FIELD_NAME" && f.Value.Contains(' '))))
                linkedNames.Add(f.Value);

            if (listRows.Contains(g.Key))
            {
                // A row naming several people is a list: report everyone in it
                foreach (Finding f in keyed)
                {
                    // Each identifier in a list row goes to its own linked person, and only the
                    // kinds of its own identifiers are recorded for it.
                    var p = Person(Key(f)!);
                    AddId(p, f);
                    p.Kinds.Add(KindOf(f)!);
                    p.Records.Add(g.Key);
                }
                continue;
            }

            // Every key in this row was joined in pass 1, so the first key's root stands for all
            // of them. Non-identifier findings in the row, such as bank details, are credited to
            // this person.
            var person = Person(Key(keyed[0])!);
            person.Records.Add(g.Key);
            foreach (Finding f in g)
            {
                if (Key(f) is not null)
                    AddId(person, f);
                string? kind = KindOf(f);
                if (kind is not null)
                    person.Kinds.Add(kind);
                if (person.Name is null && (f.Detector is "PERSON_NAME" or "FIELD_NAME" or "FIELD_NAME_GENERIC")
                    && f.Value.Contains(' '))
                    person.Name = (f.Detector, f.Value);
            }
        }

        // 3. Order by the most revealing people first and number them
        var list = people.Values.OrderByDescending(p => p.Kinds.Count).ThenByDescending(p => p.Records.Count).ToList();
        // Ties in kind count are broken by the number of distinct rows.
        for (int i = 0; i < list.Count; i++) list[i].Number = i + 1;

        return (new ImpactSummary
        {
            People = list.Count,
            NamesOnly = namesOnly.Count(n => !linkedNames.Contains(n)),
            ListRecords = listRows.Count,
            Approximate = truncated,
            ByKind = KindOrder.ToDictionary(k => k, k => list.Count(p => p.Kinds.Contains(k))).Where(kv => kv.Value > 0)
                              .ToDictionary(kv => kv.Key, kv => kv.Value),
        }, list);
    }

    static void AddId(AffectedPerson p, Finding f)
    {
        string? key = Key(f);
        // Keys.Add fails on a repeat, so each normalised identifier is listed once in its first
        // spelling; "082 123 4567" and "+27821234567" give a single entry.
        if (key is not null && p.Keys.Add(key))
            p.Identifiers.Add((f.Detector, f.Value));
    }
}
