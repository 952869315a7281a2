/*
 * Stand-in for Windows.Graphics.Imaging (BitmapDecoder, BitmapTransform, SoftwareBitmap), with only
 * the members Core/Ocr.cs calls. Decoding, EXIF orientation and scaling are done by System.Drawing
 * (libgdiplus under Mono): PNG, JPEG, GIF, TIFF and BMP.
 */
using System.Drawing.Drawing2D;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Bgra8 = 87 }
public enum BitmapAlphaMode { Premultiplied = 0 }
public enum BitmapInterpolationMode { Fant = 3 }
public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }
public enum ColorManagementMode { DoNotColorManage = 0 }

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }
}

/// <summary>Decoded pixels, 32-bit premultiplied BGRA.</summary>
public sealed class SoftwareBitmap(System.Drawing.Bitmap pixels) : IDisposable
{
    internal System.Drawing.Bitmap Pixels { get; } = pixels;
    public void Dispose() => Pixels.Dispose();
}

public sealed class BitmapDecoder
{
    private readonly byte[] _data;
    private BitmapDecoder(byte[] data, System.Drawing.Size size) { _data = data; PixelWidth = (uint)size.Width; PixelHeight = (uint)size.Height; }

    public uint PixelWidth { get; }
    public uint PixelHeight { get; }

    /// <summary>Reads the stream from its position; fails here when the bytes are no picture.</summary>
    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Done<BitmapDecoder>.Run(() =>
    {
        var data = InMemoryRandomAccessStream.Rest(stream);
        using var image = System.Drawing.Image.FromStream(new MemoryStream(data));
        return new BitmapDecoder(data, image.Size);
    });

    /// <summary>
    /// The format, alpha and colour arguments and the transform's InterpolationMode are ignored in
    /// this stub, which always returns 32-bit premultiplied ARGB drawn with high-quality bicubic
    /// filtering; the Windows decoder converts to the pixel format and alpha mode asked for and
    /// scales with the interpolation mode set on the transform.
    /// </summary>
    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha,
        BitmapTransform transform, ExifOrientationMode exif, ColorManagementMode colour) => Done<SoftwareBitmap>.Run(() =>
    {
        using var image = System.Drawing.Image.FromStream(new MemoryStream(_data));
        // EXIF tag 0x0112: 3 upside down, 6 turned right, 8 turned left (2, 4, 5, 7 mirrored).
        if (exif == ExifOrientationMode.RespectExifOrientation && Array.IndexOf(image.PropertyIdList, 0x0112) >= 0)
        {
            image.RotateFlip(image.GetPropertyItem(0x0112).Value[0] switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone, 4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX, 6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
            });
        }
        int w = transform.ScaledWidth > 0 ? (int)transform.ScaledWidth : image.Width;
        int h = transform.ScaledHeight > 0 ? (int)transform.ScaledHeight : image.Height;
        var bitmap = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(image, 0, 0, w, h);
        return new SoftwareBitmap(bitmap);
    });
}
