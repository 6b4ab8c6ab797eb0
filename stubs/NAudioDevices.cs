// Stand-in for NAudio's Windows audio device classes (NAudio.Wasapi's MMDevice API and loopback
// capture, NAudio.Asio's AsioOut), for the build on other hosts; the rest of NAudio is the real
// NAudio.Core. Compile-only until issue #5 fills it: its members throw NotSupportedException.
namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
        All = 15
    }

    public sealed class MMDevice : IDisposable
    {
        public string ID => throw new NotSupportedException("audio stand-in: issue #5");
        public string FriendlyName => throw new NotSupportedException("audio stand-in: issue #5");

        public void Dispose()
        {
        }
    }

    public sealed class MMDeviceCollection
    {
        public int Count => throw new NotSupportedException("audio stand-in: issue #5");
        public MMDevice this[int index] => throw new NotSupportedException("audio stand-in: issue #5");
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            throw new NotSupportedException("audio stand-in: issue #5");

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            throw new NotSupportedException("audio stand-in: issue #5");

        public void Dispose()
        {
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public sealed class WasapiLoopbackCapture : IDisposable
    {
        public WasapiLoopbackCapture(MMDevice device) => throw new NotSupportedException("audio stand-in: issue #5");

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public WaveFormat WaveFormat => throw new NotSupportedException("audio stand-in: issue #5");

        public void StartRecording() => throw new NotSupportedException("audio stand-in: issue #5");

        public void StopRecording() => throw new NotSupportedException("audio stand-in: issue #5");

        public void Dispose()
        {
        }
    }

    public sealed class AsioAudioAvailableEventArgs : EventArgs
    {
        public IntPtr[] InputBuffers => throw new NotSupportedException("audio stand-in: issue #5");
        public int SamplesPerBuffer => throw new NotSupportedException("audio stand-in: issue #5");

        public int GetAsInterleavedSamples(float[] samples) => throw new NotSupportedException("audio stand-in: issue #5");
    }

    public sealed class AsioOut : IDisposable
    {
        public AsioOut(string driverName) => throw new NotSupportedException("audio stand-in: issue #5");

        public event EventHandler<AsioAudioAvailableEventArgs>? AudioAvailable;

        public int DriverInputChannelCount => throw new NotSupportedException("audio stand-in: issue #5");
        public int InputChannelOffset { get; set; }

        public static string[] GetDriverNames() => throw new NotSupportedException("audio stand-in: issue #5");

        public string AsioInputChannelName(int channel) => throw new NotSupportedException("audio stand-in: issue #5");

        public void InitRecordAndPlayback(IWaveProvider? waveProvider, int recordChannels, int recordOnlySampleRate) =>
            throw new NotSupportedException("audio stand-in: issue #5");

        public void Play() => throw new NotSupportedException("audio stand-in: issue #5");

        public void Stop() => throw new NotSupportedException("audio stand-in: issue #5");

        public void Dispose()
        {
        }
    }
}

namespace NAudio.Wave.Asio
{
}
