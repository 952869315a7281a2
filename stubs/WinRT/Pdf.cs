/*
 * Stand-in for Windows.Data.Pdf (PdfDocument, PdfPage, PdfPageRenderOptions), with only the members
 * Core/Ocr.cs calls. PdfPig reads the document, its page count and page sizes (in points). PdfPig
 * draws no text or vector art, so a page is rendered from the pictures on it - which is all a
 * scanned page holds - each drawn at its place on the page over the background colour, as PNG.
 */
using UglyToad.PdfPig.Content;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public Windows.UI.Color BackgroundColor { get; set; }
}

public sealed class PdfDocument
{
    private readonly UglyToad.PdfPig.PdfDocument _pdf;
    private PdfDocument(UglyToad.PdfPig.PdfDocument pdf) => _pdf = pdf;

    public uint PageCount => (uint)_pdf.NumberOfPages;

    /// <summary>Fails for bytes that are no PDF and for a PDF that needs a password to open.</summary>
    public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream stream) =>
        Done<PdfDocument>.Run(() => new PdfDocument(UglyToad.PdfPig.PdfDocument.Open(InMemoryRandomAccessStream.Rest(stream))));

    /// <summary>Counts from zero.</summary>
    public PdfPage GetPage(uint index) => new(_pdf.GetPage((int)index + 1));
}

public sealed class PdfPage : IDisposable
{
    private readonly Page _page;
    internal PdfPage(Page page) => _page = page;

    public Windows.Foundation.Size Size => new(_page.Width, _page.Height);

    public IAsyncAction RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) => Done<bool>.Run(() =>
    {
        double scale = options.DestinationWidth > 0 ? options.DestinationWidth / _page.Width : 1;
        var c = options.BackgroundColor;
        using var bitmap = new System.Drawing.Bitmap(Math.Max(1, (int)Math.Round(_page.Width * scale)), Math.Max(1, (int)Math.Round(_page.Height * scale)));
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.Clear(System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B));
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            foreach (var image in _page.GetImages())
            {
                // PNG where PdfPig can decode the samples, else the raw stream (a JPEG's own bytes).
                var bytes = image.TryGetPng(out var png) ? png : image.RawMemory.ToArray();
                System.Drawing.Image picture;
                try { picture = System.Drawing.Image.FromStream(new MemoryStream(bytes)); }
                catch (ArgumentException) { continue; } // a picture in a form neither can decode
                using (picture)
                {
                    // PDF places from the bottom-left corner, the bitmap counts from the top.
                    var b = image.BoundingBox;
                    g.DrawImage(picture, (float)(b.Left * scale), (float)((_page.Height - b.Top) * scale), (float)(b.Width * scale), (float)(b.Height * scale));
                }
            }
        }
        bitmap.Save(((InMemoryRandomAccessStream)output).Stream, System.Drawing.Imaging.ImageFormat.Png);
        return true;
    });

    public void Dispose() { }
}
