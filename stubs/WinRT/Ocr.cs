/*
 * Stand-in for Windows.Media.Ocr (OcrEngine, OcrResult, OcrLine), with only the members Core/Ocr.cs
 * calls. It hands the recognition on to the tesseract program (Debian's tesseract-ocr, with
 * tesseract-ocr-eng): the recogniser languages are the ones `tesseract --list-langs` lists, and
 * RecognizeAsync writes the bitmap to a temporary PNG, runs `tesseract FILE stdout` and returns its
 * non-empty lines. Without tesseract there is no recogniser language, both TryCreate methods return
 * null and Ocr.Available reads false, as on a Windows PC without an OCR language pack.
 */
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrLine(string text)
{
    public string Text { get; } = text;
}

public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
{
    public IReadOnlyList<OcrLine> Lines { get; } = lines;
}

public sealed class OcrEngine
{
    private readonly string _language;
    private OcrEngine(string language) => _language = language;

    /// <summary>The largest width or height, in pixels, a recogniser takes.</summary>
    public static uint MaxImageDimension => 10000;

    /// <summary>Tesseract's installed languages (its codes, such as "eng"), "osd" aside; none without tesseract.</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages => Installed.Value;

    private static readonly Lazy<IReadOnlyList<Language>> Installed = new(() =>
    {
        try
        {
            // The first line is a heading ("List of available languages ...").
            return Tesseract("--list-langs").Split('\n').Skip(1).Select(l => l.Trim())
                .Where(l => l.Length > 0 && l != "osd").Select(l => new Language(l)).ToList();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return []; // tesseract is not installed
        }
    });

    /// <summary>The user's language (as tesseract names it, such as "eng") when it is installed.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages() =>
        TryCreateFromLanguage(new Language(System.Globalization.CultureInfo.CurrentUICulture.ThreeLetterISOLanguageName));

    public static OcrEngine? TryCreateFromLanguage(Language language) =>
        AvailableRecognizerLanguages.Any(l => l.DisplayName == language.DisplayName) ? new OcrEngine(language.DisplayName) : null;

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Done<OcrResult>.Run(() =>
    {
        string file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            bitmap.Pixels.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            return new OcrResult(Tesseract($"\"{file}\" stdout -l {_language}").Split('\n')
                .Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l)).ToList());
        }
        finally
        {
            File.Delete(file);
        }
    });

    /// <summary>Runs tesseract and returns what it printed; fails with its message when it fails.</summary>
    private static string Tesseract(string arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("tesseract", arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        })!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException("tesseract: " + error.Result.Trim());
    }
}
