/*
 * Reads an embedded markdown resource and turns its `## ` headed sections into `ReleaseNote`
 * records, kept in file order. `Load` finds the resource in the given assembly, or in this class's
 * own assembly, and hands the text to `Parse`; any failure gives an empty list. `Parse` walks the
 * lines with the current release held in three locals, committing it whenever a new header starts
 * or input ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SelroNix.Ui;

/// <summary>One release: its version, date, and what changed in it.</summary>
/// <param name="Version">The normalised version, as the server numbers it.</param>
/// <param name="Date">The release date, exactly as written in the file.</param>
/// <param name="Changes">One entry per "- heading - body" line.</param>
public sealed record ReleaseNote(string Version, string Date, IReadOnlyList<string> Changes);

/// <summary>Reads "SelroNix.Updates.md", embedded into every SelroNix app.
///
/// One file for everything we build: changelog, roadmap and known issues. This reads
/// the changelog part. The newest release comes first.</summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Must match the manifest resource name exactly, or `Load` finds no stream and returns empty.
    /// </summary>
    public const string ResourceName = "SelroNix.Updates.md";

    /// <summary>The changelog, newest first. Empty when the file is not embedded,
    /// because an app should still open without it.</summary>
    public static IReadOnlyList<ReleaseNote> Load(Assembly? assembly = null)
    {
        try
        {
            assembly ??= typeof(ReleaseNotes).Assembly;
            using var stream = assembly?.GetManifestResourceStream(ResourceName);
            if (stream is null) return [];
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch { return []; }
    }

    /// <summary>Reads the markdown. Anything that is not a release line, for example the
    /// roadmap or known issues further down the file, is ignored.</summary>
    public static IReadOnlyList<ReleaseNote> Parse(string markdown)
    {
        var notes = new List<ReleaseNote>();
        string? version = null, date = null;
        List<string>? changes = null;

        // Adds nothing until a header has been seen, so text above the first `## ` line is
        // dropped; `changes` is always set whenever `version` is.
        void Flush() { if (version is not null) notes.Add(new ReleaseNote(version, date ?? "", changes!)); }

        // Line endings are normalised first so CRLF files split into the same lines as LF files.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Flush();
                // The header splits at the first " - ": "## 2.1 - x y" gives version "2.1" and
                // date "x y", and "## 2.1" gives an empty date.
                var header = line[3..].Trim();
                var split = header.IndexOf(" - ", StringComparison.Ordinal);
                version = (split < 0 ? header : header[..split]).Trim();
                date = split < 0 ? "" : header[(split + 3)..].Trim();
                changes = new List<string>();
                // A header whose first word is not a version number, such as "## Roadmap" or
                // "## Known issues", starts a section that is not a release; its lines are skipped.
                if (version.Length == 0 || !char.IsDigit(version[0])) { version = null; changes = null; }
            }
            else if (changes is not null && line.TrimStart().StartsWith("- ", StringComparison.Ordinal) && !char.IsWhiteSpace(line, 0))
            {
                // A top-level bullet. An indented one is wrapped text spilling over.
                changes.Add(line.TrimStart()[2..].Trim());
            }
            else if (changes is not null && changes.Count > 0 && line.Length > 0 && char.IsWhiteSpace(line, 0))
            {
                // An indented, non-empty line joins the last change with a space: "- Fix crash"
                // then "  on start" gives "Fix crash on start". Indented lines before any bullet,
                // and blank lines, are dropped.
                changes[^1] = changes[^1] + " " + line.Trim();
            }
        }
        // Commits the last release, which has no following header to trigger it.
        Flush();
        return notes;
    }
}
