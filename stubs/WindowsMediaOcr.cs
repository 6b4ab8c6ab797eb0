// Stand-in for Windows' OCR engine (Windows.Media.Ocr with Windows.Graphics.Imaging,
// Windows.Storage.Streams and Windows.Globalization), for the build on other hosts. RecognizeAsync hands
// the bitmap's pixels to Debian's tesseract (packages tesseract-ocr and tesseract-ocr-eng) through its
// command line, as a PPM image, and returns the text that it reads, its lines joined by spaces. The
// engines are English ones; TryCreate... gives null when tesseract or its English data is not
// installed, as Windows does when no recognizer is. Only the members that the program calls are here.
using System.Diagnostics;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream bytes = new();

        public void WriteBytes(byte[] value) => bytes.Write(value);

        public IBuffer DetachBuffer()
        {
            var buffer = new HostBuffer(bytes.ToArray());
            bytes.SetLength(0);
            return buffer;
        }

        public void Dispose() => bytes.Dispose();
    }

    internal sealed record HostBuffer(byte[] Bytes) : IBuffer;
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat
    {
        Bgra8 = 87
    }

    public enum BitmapAlphaMode
    {
        Premultiplied = 0,
        Straight = 1,
        Ignore = 2
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels;
            PixelWidth = width;
            PixelHeight = height;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
        internal byte[] Pixels { get; }

        /// <summary>Only Bgra8 is served: 4 bytes a pixel, rows top-down with no padding.</summary>
        public static SoftwareBitmap CreateCopyFromBuffer(
            IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha)
        {
            byte[] bytes = ((HostBuffer)source).Bytes;
            if (format != BitmapPixelFormat.Bgra8 || width <= 0 || height <= 0 || bytes.Length < width * height * 4)
            {
                throw new ArgumentException("the buffer does not hold a Bgra8 bitmap of that size");
            }

            return new SoftwareBitmap(bytes[..(width * height * 4)], width, height);
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrResult
    {
        internal OcrResult(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    public sealed class OcrEngine
    {
        private static readonly Lazy<bool> EnglishInstalled = new(() =>
        {
            try
            {
                return Tesseract("--list-langs").Split('\n').Any(line => line.Trim() == "eng");
            }
            catch (global::System.ComponentModel.Win32Exception)
            {
                return false;
            }
        });

        private OcrEngine()
        {
        }

        public static OcrEngine? TryCreateFromLanguage(Language language) =>
            language.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? TryCreateFromUserProfileLanguages() : null;

        public static OcrEngine? TryCreateFromUserProfileLanguages() => EnglishInstalled.Value ? new OcrEngine() : null;

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new Operation<OcrResult>(Task.Run(() => new OcrResult(Recognize(bitmap))));

        private static string Recognize(SoftwareBitmap bitmap)
        {
            string path = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.ppm");
            try
            {
                using (var file = File.Create(path))
                {
                    file.Write(global::System.Text.Encoding.ASCII.GetBytes($"P6\n{bitmap.PixelWidth} {bitmap.PixelHeight}\n255\n"));
                    var rgb = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 3];
                    for (int pixel = 0; pixel < bitmap.PixelWidth * bitmap.PixelHeight; pixel++)
                    {
                        rgb[pixel * 3] = bitmap.Pixels[pixel * 4 + 2];
                        rgb[pixel * 3 + 1] = bitmap.Pixels[pixel * 4 + 1];
                        rgb[pixel * 3 + 2] = bitmap.Pixels[pixel * 4];
                    }

                    file.Write(rgb);
                }

                // Page segmentation 6: one uniform block of text, which a cut-out time or clock is.
                return string.Join(' ', Tesseract(path, "stdout", "-l", "eng", "--psm", "6")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static string Tesseract(params string[] arguments)
        {
            var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }

            using var process = Process.Start(start)!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private sealed record Operation<TResult>(Task<TResult> Task) : IAsyncOperation<TResult>
        {
            public Task<TResult> AsTask() => Task;
        }
    }
}

// Namespaces that the program's using directives name without using a member of them.
namespace System.Runtime.InteropServices.WindowsRuntime
{
}

namespace Windows.Media.Capture
{
}

namespace Windows.Storage
{
}

namespace Windows.System.Profile
{
}
