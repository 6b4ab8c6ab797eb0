// Stand-in for Windows' OCR engine (Windows.Media.Ocr with Windows.Graphics.Imaging,
// Windows.Storage.Streams and Windows.Globalization), for the build on other hosts.
// Compile-only until issue #6 fills it: its members throw NotSupportedException.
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
        public void WriteBytes(byte[] value) => throw new NotSupportedException("OCR stand-in: issue #6");

        public IBuffer DetachBuffer() => throw new NotSupportedException("OCR stand-in: issue #6");

        public void Dispose()
        {
        }
    }
}

namespace Windows.Graphics.Imaging
{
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
        public static SoftwareBitmap CreateCopyFromBuffer(
            Windows.Storage.Streams.IBuffer source, BitmapPixelFormat format, int width, int height, BitmapAlphaMode alpha) =>
            throw new NotSupportedException("OCR stand-in: issue #6");

        public void Dispose()
        {
        }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrResult
    {
        public string Text => throw new NotSupportedException("OCR stand-in: issue #6");
    }

    public sealed class OcrEngine
    {
        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language) =>
            throw new NotSupportedException("OCR stand-in: issue #6");

        public static OcrEngine? TryCreateFromUserProfileLanguages() =>
            throw new NotSupportedException("OCR stand-in: issue #6");

        public Windows.Foundation.IAsyncOperation<OcrResult> RecognizeAsync(Windows.Graphics.Imaging.SoftwareBitmap bitmap) =>
            throw new NotSupportedException("OCR stand-in: issue #6");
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
