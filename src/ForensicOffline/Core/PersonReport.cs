/*
 * Builds the single HTML page for a person search, and the summary counts behind it. Render first
 * groups every finding by file and record key, then walks PersonResult.Records file by file in the
 * manifest's evidence order. For each record it writes the kinds of terms that matched and a table
 * of that record's findings, with the person's own matches first. At most MaxRecordsShown records
 * are written across all files, and notes explain that cap, the Approximate and HitsCapped flags,
 * and a cancelled scan. Text from the evidence is HTML-encoded through E, and displayed values
 * pass through the caller's shown and shownTerm functions, so the caller decides whether they are
 * masked.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ForensicOffline.Core;

public static class PersonReport
{
    public const string FileName = "person_report.html";
    private const int MaxRecordsShown = 3000;   // everything, always, is in findings.csv; this page stays a page.

    /// <summary>
    /// Each identifier's count is the number of records whose Terms set holds that identifier's
    /// index, the same count the "Searched for" table shows.
    /// </summary>
    public static PersonSummary Summarise(PersonResult r) => new()
    {
        Identifiers = r.Query.Terms.Select((t, i) => new PersonIdentifier
        {
            Kind = t.Kind,
            Records = r.Records.Count(x => x.Terms.Contains(i)),
        }).ToList(),
        Records = r.Records.Count,
        Files = r.Files,
        Approximate = r.Approximate,
        MatchesCapped = r.HitsCapped,
    };

    /// <summary>
    /// Every string from the evidence or from the user goes through this function, so markup inside
    /// a record shows as text instead of being run as HTML.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
    /// <summary>
    /// The invariant culture gives the same output on any machine: 12345 becomes "12,345".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    public static string Render(Summary s, Manifest m, PersonResult r, IReadOnlyList<Finding> findings, Func<Finding, string> shown, Func<string, string> shownTerm)
    {
        // Each record is looked up later by (file, record). A record's findings are found only
        // when PersonResult's record string equals the key RecordKey gives for the same file.
        var byRecord = findings.GroupBy(f => (f.File, Scanner.RecordKey(f.Location))).ToDictionary(g => g.Key, g => g.ToList());

        // ToDictionary throws ArgumentException on a repeated key, so manifest paths must be
        // unique under ordinal comparison.
        var typeOf = m.Evidence.ToDictionary(e => e.Path, e => e.Type, StringComparer.Ordinal);
        // This maps each file to its position in the evidence list; files missing from the
        // manifest get int.MaxValue and sort last.
        var order = m.Evidence.Select((e, i) => (e.Path, i)).ToDictionary(x => x.Path, x => x.i, StringComparer.Ordinal);

        // What was searched for, and how much of it was found.
        string ids = string.Concat(r.Query.Terms.Select((t, i) =>
        {
            // A term that matched no record shows "not found" instead of 0.
            int n = r.Records.Count(x => x.Terms.Contains(i));
            return $"<tr><td>{E(t.Kind)}</td><td class=\"mono\">{E(shownTerm(t.Text))}</td><td class=\"num\">{(n == 0 ? "<span class=\"none\">not found</span>" : N(n))}</td></tr>";
        }));

        // Group by FILE, in the evidence's own order: a section per file, each with its matching records.
        var body = new StringBuilder();
        // The count runs across all files, so the cap applies to the page as a whole, not to each
        // file.
        int recordsShown = 0;
        // GroupBy keeps files in the order they first appear and OrderBy is stable, so files that
        // share int.MaxValue stay in Records order.
        foreach (var g in r.Records.GroupBy(x => x.File).OrderBy(g => order.GetValueOrDefault(g.Key, int.MaxValue)))
        {
            var rows = g.ToList();
            body.Append($"<section class=\"file\"><h2>{E(Path.GetFileName(g.Key))} <span class=\"cnt\">{N(rows.Count)} record(s)</span></h2>")
                .Append($"<div class=\"path\">{E(g.Key)} &middot; {E(typeOf.GetValueOrDefault(g.Key, ""))}</div>");

            foreach (var (_, rec, terms) in rows)
            {
                // The post-increment matters here. When record 3,001 is reached, recordsShown is 3000,
                // so the loop breaks and recordsShown becomes 3001. That value is what the check after
                // the section uses to end the outer loop as well.
                if (recordsShown++ >= MaxRecordsShown) break;
                // Term kinds are removed when repeated, so a record matched by two name lines says
                // "matches: Name" once.
                string why = string.Join(", ", terms.Select(t => r.Query.Terms[t].Kind).Distinct());
                body.Append($"<div class=\"rec\"><div class=\"rh\"><span class=\"rk\">{E(rec)}</span><span class=\"why\">matches: {E(why)}</span></div>");

                // The person's own matches first, then everything else that was detected in that record.
                var here = byRecord.GetValueOrDefault((g.Key, rec)) ?? new();
                // A record with no grouped findings still appears, with this line instead of a
                // table.
                if (here.Count == 0)
                {
                    body.Append("<p class=\"none\">Nothing else was detected in this record.</p>");
                }
                else
                {
                    body.Append("<table><thead><tr><th>Category</th><th>Found</th><th>Value</th><th>Where</th><th>Context</th></tr></thead><tbody>");
                    // OrderBy is stable: PERSON_MATCH rows come first, and every other row keeps
                    // its order from findings.
                    foreach (var f in here.OrderBy(f => f.Detector == "PERSON_MATCH" ? 0 : 1))
                    {
                        bool mine = f.Detector == "PERSON_MATCH";
                        // For example, a Note of "Phone" becomes "Their phone", while "SA ID
                        // number" keeps its capitals. Other rows use the detector's Label.
                        string what = mine ? "Their " + (f.Note == "SA ID number" ? f.Note : f.Note.ToLowerInvariant()) : f.Label;
                        // Rows whose Source is "carved" get the "deleted" tag that the footer
                        // explains.
                        string del = f.Source == "carved" ? " <span class=\"del\">deleted</span>" : "";
                        // The lowercased category names a CSS class such as c-pii. A category with
                        // no matching rule keeps the grey default from .pill.
                        body.Append($"<tr{(mine ? " class=\"me\"" : "")}><td><span class=\"pill c-{f.Category.ToLowerInvariant()}\">{E(f.Category)}</span></td>")
                            .Append($"<td>{E(what)}{del}</td><td class=\"mono\">{E(shown(f))}</td><td class=\"loc\">{E(f.Location)}</td>")
                            .Append($"<td class=\"ctx\">{E(f.Context)}</td></tr>");
                    }
                    body.Append("</tbody></table>");
                }
                body.Append("</div>");
            }
            body.Append("</section>");
            // This ends the file loop once the cap is reached, so no empty section follows.
            if (recordsShown >= MaxRecordsShown) break;
        }
        var notes = new List<string>();
        // Notes are plain text and are encoded when joined into noticeHtml below.
        if (r.Records.Count > MaxRecordsShown) notes.Add($"The first {N(MaxRecordsShown)} of {N(r.Records.Count)} records are shown here; findings.csv lists all of them.");
        if (r.Approximate)  notes.Add("The finding limit was reached: some records' other information is counted in the totals but not listed. Raise the finding limit and search again for the full list.");
        if (r.HitsCapped)   notes.Add("An identifier matched so often (a very common name?) that not every match was kept. Add another identifier, such as the ID number, to narrow it down.");
        if (s.Cancelled)    notes.Add("The scan was cancelled before it finished: these results are partial.");
        string noticeHtml = string.Concat(notes.Select(n => "<div class=\"warn\">" + E(n) + "</div>"));

        // Mask.Describe() is encoded here because this string goes into the page as raw HTML.
        string masked = s.ValuesMasked
            ? "Values, and the identifiers searched for, are masked (" + E(s.Mask.Describe()) + "). Search again with Reveal values for full values."
            : "<b>Full values are shown.</b> This report holds personal information (POPIA): handle it as confidential.";

        string lead = r.Records.Count == 0
            ? "<b>The person was not found</b> in the evidence scanned."
            : $"<b>{N(r.Records.Count)} record(s)</b> in <b>{N(r.Files)} file(s)</b> mention the person searched for.";

        // Evidence whose Type is "error" or "locked" counts as unreadable, and the count points
        // the reader to report.html.
        int bad = m.Evidence.Count(e => e.Type is "error" or "locked");
        string searched = N(m.Evidence.Count) + " file(s) searched" + (bad > 0 ? "; " + N(bad) + " could not be read (see report.html)" : "") + ". A record is one database or spreadsheet row, log or JSONL line, JSON or XML element, Word table row, slide, PDF page, email, or recovered deleted record. A name counts when all its words are in the same record.";

        // The empty-result message is shown only when there are no records, in addition to the
        // lead sentence.
        string nothing = r.Records.Count == 0 ? "<p class=\"none\">No record in the evidence holds any of these identifiers.</p>" : "";
        var c = m.Case;

        // The $$ raw string keeps single braces in the CSS and script as literal text, so only
        // {{...}} parts are filled in. Those parts (lead, searched, ids, body and others) are
        // already encoded or built from fixed markup and go in unchanged. The inline filter hides
        // each record whose text does not contain the typed query, ignoring case, and then hides
        // any file section with no visible record.
        return $$"""
<!DOCTYPE html>
<html lang="en"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{Branding.Title("Find a person")}}</title>
<style>.brand{display:flex;align-items:center;gap:12px;margin:0 0 12px}.brand img{width:38px;height:38px;border-radius:9px;box-shadow:0 0 0 1.5px rgba(255,255,255,.7);flex:none}.brand .bn{font-size:17px;font-weight:700;letter-spacing:.2px;line-height:1.15}.brand .by{font-weight:400;opacity:.9}.brand .tag{display:block;font-size:11.5px;font-weight:400;opacity:.8;letter-spacing:.2px}
:root{--teal:#0f766e;--bd:#e2e8f0;--mut:#64748b}
*{box-sizing:border-box}body{margin:0;font:14px/1.5 "Segoe UI",system-ui,sans-serif;color:#0f172a;background:#f8fafc}
header{background:var(--teal);color:#fff;padding:18px 28px}header h1{margin:0;font-size:22px}header .sub{opacity:.85;font-size:13px}
header a{float:right;margin-top:2px;padding:8px 14px;border:1px solid #fff;border-radius:6px;color:#fff;text-decoration:none;margin-left:8px}
main{padding:20px 28px;max-width:1500px}
.box{background:#fff;border:1px solid var(--bd);border-radius:10px;padding:16px 20px;margin-bottom:16px}
.lead{font-size:16px;margin:0 0 6px}
.note{color:var(--mut);font-size:13px}.warn{background:#fff7ed;border:1px solid #fed7aa;border-radius:8px;padding:10px 14px;margin:10px 0}
table{width:100%;border-collapse:collapse;overflow:clip}th,td{text-align:left;padding:6px 8px;border-bottom:1px solid var(--bd);vertical-align:top}
th{background:#f1f5f9;font-weight:600;font-size:12px;color:#334155}
.num{text-align:right}.mono{font-family:Consolas,monospace;font-size:12.5px;word-break:break-all}
.none{color:var(--mut);font-style:italic}
#q{width:100%;padding:9px 12px;border:1px solid var(--bd);border-radius:8px;font-size:14px;margin-bottom:12px}
.file h2{font-size:17px;margin:22px 0 2px}.file .cnt{font-weight:400;color:var(--mut);font-size:13px}
.path{color:var(--mut);font-size:12px;margin-bottom:8px;word-break:break-all}
.rec{background:#fff;border:1px solid var(--bd);border-left:4px solid var(--teal);border-radius:8px;margin:10px 0;padding:8px 12px}
.rh{display:flex;gap:14px;flex-wrap:wrap;margin-bottom:6px}.rk{font-family:Consolas,monospace;font-size:12.5px;font-weight:600}
.why{color:var(--teal);font-size:12.5px}
tr.me td{background:#f0fdfa}.loc{font-size:12px;color:#334155;word-break:break-all}.ctx{font-size:12px;color:var(--mut);word-break:break-all}
.pill{display:inline-block;border-radius:10px;padding:1px 8px;font-size:11px;font-weight:600;color:#fff;background:#64748b}
.c-pii{background:#7c3aed}.c-financial{background:#b45309}.c-credential{background:#dc2626}.c-system{background:#0369a1}.c-network{background:#0f766e}
.del{background:#fee2e2;color:#991b1b;border-radius:8px;padding:0 6px;font-size:11px}
footer{color:var(--mut);font-size:12px;padding:10px 28px 30px}
@media print{#q,header a{display:none}.rec{break-inside:avoid} }
</style></head><body>
<header><a href="report.html">Full report</a><a href="executive_report.html">Executive report</a>{{Branding.Mark()}}<h1>Find a person</h1>
<div class="sub">{{(c is not null ? E(c.Describe()) + " &middot; " : "")}}{{E(s.Tool)}} &middot; scan finished {{E(s.Generated)}}</div></header>
<main>
<div class="box"><p class="lead">{{lead}}</p><p class="note">{{searched}}</p>{{noticeHtml}}<p class="note">{{masked}}</p></div>
<div class="box"><h3 style="margin-top:0">Searched for</h3>
<table><thead><tr><th>Identifier</th><th>Value</th><th class="num">Records</th></tr></thead><tbody>{{ids}}</tbody></table></div>
<input id="q" placeholder="Filter the records: a file, a value, a location..." oninput="filter()">
{{nothing}}
<div id="recs">{{body}}</div>
</main>
<footer>{{Branding.Footer()}}<br>Forensic Offline is a rule-based triage aid: verify each record before acting on it. Rows marked "deleted" were recovered from a database's free space or journal. This report gathers one person's information in one place - store and share it as confidential (POPIA).</footer>
<script>
function filter(){const q=document.getElementById('q').value.toLowerCase();
document.querySelectorAll('.rec').forEach(r=>r.style.display=!q||r.textContent.toLowerCase().includes(q)?'':'none');
document.querySelectorAll('section.file').forEach(s=>s.style.display=[...s.querySelectorAll('.rec')].some(r=>r.style.display!=='none')?'':'none');}
</script>
</body></html>
""";
    }
}
