/*
 * The built-in detections and the helpers around them. All lists the regex rules in priority order
 * (an earlier rule wins an overlap); Build adds the organisation's computer names, domains and own
 * patterns from the rules file and drops the switched-off ones. MatchField finds the field rule a
 * column or key name implies (password, first_name, phone ...) for values no regex recognises.
 * Severity is 3 High, 2 Medium, 1 Low; SeverityWeight turns it into the per-file risk score.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>
/// Everything here is static, so the built-in detectors and the field rules are built once and
/// shared by every scan; Build returns a new list for each scan and leaves All untouched.
/// </summary>
public static class Detectors
{
    /// <summary>
    /// Build checks a custom pattern's upper-cased category against this list; a category not
    /// listed here is stored as PII.
    /// </summary>
    public static readonly string[] Categories = ["PII", "FINANCIAL", "CREDENTIAL", "SYSTEM", "NETWORK"];

    /// <summary>How long an organisation's own pattern may run on one value.</summary>
    public static readonly TimeSpan CustomTimeout = TimeSpan.FromMilliseconds(250);

    /// <summary>Placeholder values that are no data at all.</summary>
    public static readonly HashSet<string> EmptyValues = new(StringComparer.Ordinal)
        { "", "-", "--", "0", "null", "none", "nil", "n/a", "na", "undefined", "unknown", "true", "false", "[]", "{}", "''", "\"\"" };

    /// <summary>
    /// Compiled applies only to the built-in and organisation patterns made through D. Custom
    /// patterns in Build leave it out and get CustomTimeout instead.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.Compiled | RegexOptions.CultureInvariant;

    /// <summary>
    /// group names the capture that holds the value, with 0 for the whole match. A validator
    /// returns null to reject a match and any other string to keep it: "" for a plain match, or a
    /// short note such as Ip's "private address".
    /// </summary>
    private static Detector D(string id, string label, string cat, int sev, string rx, Validator? v = null, int group = 0,
        RegexOptions extra = RegexOptions.None) =>
        new() { Id = id, Label = label, Category = cat, Severity = sev, Regex = new Regex(rx, Opt | extra), Validator = v, Group = group };

    /// <summary>Names found through the names list (NameFinder), not through a regex.</summary>
    public static readonly Detector PersonName = new()
        { Id = "PERSON_NAME", Label = "Person name", Category = "PII", Severity = 2, Regex = new Regex("(?!)") };

    /// <summary>
    /// PersonName is not in this list, so a scan only gets name detections through the names list.
    /// </summary>
    public static readonly IReadOnlyList<Detector> All =
    [
        D("PRIVATE_KEY", "Private key", "CREDENTIAL", 3, @"-----BEGIN (?:RSA |EC |DSA |OPENSSH |ENCRYPTED )?PRIVATE KEY-----"),
        D("JWT", "JSON web token", "CREDENTIAL", 3, @"\beyJ[A-Za-z0-9_-]{8,}\.eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}"),
        D("AWS_KEY", "AWS access key", "CREDENTIAL", 3, @"\b(?:AKIA|ASIA)[0-9A-Z]{16}\b"),
        D("URL_CREDENTIALS", "Password in a URL", "CREDENTIAL", 3, @"\b[a-z][a-z0-9+.-]{1,15}://[^\s:/@]{1,64}:([^\s/@]{1,128})@", group: 1, extra: RegexOptions.IgnoreCase),
        D("PASSWORD", "Password", "CREDENTIAL", 3, @"\b(?:password|passwd|pwd|pass)\s*[:=]\s*[""']?([^\s""',;&]{3,128})", group: 1, extra: RegexOptions.IgnoreCase),
        D("API_TOKEN", "API key or token", "CREDENTIAL", 3, @"\b(?:api[_-]?key|access[_-]?token|secret|auth[_-]?token|bearer)\s*[:=]?\s*[""']?([A-Za-z0-9_\-\.]{16,256})", group: 1, extra: RegexOptions.IgnoreCase),
        D("CARD_NUMBER", "Payment card number", "FINANCIAL", 3, @"(?<![\d-])(?:\d[ -]?){12,18}\d(?![\d-])", Card),
        D("IBAN", "IBAN", "FINANCIAL", 3, @"\b[A-Z]{2}\d{2}(?: ?[A-Z0-9]{4}){2,7}(?: ?[A-Z0-9]{1,4})?\b", Iban),
        D("SA_ID", "South African ID number", "PII", 3, @"(?<!\d)\d{13}(?!\d)", SaId),
        D("PASSPORT_ZA", "South African passport number", "PII", 3, @"\b(?:passport)\D{0,20}([A-Z]?\d{8,9})\b", group: 1, extra: RegexOptions.IgnoreCase),
        D("TAX_REF_ZA", "SARS tax reference", "PII", 3, @"\b(?:tax\s*(?:ref|reference|no|number))\D{0,20}([0-3]\d{9})\b", group: 1, extra: RegexOptions.IgnoreCase),
        D("MEDICAL_AID", "Medical aid number", "PII", 3, @"\b(?:medical\s*aid|member)\s*(?:no|number|#)\D{0,10}(\d{6,12})\b", group: 1, extra: RegexOptions.IgnoreCase),
        D("EMAIL", "Email address", "PII", 2, @"\b[A-Za-z0-9._%+-]{1,64}@(?:[A-Za-z0-9-]{1,63}\.)+[A-Za-z]{2,24}\b"),
        D("PHONE_ZA", "South African phone number", "PII", 2, @"(?<![\w+])(?:\+27|0027|0)[ -]?[1-8]\d(?:[ -]?\d){7}(?!\d)"),
        D("PHONE_INTL", "Phone number", "PII", 2, @"(?<![\w+])\+[1-9]\d{0,2}[ -]?\(?\d{1,4}\)?(?:[ -]?\d){6,10}(?!\d)"),
        D("GPS_COORDS", "GPS coordinates", "PII", 2, @"(?<![\d.])-?(?:[1-8]?\d)\.\d{4,8},\s?-?(?:1[0-7]\d|[1-9]?\d)\.\d{4,8}(?![\d.])"),
        D("WINDOWS_SID", "Windows account SID", "SYSTEM", 2, @"\bS-1-5-21-\d{6,10}-\d{6,10}-\d{6,10}-\d{3,10}\b"),
        D("USER_PROFILE", "Windows user name (profile path)", "SYSTEM", 2, @"\b[A-Za-z]:\\(?:Users|Documents and Settings)\\([^\\/:*?""<>|\r\n]{1,64})\\", UserFolder, 1, RegexOptions.IgnoreCase),
        D("DOMAIN_USER", "Domain account", "SYSTEM", 2, @"\b[A-Z][A-Z0-9-]{1,14}\\([A-Za-z][A-Za-z0-9._-]{1,63})\b", group: 0),
        D("IPV4", "IPv4 address", "NETWORK", 1, @"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?![\d.])", Ip),
        D("MAC_ADDRESS", "MAC address", "NETWORK", 1, @"\b[0-9A-Fa-f]{2}(?:[:-][0-9A-Fa-f]{2}){5}\b"),
    ];

    /// <summary>The detections for one scan: the built-ins less the switched-off ones, then the rules file's own.</summary>
    public static List<Detector> Build(Rules rules, List<string> warnings)
    {
        // Ids are compared without case, so "email" switches off EMAIL. ORG_HOSTNAME and ORG_FQDN
        // can be switched off here too, although they are not in All.
        var off = new HashSet<string>(rules.DisabledDetectors, StringComparer.OrdinalIgnoreCase);
        var list = All.Where(d => !off.Contains(d.Id)).ToList();
        // Prefixes are trimmed, blank ones are dropped and the rest are escaped, so they match
        // literally. With "WS-", the pattern matches "WS-0421" and also "ws-0421", because of
        // IgnoreCase. The doubled braces in the interpolated string give {1,15}.
        var prefixes = rules.HostnamePrefixes.Where(p => p.Trim().Length > 0).Select(p => Regex.Escape(p.Trim())).ToList();
        if (prefixes.Count > 0 && !off.Contains("ORG_HOSTNAME"))
            list.Add(D("ORG_HOSTNAME", "Organisation computer name", "SYSTEM", 2, $@"\b(?:{string.Join("|", prefixes)})[A-Za-z0-9-]{{1,15}}\b", extra: RegexOptions.IgnoreCase));
        // Leading dots are trimmed, so ".corp.example.local" and "corp.example.local" give the
        // same rule. At least one label must come before a listed domain, so
        // "fs01.corp.example.local" matches but the bare domain does not. A match followed
        // directly by '@' is dropped.
        var domains = rules.InternalDomains.Where(p => p.Trim().Length > 0).Select(p => Regex.Escape(p.Trim().TrimStart('.'))).ToList();
        if (domains.Count > 0 && !off.Contains("ORG_FQDN"))
            list.Add(D("ORG_FQDN", "Internal host name", "NETWORK", 2, $@"\b(?:[A-Za-z0-9-]{{1,63}}\.)+(?:{string.Join("|", domains)})\b(?!@)", extra: RegexOptions.IgnoreCase));
        // Custom patterns come after the built-in and organisation detections, so they rank last.
        // A bad pattern is skipped with a warning and the rest still load.
        foreach (var c in rules.CustomPatterns)
        {
            // The Regex constructor throws ArgumentException for a pattern that doesn't parse,
            // which the catch below turns into a warning.
            try
            {
                // An 'i' anywhere in Flags makes the pattern case-insensitive. Custom patterns are
                // not compiled but carry CustomTimeout, so a pattern that runs too long on one
                // value throws a timeout at match time rather than stalling the scan.
                var options = RegexOptions.CultureInvariant | ((c.Flags ?? "").Contains('i') ? RegexOptions.IgnoreCase : RegexOptions.None);
                // Severity is clamped to 1-3: 5 becomes 3, 0 becomes 1 and a missing severity
                // becomes 2. An unnamed pattern gets the id "CUSTOM", so several unnamed patterns
                // share that id.
                var cat = (c.Category ?? "PII").ToUpperInvariant();
                list.Add(new Detector
                {
                    Id = string.IsNullOrWhiteSpace(c.Id) ? "CUSTOM" : c.Id!, Label = c.Label ?? "Custom pattern",
                    Category = Categories.Contains(cat) ? cat : "PII", Severity = Math.Clamp(c.Severity ?? 2, 1, 3),
                    Regex = new Regex(c.Regex ?? "", options, CustomTimeout),
                });
            }
            catch (ArgumentException ex) { warnings.Add($"Skipping invalid custom pattern {c.Id}: {ex.Message}"); }
        }
        // The order is: built-ins that are still on, then ORG_HOSTNAME, then ORG_FQDN, then custom
        // patterns in file order.
        return list;
    }

    /// <summary>
    /// Any value above 3 counts as High, and 1, 0 or a negative value counts as Low. SeverityWeight
    /// below follows the same bands; for example, two unique High values and three unique Medium
    /// values give 2×25 + 3×5 = 65 points.
    /// </summary>
    public static string SeverityName(int severity) => severity switch { >= 3 => "High", 2 => "Medium", _ => "Low" };

    /// <summary>Risk points of one unique value: High 25, Medium 5, Low 1 (see Reports.RiskRating).</summary>
    public static int SeverityWeight(int severity) => severity switch { >= 3 => 25, 2 => 5, _ => 1 };

    /// <summary>
    /// FIELD_USERNAME comes from FieldRules, while the other two are regex detectors in All. The
    /// lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> Usernames = new(StringComparer.OrdinalIgnoreCase)
        { "USER_PROFILE", "DOMAIN_USER", "FIELD_USERNAME" };

    /// <summary>Detections whose value is a user or account name (shown in full with --show-usernames).</summary>
    public static bool IsUsername(string detector) => Usernames.Contains(detector);

    /// <summary>A detection implied by a field or column name.</summary>
    public sealed class FieldRule
    {
        public required string Id { get; init; }
        public required string Label { get; init; }
        public required string Category { get; init; }
        public required int Severity { get; init; }
        /// <summary>
        /// The pattern has no IgnoreCase, because it is only tested against keys that NormaliseKey
        /// has already lower-cased.
        /// </summary>
        public required Regex Key { get; init; }
    }

    /// <summary>
    /// The alternatives must make up whole underscore-separated words, with any words before or
    /// after them. "customer_first_name" and "user_pin_code" match, but "pinned" does not match
    /// "pin". Because FieldRules is tried in order, "customer_first_name" hits FIELD_NAME (severity
    /// 2) before FIELD_NAME_GENERIC, and "account_name" hits FIELD_USERNAME rather than
    /// FIELD_ACCOUNT.
    /// </summary>
    private static FieldRule F(string id, string label, string cat, int sev, string key) =>
        new() { Id = id, Label = label, Category = cat, Severity = sev, Key = new Regex(@"\A(?:[a-z0-9]+_)*(?:" + key + @")(?:_[a-z0-9]+)*\z", Opt) };

    /// <summary>In order: the first whose pattern matches the normalised key wins.</summary>
    private static readonly FieldRule[] FieldRules =
    [
        F("FIELD_PASSWORD", "Password (by field name)", "CREDENTIAL", 3, "password|passwd|pwd|passcode|pin|secret|api_?key|access_?token|auth_?token|refresh_?token|private_?key"),
        F("FIELD_GOVID", "ID or passport number (by field name)", "PII", 3, "id_?number|id_?no|national_?id|identity_?number|ssn|passport(?:_?(?:no|number))?"),
        F("FIELD_SPECIAL", "Special personal information (by field name)", "PII", 3, "race|ethnicity|religion|health|diagnosis|medical|disability|sexual_?orientation|criminal|biometric|trade_?union"),
        F("FIELD_ACCOUNT", "Bank account (by field name)", "FINANCIAL", 3, "account_?(?:no|number)|bank_?account|iban|card_?number|cvv|branch_?code"),
        F("FIELD_DOB", "Date of birth (by field name)", "PII", 2, "dob|date_?of_?birth|birth_?date|birthday"),
        F("FIELD_USERNAME", "Username (by field name)", "SYSTEM", 2, "user_?name|username|login|user_?id|account_?name|samaccountname|upn"),
        F("FIELD_NAME", "Name (by field name)", "PII", 2, "first_?name|given_?name|fname|forename|last_?name|surname|lname|family_?name|full_?name|maiden_?name"),
        F("FIELD_CONTACT", "Contact details (by field name)", "PII", 2, "phone|telephone|tel|mobile|cell|cellphone|fax|e_?mail|email_?address"),
        F("FIELD_ADDRESS", "Address (by field name)", "PII", 2, "address|street|addr|postal_?code|zip_?code|suburb|residential"),
        F("FIELD_NAME_GENERIC", "Name (by field name)", "PII", 1, "name|contact|customer|client|patient|employee"),
    ];

    /// <summary>"FirstName", "first-name" and "First Name" all give "first_name".</summary>
    public static string NormaliseKey(string key)
    {
        // An underscore goes in only where a lowercase letter or digit meets an uppercase letter,
        // so "FirstName" becomes "first_name", but "IDNumber" becomes "idnumber", which
        // FIELD_GOVID's "id_?number" still matches. A null key gives "".
        string s = Regex.Replace(key ?? "", "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant();
        // Each run of anything other than a-z and 0-9, including non-ASCII letters, becomes one
        // underscore, and edge underscores are trimmed: "First Name" and "first--name" both give
        // "first_name".
        return Regex.Replace(s, "[^a-z0-9]+", "_").Trim('_');
    }

    public static FieldRule? MatchField(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string norm = NormaliseKey(key);
        // A key that normalises to nothing (for example "__") gets no rule, and neither does one
        // longer than 64 characters.
        if (norm.Length == 0 || norm.Length > 64) return null;
        return FieldRules.FirstOrDefault(r => r.Key.IsMatch(norm));
    }

    /// <summary>A South African ID number: a real birth date, citizenship 0-2 and a Luhn check digit.</summary>
    public static string? SaId(string? value, string text, int start, int end)
    {
        // Only exactly 13 ASCII digits pass; the value is not trimmed or stripped first.
        if (value is null || value.Length != 13 || !value.All(char.IsAsciiDigit)) return null;
        // The first six digits must form a real date as yyMMdd, so 800230 (30 February) rejects
        // the value.
        if (!DateTime.TryParseExact(value[..6], "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) return null;
        // value[10] is the eleventh digit. Above '2' rejects the value before the Luhn sum is
        // worked out.
        if (value[10] > '2' || !Luhn(value)) return null;
        return "";
    }

    /// <summary>
    /// Starting from the rightmost digit, every second digit is doubled, and 9 is taken off any
    /// result above 9. For "79927398713" the undoubled digits sum to 42 and the doubled ones to 28,
    /// giving 70, which is valid. Callers pass digits only.
    /// </summary>
    private static bool Luhn(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1 && (d *= 2) > 9) d -= 9;
            sum += d;
        }
        return sum % 10 == 0;
    }

    private static string? Card(string? value, string text, int start, int end)
    {
        // Spaces and dashes from the match are dropped before counting. A 13-19 digit run that
        // passes Luhn is still rejected unless it starts with 2, 3, 4, 5 or 6.
        string d = new((value ?? "").Where(char.IsAsciiDigit).ToArray());
        if (d.Length is < 13 or > 19 || !Luhn(d)) return null;
        return d[0] is '3' or '4' or '5' or '6' or '2' ? "" : null;
    }

    /// <summary>
    /// This is the ISO 13616 mod-97 check. Spaces are removed, the first four characters are moved
    /// to the end and each letter becomes two digits (A=10 … Z=35, so W gives "32").
    /// </summary>
    private static string? Iban(string? value, string text, int start, int end)
    {
        string s = (value ?? "").Replace(" ", "");
        if (s.Length < 15) return null;
        string r = s[4..] + s[..4];
        int mod = 0;
        foreach (char c in r)
            foreach (char x in char.IsDigit(c) ? c.ToString() : (c - 'A' + 10).ToString(CultureInfo.InvariantCulture))
                mod = (mod * 10 + (x - '0')) % 97;
        return mod == 1 ? "" : null;
    }

    private static string? Ip(string? value, string text, int start, int end) =>
        value is "0.0.0.0" or "127.0.0.1" or "255.255.255.255" ? null : value!.StartsWith("10.", StringComparison.Ordinal)
            || value.StartsWith("192.168.", StringComparison.Ordinal) ? "private address" : "";

    /// <summary>
    /// The shared profile folders Public, Default and All Users are not people, and a folder name
    /// containing '%' is rejected, so these give no user name.
    /// </summary>
    private static string? UserFolder(string? value, string text, int start, int end) =>
        value is null || value.Equals("Public", StringComparison.OrdinalIgnoreCase) || value.Equals("Default", StringComparison.OrdinalIgnoreCase)
            || value.Equals("All Users", StringComparison.OrdinalIgnoreCase) || value.Contains('%') ? null : "";
}
