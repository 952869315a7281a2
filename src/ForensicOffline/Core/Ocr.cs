/*
 * Wraps the Windows OCR engine behind blocking calls. Each entry point copies the caller's bytes
 * into an in-memory WinRT stream and decodes or renders a bitmap. Recognise rescales that bitmap
 * and runs the one shared engine under a lock. The engine is created on first use and stays null
 * for the life of the process if no recogniser can be built; Image then returns null and PdfPages
 * an empty list. Failures are recorded per thread in LastError instead of thrown, except
 * out-of-memory and, for PDF pages, cancellation.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using WinRt = Windows.Foundation;
using WinGlobalization = Windows.Globalization;
using WinMedia = Windows.Media.Ocr;
using WinData = Windows.Data.Pdf;
using WinGraphics = Windows.Graphics.Imaging;
using WinStorage = Windows.Storage.Streams;

namespace ForensicOffline.Core;

/// <summary>
/// Recognises text that is in the data only as pixels - a photograph, a scanned form or a PDF page without
/// a text layer - with the OCR engine that ships with Windows. The work is done on this machine.
/// </summary>
public static class Ocr
{
    /// <summary>The last failure on the calling thread, so a caller that got no text can tell why.</summary>
    [ThreadStatic] public static string? LastError;


    /// <summary>
    /// The recogniser, created once: from the user's profile languages, otherwise from the first installed
    /// recogniser language that can be constructed; null when none can.
    /// </summary>
    private static readonly Lazy<WinMedia.OcrEngine?> Engine = new(() =>
    {
        // Because this catch returns null, a throwing WinRT call is cached as "no engine" and the
        // Lazy never retries.
        try
        {
            // The user's profile languages are tried first, then each installed recogniser
            // language in turn.
            return WinMedia.OcrEngine.TryCreateFromUserProfileLanguages()
                   ?? WinMedia.OcrEngine.AvailableRecognizerLanguages
                                       .Select(l => WinMedia.OcrEngine.TryCreateFromLanguage(l))
                                       .FirstOrDefault(e => e != null);
        }
        catch (Exception)
        {
            return null;
        }
    });

    /// <summary>True when this machine has an OCR language pack; when false the rest of this class does nothing.</summary>
    public static bool Available => Engine.Value != null;

    /// <summary>Names of the languages this machine can recognise; empty when they cannot be read.</summary>
    public static string Languages
    {
        get
        {
            try
            {
                // Display names joined with ", ".
                return string.Join(", ", WinMedia.OcrEngine.AvailableRecognizerLanguages.Select(l => l.DisplayName));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    /// <summary>Recognises the text in an encoded image; null when OCR is unavailable or fails.</summary>
    public static string? Image(byte[] data)
    {
        // Returns null without setting LastError when there is no engine.
        var engine = Engine.Value;
        if (engine == null)
        {
            return null;
        }
        try
        {
            using var stream = new WinStorage.InMemoryRandomAccessStream();
            // GetAwaiter().GetResult() blocks the calling thread; the stream is rewound because
            // writing leaves its position at the end, where the decoder would read nothing.
            stream.WriteAsync(data.AsBuffer()).AsTask().GetAwaiter().GetResult();
            stream.Seek(0);
            var decoder = WinGraphics.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            return Recognise(engine, decoder);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Anything but out-of-memory is recorded and reported as null.
            LastError = e.Message;
            return null;
        }
    }

    private static string? Recognise(WinMedia.OcrEngine engine, WinGraphics.BitmapDecoder decoder)
    {
        // An image larger than MaxImageDimension is scaled down rather than failed.
        var max = WinMedia.OcrEngine.MaxImageDimension;
        var w = decoder.PixelWidth;
        var h = decoder.PixelHeight;
        // A small image is enlarged towards 1600 pixels, at most 2.5 times, so small print can be read.
        var scale = Math.Max(w, h) > max ? max / (double)Math.Max(w, h)
                  : Math.Max(w, h) < 1200 ? Math.Min(2.5, 1600d / Math.Max(1, Math.Max(w, h))) : 1d;
        // From the scale above: 800×600 gives min(2.5, 1600/800) = 2, so 1600×1200; 400×300 gives
        // 4, capped at 2.5, so 1000×750; between 1200 and MaxImageDimension the size is kept.
        // Math.Max(1, …) avoids division by zero and a zero-pixel bitmap.
        var transform = new WinGraphics.BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(w * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(h * scale)),
            InterpolationMode = WinGraphics.BitmapInterpolationMode.Fant,
        };
        // EXIF orientation is applied, so a photograph taken sideways is turned upright before
        // recognition.
        using var bitmap = decoder.GetSoftwareBitmapAsync(
            WinGraphics.BitmapPixelFormat.Bgra8, WinGraphics.BitmapAlphaMode.Premultiplied,
            transform, WinGraphics.ExifOrientationMode.RespectExifOrientation,
            WinGraphics.ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult();
        WinMedia.OcrResult result;
        lock (Gate)
        {
            // The engine is shared, so one recognition runs at a time.
            result = engine.RecognizeAsync(bitmap).AsTask().GetAwaiter().GetResult();
        }
        // Recognised lines are joined with \n; an image with no text gives an empty string, not
        // null.
        return string.Join("\n", result.Lines.Select(l => l.Text));
    }

    /// <summary>
    /// Guards the shared engine across threads.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Renders the given 1-based pages of a PDF and recognises their text, for when its text layer is absent
    /// or wrong. A page out of range is skipped, and a page that fails is skipped with its reason in
    /// <see cref="LastError"/>.
    /// </summary>
    public static List<(int Page, string? Text)> PdfPages(byte[] pdf, IEnumerable<int> pages, CancellationToken cancel = default)
    {
        // Only pages that rendered and were recognised appear; out-of-range and failed pages are
        // absent.
        var result = new List<(int Page, string? Text)>();
        var engine = Engine.Value;
        if (engine == null)
        {
            return result;
        }
        try
        {
            using var stream = new WinStorage.InMemoryRandomAccessStream();
            stream.WriteAsync(pdf.AsBuffer()).AsTask().GetAwaiter().GetResult();
            stream.Seek(0);
            // A PDF that cannot be loaded lands in the outer catch, giving an empty list and a
            // LastError message.
            var document = WinData.PdfDocument.LoadFromStreamAsync(stream).AsTask().GetAwaiter().GetResult();
            foreach (var page in pages)
            {
                // Checked before each page; the exception escapes both catches to the caller.
                cancel.ThrowIfCancellationRequested();
                if (page < 1 || page > document.PageCount)
                {
                    continue;
                }
                try
                {
                    // GetPage counts from zero, hence page - 1.
                    using var p = document.GetPage((uint)(page - 1));
                    using var rendered = new WinStorage.InMemoryRandomAccessStream();
                    // 200 dpi off the page size PDF carries (points, 72/inch), clamped to what the
                    // engine accepts - a name on a scanned form is smaller than 72dpi lets it read.
                    var width = (uint)Math.Clamp(p.Size.Width * 200 / 72, 800, Math.Min(4000, WinMedia.OcrEngine.MaxImageDimension));
                    // A page 595 points wide gives 595 × 200 / 72 ≈ 1652.8, truncated to 1652
                    // pixels; a 200-point page is raised to 800. Pages are rendered on a white
                    // background.
                    p.RenderToStreamAsync(rendered, new WinData.PdfPageRenderOptions
                    {
                        DestinationWidth = width,
                        BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
                    }).AsTask().GetAwaiter().GetResult();
                    // Rewound so the decoder reads the rendered image from its start.
                    rendered.Seek(0);
                    var decoder = WinGraphics.BitmapDecoder.CreateAsync(rendered).AsTask().GetAwaiter().GetResult();
                    result.Add((page, Recognise(engine, decoder)));
                }
                catch (Exception e) when (e is not OperationCanceledException && e is not OutOfMemoryException)
                {
                    LastError = e.Message; // one page that fails does not stop the rest
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException && e is not OutOfMemoryException)
        {
            // Reached when the PDF itself cannot be read; pages already recognised are still
            // returned.
            LastError = e.Message;
        }
        return result;
    }

    /// <summary>The page count of a PDF, 0 when it cannot be opened at all.</summary>
    public static int PdfPageCount(byte[] pdf)
    {
        // Needs no OCR engine, so it works when Available is false.
        try
        {
            using var stream = new WinStorage.InMemoryRandomAccessStream();
            stream.WriteAsync(pdf.AsBuffer()).AsTask().GetAwaiter().GetResult();
            stream.Seek(0);
            var d = WinData.PdfDocument.LoadFromStreamAsync(stream).AsTask().GetAwaiter().GetResult();
            return (int)d.PageCount;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LastError = e.Message;
            return 0;
        }
    }
}
