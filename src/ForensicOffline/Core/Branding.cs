/*
 * The product's name and mark on every HTML page it writes: the page title, the brand block at the
 * top of the header (with its CSS) and the footer line. ReviewMarks reads an examiner's review of a
 * report folder (review.json: detector, value hash, "confirmed" or "false_positive").
 */
using System.Text.Json;

namespace ForensicOffline.Core;

public static class Branding
{
    public const string Name = "Forensic Offline";

    public static string Title(string page) => page + " - " + Name;

    public const string BrandCss =
        ".brand{display:flex;align-items:center;gap:12px;margin:0 0 12px}.brand img{width:38px;height:38px;border-radius:9px;box-shadow:0 0 0 1.5px rgba(255,255,255,.7);flex:none}.brand .bn{font-size:17px;font-weight:700;letter-spacing:.2px;line-height:1.15}.brand .by{font-weight:400;opacity:.9}.brand .tag{display:block;font-size:11.5px;font-weight:400;opacity:.8;letter-spacing:.2px}";

    private const string Logo = "data:image/svg+xml;base64,PHN2ZyB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciIHZpZXdCb3g9IjAgMCAzOCAzOCI+PHJlY3Qgd2lkdGg9IjM4IiBoZWlnaHQ9IjM4IiByeD0iOSIgZmlsbD0iIzBkOTQ4OCIvPjxjaXJjbGUgY3g9IjE2IiBjeT0iMTYiIHI9IjgiIGZpbGw9Im5vbmUiIHN0cm9rZT0iI2ZmZiIgc3Ryb2tlLXdpZHRoPSIzIi8+PHBhdGggZD0iTTIyIDIybDggOCIgc3Ryb2tlPSIjZmZmIiBzdHJva2Utd2lkdGg9IjQiIHN0cm9rZS1saW5lY2FwPSJyb3VuZCIvPjwvc3ZnPg==";

    public static string Mark() =>
        $"<div class=\"brand\"><img src=\"{Logo}\" alt=\"\"><span class=\"bn\">{Name}<span class=\"tag\">offline triage of personal and system information</span></span></div>";

    public static string Footer() => $"{Name} v{ScanJob.Version} &middot; made offline on the examiner's computer";
}

/// <summary>An examiner's review of the values in one report folder.</summary>
public sealed class ReviewMarks
{
    public const string FileName = "review.json";

    public sealed class Entry
    {
        public string Detector { get; set; } = "";
        public string Hash { get; set; } = "";
        /// <summary>"confirmed" or "false_positive".</summary>
        public string Mark { get; set; } = "";
    }

    public List<Entry> Marks { get; set; } = new();

    public Entry? Get(string detector, string hash) => Marks.FirstOrDefault(m => m.Detector == detector && m.Hash == hash);

    /// <summary>The folder's marks; none when it has no review file.</summary>
    public static ReviewMarks Load(string folder)
    {
        var path = Path.Combine(folder, FileName);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<ReviewMarks>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new()
            : new();
    }
}
