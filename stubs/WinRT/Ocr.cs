/*
 * Stand-in for Windows.Media.Ocr (OcrEngine, OcrResult, OcrLine), with only the members Core/Ocr.cs
 * calls. IT RECOGNISES NOTHING: no OCR engine is served here whose native parts load under Mono on
 * Linux x86 and Arm, so this machine has no recogniser language - AvailableRecognizerLanguages is
 * empty and both TryCreate methods return null, and Ocr.Available reads false, as on a Windows PC
 * without an OCR language pack.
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
    private OcrEngine() { }

    /// <summary>The largest width or height, in pixels, a recogniser takes.</summary>
    public static uint MaxImageDimension => 10000;

    /// <summary>None: there is no recogniser on this machine.</summary>
    public static IReadOnlyList<Language> AvailableRecognizerLanguages { get; } = [];

    public static OcrEngine? TryCreateFromUserProfileLanguages() => null;

    public static OcrEngine? TryCreateFromLanguage(Language language) =>
        AvailableRecognizerLanguages.Any(l => l.DisplayName == language.DisplayName) ? new OcrEngine() : null;

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => Done<OcrResult>.Run(() => new OcrResult([]));
}
