/*
 * Stand-in for the WinRT plumbing Core/Ocr.cs leans on, for running under Mono where Windows.winmd
 * and System.Runtime.WindowsRuntime are absent: the async operation types with AsTask, IBuffer with
 * AsBuffer, Windows.Foundation.Size, Windows.UI.Color and Windows.Globalization.Language. Only the
 * members Ocr.cs calls exist. The work runs synchronously and its result or failure is handed back
 * as an already completed Task.
 */
namespace Windows.Foundation
{
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncOperationWithProgress<TResult, TProgress> { }

    /// <summary>The page size as the PDF gives it.</summary>
    public struct Size(double width, double height)
    {
        public double Width { get; set; } = width;
        public double Height { get; set; } = height;
    }

    /// <summary>One finished operation: the task holds its result or its exception.</summary>
    internal sealed class Done<T>(Task<T> task) : IAsyncAction, IAsyncOperation<T>, IAsyncOperationWithProgress<T, T>
    {
        public Task<T> Task { get; } = task;

        public static Done<T> Run(Func<T> work)
        {
            try { return new(System.Threading.Tasks.Task.FromResult(work())); }
            catch (Exception e) { return new(System.Threading.Tasks.Task.FromException<T>(e)); }
        }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new() { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.Globalization
{
    /// <summary>A recogniser language.</summary>
    public sealed class Language(string displayName)
    {
        public string DisplayName { get; } = displayName;
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>Bytes handed to a stream's WriteAsync.</summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ArrayBuffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
        public uint Length => (uint)Data.Length;
    }

    public interface IRandomAccessStream : IDisposable
    {
        void Seek(ulong position);
    }

    /// <summary>A stream held in memory; the decoders and the PDF reader read it from its position on.</summary>
    public sealed class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal MemoryStream Stream { get; } = new();

        public Windows.Foundation.IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer) =>
            Windows.Foundation.Done<uint>.Run(() =>
            {
                var data = ((ArrayBuffer)buffer).Data;
                Stream.Write(data, 0, data.Length);
                return (uint)data.Length;
            });

        public void Seek(ulong position) => Stream.Position = (long)position;

        /// <summary>The bytes from the current position to the end.</summary>
        internal static byte[] Rest(IRandomAccessStream stream)
        {
            var s = ((InMemoryRandomAccessStream)stream).Stream;
            var bytes = new byte[s.Length - s.Position];
            s.Read(bytes, 0, bytes.Length);
            return bytes;
        }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.ArrayBuffer(source);
    }

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) => ((Done<bool>)source).Task;
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((Done<TResult>)(object)source).Task;
        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source) => ((Done<TResult>)(object)source).Task;
    }
}
