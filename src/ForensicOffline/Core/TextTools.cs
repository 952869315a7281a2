/*
 * Masks sensitive values down to a set number of readable characters, fingerprints values with a
 * keyed HMAC, and turns binary blobs into text. MaskSettings holds the leading and trailing counts
 * that Mask reads, and MaskSecret and GenericMask both pass their values through Mask.
 * BytesToTexts tries strict UTF-16LE or UTF-8 decoding and falls back to CarveStrings. PrepCarved
 * splits fields that sit glued together in carved text. PyFloat and IsPythonPrintable copy
 * Python's float formatting and its printability rule.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ForensicOffline.Core;

/// <summary>How much of a masked value stays readable. Defaults are 2/2.</summary>
public sealed record MaskSettings(int First = 2, int Last = 2)
{
    /// <summary>
    /// Matches the record's parameter defaults, so IsDefault is true for it.
    /// </summary>
    public static readonly MaskSettings Default = new(2, 2);

    /// <summary>
    /// Create clamps both counts to this limit; the primary constructor does not clamp, so direct
    /// construction can exceed it.
    /// </summary>
    public const int MaxShown = 8;

    public bool IsDefault => First == 2 && Last == 2;

    /// <summary>
    /// Clamps each count to 0..8, e.g. Create(-3, 20) gives First 0 and Last 8.
    /// </summary>
    public static MaskSettings Create(int first, int last) =>
        new(Math.Clamp(first, 0, MaxShown), Math.Clamp(last, 0, MaxShown));

    /// <summary>Plain description of the resulting mask.</summary>
    public string Describe()
    {
        // Patterns are tried in order, so (0, 0) is matched before either one-sided case.
        return (First, Last) switch
        {
            (0, 0) => "every character hidden",
            (_, 0) => $"first {First} character(s) shown",
            (0, _) => $"last {Last} character(s) shown",
            _ => $"first {First} and last {Last} character(s) shown",
        };
    }
}

public static class TextTools
{
    /// <summary>The configured mask: `First` leading chars + a * run + `Last`
    /// trailing chars. The * run is capped at 12 for long values; values of up to
    /// 8 characters show at most one at each end, values of up to 4 are hidden
    /// fully; emails keep their first character + ***@ + domain.</summary>
    public static string Mask(string value, MaskSettings? settings = null)
    {
        // A null settings argument falls back to 2/2.
        var s = settings ?? MaskSettings.Default;
        // The cheap Contains check runs before the regex, which needs the whole value to hold
        // exactly one @ and no whitespace.
        if (value.Contains('@') && EmailShape.IsMatch(value))
        {
            var at = value.IndexOf('@');
            var local = value[..at];
            var domain = value[(at + 1)..];
            if (local.Length <= 0 || s.First <= 0) return "***@" + domain;
            return local[..1] + "***@" + domain;
        }
        var n = value.Length;
        // Values of four characters or fewer become all asterisks of the same length, and an empty
        // value returns empty.
        if (n <= 4) return new string('*', n);
        int first, last;
        // Five to eight characters keep at most one character at each end, e.g. "12345678" with
        // 2/2 becomes "1******8".
        if (n <= 8)
        {
            first = Math.Min(s.First, 1);
            last = Math.Min(s.Last, 1);
        }
        else
        {
            first = s.First;
            last = s.Last;
            // Shrink so the middle always hides at least half the value.
            var maxShown = Math.Min(n - 4, n / 2);
            // Each pass trims the larger side and trims first on a tie. For n=10, maxShown is 5,
            // and 4/4 shrinks to first 2, last 3.
            while (first + last > maxShown)
            {
                if (first >= last) first--; else last--;
            }
        }
        // For long values the asterisk run stops at 12, so the output no longer shows the input
        // length. A 20-character value with 2/2 gives 2+12+2 = 16 characters.
        var hidden = n <= 8 ? n - first - last : Math.Min(n - first - last, 12);
        return value[..first] + new string('*', hidden) + value[(n - last)..];
    }

    /// <summary>Stable 16-hex-char HMAC-SHA256 fingerprint. Same value → same hash
    /// within a session, so duplicates still group; the real value never appears.
    /// A per-session random key is used because an unkeyed hash of a short value
    /// (phone, email) could be reversed by brute force.</summary>
    public static string ValueHash(string value, byte[] key)
        => Convert.ToHexStringLower(new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(value))).Substring(0, 16);

    /// <summary>Fresh random key for one hashing session.</summary>
    public static byte[] NewValueHashKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// \A and \z anchor the whole value, so it must be a non-empty local part, one @ and a
    /// non-empty domain, with no whitespace.
    /// </summary>
    static readonly Regex EmailShape = new(@"\A[^@\s]+@[^@\s]+\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Python's str.isprintable for one character: a plain space is
    /// printable; other separators, controls, format, surrogate, private-use and
    /// unassigned characters are not.</summary>
    public static bool IsPythonPrintable(char c) =>
        c == ' ' || char.GetUnicodeCategory(c) is not (
            UnicodeCategory.SpaceSeparator
            or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.PrivateUse
            or UnicodeCategory.Surrogate or UnicodeCategory.LineSeparator
            or UnicodeCategory.ParagraphSeparator or UnicodeCategory.OtherNotAssigned);

    /// <summary>Carves readable runs out of a binary blob: ASCII runs (6+ chars) and
    /// UTF-16LE runs (6+ chars), mirroring `strings -e l`.</summary>
    public static IEnumerable<(int Offset, string Text)> CarveStrings(byte[] data, int start, int length)
    {
        // end is exclusive, and start plus length must stay inside data. Yielded offsets count
        // from start, not from the array's beginning.
        var end = start + length;

        // ASCII runs.
        var i = start;
        // The first pass finds ASCII runs, where a tab counts as part of the run.
        while (i < end)
        {
            if (!IsAscii(data[i])) { i++; continue; }
            var j = i;
            while (j < end && IsAscii(data[j])) j++;
            // A run of six or more bytes is yielded. A shorter run is dropped, and scanning
            // resumes after it either way.
            if (j - i >= 6)
                yield return (i - start, Encoding.ASCII.GetString(data, i, j - i));
            i = j;
        }

        // UTF-16LE runs: printable byte followed by NUL byte.
        i = start;
        // The UTF-16LE pass rescans from start on its own, so the same bytes can show up in both
        // passes, with the ASCII results first.
        while (i + 1 < end)
        {
            // Each UTF-16 character needs a printable low byte, with tab excluded, followed by a
            // zero high byte.
            if (!IsPrintable(data[i]) || data[i + 1] != 0) { i++; continue; }
            var j = i;
            while (j + 1 < end && IsPrintable(data[j]) && data[j + 1] == 0) j += 2;
            // The run length in characters is the byte span halved, e.g. "h\0e\0l\0l\0o\0!\0"
            // spans 12 bytes and counts as 6, so it is yielded.
            if ((j - i) / 2 >= 6)
            {
                yield return (i - start, Encoding.Unicode.GetString(data, i, j - i));
                // An accepted run is skipped whole. A short one advances only one byte, so runs
                // starting at odd offsets are still found.
                i = j;
            }
            else i++;
        }
    }

    /// <summary>
    /// IsAscii differs from IsPrintable only in also accepting tab.
    /// </summary>
    static bool IsAscii(byte b) => b is >= 32 and <= 126 || b == 9;
    static bool IsPrintable(byte b) => b is >= 32 and <= 126;

    /// <summary>Turns a media blob into scannable text. NUL-heavy even-length
    /// blobs decode as UTF-16LE when mostly printable; other blobs decode whole
    /// when they are valid UTF-8. Anything else goes to the string carver.</summary>
    public static List<string> BytesToTexts(byte[] b)
    {
        // An empty blob returns an empty list before the NUL-ratio test.
        if (b.Length == 0) return [];
        var nulCount = 0;
        foreach (var x in b) if (x == 0) nulCount++;
        // More than a quarter NUL bytes selects the UTF-16 path, e.g. 8 bytes with 3 NULs gives 3
        // > 2. Blobs under 4 bytes always take the UTF-8 path.
        if (b.Length >= 4 && nulCount > b.Length / 4)
        {
            // Looks like UTF-16LE with NUL high bytes.
            if (b.Length % 2 == 0)
            {
                try
                {
                    // The strict decoder throws on invalid surrogates; the catch lets the blob
                    // fall through to carving. NUL-heavy blobs of odd length go straight to
                    // carving.
                    var s = StrictUtf16.GetString(b);
                    // More than 80% of the decoded characters must be printable, or the blob is
                    // carved instead.
                    if (s.Count(IsPythonPrintable) > s.Length * 0.8) return [s];
                }
                catch (DecoderFallbackException) { }
            }
        }
        else
        {
            // Valid UTF-8 is returned whole with no printability check; invalid bytes throw and
            // fall through to carving.
            try { return [StrictUtf8.GetString(b)]; }
            catch (DecoderFallbackException) { }
        }

        // Container blob: carve its readable runs like `strings` would.
        return [.. CarveStrings(b, 0, b.Length).Select(c => c.Text)];
    }

    /// <summary>Reduces a value to a few leading characters plus a fixed • run,
    /// so the hidden length doesn't show. Masked emails and values already ending
    /// in • are returned as they are.</summary>
    public static string MaskSecret(string value, MaskSettings? settings = null, bool alreadyMasked = false)
    {
        var s = settings ?? MaskSettings.Default;
        var text = alreadyMasked || value.EndsWith('•') ? value : Mask(value, s);
        // Masked emails and text already ending in • are returned as they are, so masking twice
        // gives the same result.
        if (text.Contains("***@", StringComparison.Ordinal) || text.EndsWith('•')) return text;
        // The thresholds apply to the masked text. "4111111111111111" masks to a 16-character
        // string starting "41", so shown is 2 and the result is "41••••••".
        var shown = Math.Min(s.First, text.Length > 8 ? 2 : text.Length > 4 ? 1 : 0);
        // TrimEnd drops asterisks that land in the kept prefix. "12345" masks to "1***5", keeps 1
        // character and becomes "1••••••".
        return text[..shown].TrimEnd('*') + "••••••";
    }

    /// <summary>
    /// No BOM is written, and invalid bytes throw instead of being replaced.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Little-endian with no BOM, and invalid input throws.
    /// </summary>
    static readonly UnicodeEncoding StrictUtf16 = new(false, false, true);
    /// <summary>
    /// A space goes after one of the listed suffixes only when a digit follows it, e.g.
    /// "example.com4242" becomes "example.com 4242".
    /// </summary>
    static readonly Regex TldGlue = new(@"(\.(?:com|org|net|gov|edu|mil|co|za|uk|io|local|lan|corp|info|biz))(?=\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A space goes between a letter and a run of six or more digits, e.g. "ab123456" becomes "ab
    /// 123456".
    /// </summary>
    static readonly Regex AlphaDigits = new(@"(?<=[A-Za-z])(?=\d{6,})", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The lookbehind needs six digits before a letter. After both splits, "af395773E08D" becomes
    /// "af 395773 E08D".
    /// </summary>
    static readonly Regex DigitsAlpha = new(@"(?<=\d{6})(?=[A-Za-z])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Repairs glue between adjacent carved fields: unescapes `\\` and `\"`
    /// when the run looks like escaped JSON, then splits digit runs from TLD
    /// suffixes and long digit runs from letters: `example.com4242`, `af395773E08D`.</summary>
    public static string PrepCarved(string s)
    {
        // Unescaping runs only when the text holds ": or \", which are signs of escaped JSON.
        if (s.Contains("\":") || s.Contains("\\\""))
            s = s.Replace(@"\\", @"\").Replace(@"\""", "\"");
        s = TldGlue.Replace(s, "$1 ");
        s = AlphaDigits.Replace(s, " ");
        s = DigitsAlpha.Replace(s, " ");
        return s;
    }

    /// <summary>Masks emails, card-like and phone-like number runs in free text.
    /// Letters untouched.</summary>
    public static string GenericMask(string t, MaskSettings? settings = null)
        => GenericMaskRx.Replace(t, m => Mask(m.Value, settings));

    /// <summary>
    /// Matches either an email-like token whose domain ends in a dot and two or more letters, or a
    /// run of at least six characters that starts and ends with a digit and may contain spaces and
    /// hyphens. For example "555-1234" matches and masks to "5******4".
    /// </summary>
    static readonly Regex GenericMaskRx = new(@"[^\s@]+@[^\s@]+\.[A-Za-z]{2,}|\d[\d -]{4,}\d",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Collapses every whitespace run to a single space (cell/line subtitles).</summary>
    public static string CollapseSpaces(string s) => Spaces.Replace(s, " ");

    /// <summary>Formats a double the way Python's repr does: shortest round-trip
    /// digits, Python's nan/inf spellings, a lower-case "e" with a signed
    /// two-digit exponent, and a trailing ".0" on whole numbers.</summary>
    public static string PyFloat(double d)
    {
        // NaN and the infinities are handled first because "R" would spell them as NaN and
        // Infinity.
        if (double.IsNaN(d)) return "nan";
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        // R: shortest form that round-trips
        var lean = d.ToString("R", CultureInfo.InvariantCulture);
        // Exponent forms get a lower-case e and a two-digit exponent, e.g. "1E-05" becomes
        // "1e-05", and they gain no ".0".
        if (lean.Contains('E'))
        {
            // "1.23456789012E-05" form: rewrite the exponent Python's way
            var bits = lean.Split('E');
            var exp = int.Parse(bits[1], CultureInfo.InvariantCulture);
            return bits[0] + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString("00", CultureInfo.InvariantCulture);
        }
        // Whole numbers get ".0": 3 gives "3.0", while "0.1" is left as it is.
        return lean.Contains('.') ? lean : lean + ".0";
    }
}
