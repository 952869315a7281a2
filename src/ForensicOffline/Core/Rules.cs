/*
 * The organisation's own rules for a scan, kept as one JSON file (rules.json, or the file given with
 * --config): computer-name prefixes and internal domains that become detections, values and
 * patterns to ignore, built-in detections switched off, and the organisation's own patterns.
 * Sample gives the example --init-config writes; Save and Load write and read the file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForensicOffline.Core;

public sealed class Rules
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public List<string> HostnamePrefixes { get; set; } = new();
    public List<string> InternalDomains { get; set; } = new();
    public List<string> AllowValues { get; set; } = new();
    public List<string> AllowPatterns { get; set; } = new();
    public List<string> DisabledDetectors { get; set; } = new();
    public List<CustomPattern> CustomPatterns { get; set; } = new();

    /// <summary>One of the organisation's own detections.</summary>
    public sealed class CustomPattern
    {
        public string? Id { get; set; }
        public string? Label { get; set; }
        public string? Category { get; set; }
        public int? Severity { get; set; }
        public string? Regex { get; set; }
        /// <summary>"i" for a case-insensitive pattern.</summary>
        public string? Flags { get; set; }
    }

    public static Rules Sample() => new()
    {
        HostnamePrefixes = ["WS-", "SRV-", "LT-"],
        InternalDomains = ["corp.example.local", "example.co.za"],
        AllowValues = ["noreply@example.co.za"],
        AllowPatterns = [@"^test\.[a-z]+@example\.co\.za$"],
        CustomPatterns = [new() { Id = "EMPLOYEE_NO", Label = "Employee number", Category = "PII", Severity = 2, Regex = @"\bEMP-\d{6}\b", Flags = "i" }],
    };

    public void Save(string path)
    {
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    public static Rules Load(string path) =>
        JsonSerializer.Deserialize<Rules>(File.ReadAllText(path), Json) ?? throw new InvalidDataException("the rules file is empty");
}
