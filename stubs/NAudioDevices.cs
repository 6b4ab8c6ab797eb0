// Stand-in for NAudio's Windows audio device classes (NAudio.Wasapi's MMDevice API and loopback
// capture, NAudio.Asio's AsioOut), for the build on other hosts; the rest of NAudio is the real
// NAudio.Core. It reads the host file's lines (StubHost.cs):
//   output  endpoint-id  friendly-name  [default]     an active render endpoint
//   audio   path of a WAV file that every output plays
// The loopback capture plays that WAV in real time, in its own format, in 10 ms blocks on its own
// thread, with silence after its end (and silence in 48 kHz stereo float without an audio line).
// ASIO can't run on this platform (its path needs an STA thread, which .NET has on Windows only), so
// AsioOut and its event arguments only compile: their members throw NotSupportedException.
using System.Diagnostics;
using System.Runtime.InteropServices;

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
        internal MMDevice(string id, string friendlyName)
        {
            ID = id;
            FriendlyName = friendlyName;
        }

        public string ID { get; }
        public string FriendlyName { get; }

        public void Dispose()
        {
        }
    }

    public sealed class MMDeviceCollection
    {
        private readonly IReadOnlyList<MMDevice> devices;

        internal MMDeviceCollection(IReadOnlyList<MMDevice> devices)
        {
            this.devices = devices;
        }

        public int Count => devices.Count;
        public MMDevice this[int index] => devices[index];
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        // Element not found, as Windows answers when there is no default endpoint.
        private const int ElementNotFound = unchecked((int)0x80070490);

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            dataFlow != DataFlow.Capture
                && StubHost.Lines("output").FirstOrDefault(fields => fields.Length > 2 && fields[2] == "default") is { } line
                ? new MMDevice(line[0], line[1])
                : throw new COMException("No default audio endpoint", ElementNotFound);

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) =>
            new(dataFlow == DataFlow.Capture || !stateMask.HasFlag(DeviceState.Active)
                ? new List<MMDevice>()
                : StubHost.Lines("output").Where(fields => fields.Length > 1).Select(fields => new MMDevice(fields[0], fields[1])).ToList());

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
        private const int BlockMs = 10;
        private Thread? thread;
        private volatile bool stopping;

        public WasapiLoopbackCapture(MMDevice device)
        {
        }

        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped;

        public WaveFormat WaveFormat { get; private set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        public void StartRecording()
        {
            string? path = StubHost.Lines("audio").Select(fields => fields[0]).FirstOrDefault();
            var reader = path is null ? null : new WaveFileReader(path);
            WaveFormat = reader?.WaveFormat ?? WaveFormat;
            stopping = false;
            thread = new Thread(() => Play(reader)) { IsBackground = true, Name = "Loopback stand-in" };
            thread.Start();
        }

        public void StopRecording()
        {
            stopping = true;
            if (thread is not null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void Dispose() => StopRecording();

        private void Play(WaveFileReader? reader)
        {
            int blockBytes = WaveFormat.AverageBytesPerSecond * BlockMs / 1000 / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
            var clock = Stopwatch.StartNew();
            Exception? failure = null;
            try
            {
                for (long block = 0; !stopping; block++)
                {
                    var buffer = new byte[blockBytes];
                    int read = 0;
                    while (reader is not null && read < blockBytes)
                    {
                        int count = reader.Read(buffer, read, blockBytes - read);
                        if (count <= 0) break;
                        read += count;
                    }

                    // A block is handed on when its time has come, as a live output would.
                    int wait = (int)((block + 1) * BlockMs - clock.ElapsedMilliseconds);
                    if (wait > 0) Thread.Sleep(wait);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, blockBytes));
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                reader?.Dispose();
            }

            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
        }
    }

    public sealed class AsioAudioAvailableEventArgs : EventArgs
    {
        public IntPtr[] InputBuffers => throw new NotSupportedException("ASIO is not on this platform");
        public int SamplesPerBuffer => throw new NotSupportedException("ASIO is not on this platform");

        public int GetAsInterleavedSamples(float[] samples) => throw new NotSupportedException("ASIO is not on this platform");
    }

    public sealed class AsioOut : IDisposable
    {
        public AsioOut(string driverName) => throw new NotSupportedException("ASIO is not on this platform");

        public event EventHandler<AsioAudioAvailableEventArgs>? AudioAvailable;

        public int DriverInputChannelCount => throw new NotSupportedException("ASIO is not on this platform");
        public int InputChannelOffset { get; set; }

        public static string[] GetDriverNames() => throw new NotSupportedException("ASIO is not on this platform");

        public string AsioInputChannelName(int channel) => throw new NotSupportedException("ASIO is not on this platform");

        public void InitRecordAndPlayback(IWaveProvider? waveProvider, int recordChannels, int recordOnlySampleRate) =>
            throw new NotSupportedException("ASIO is not on this platform");

        public void Play() => throw new NotSupportedException("ASIO is not on this platform");

        public void Stop() => throw new NotSupportedException("ASIO is not on this platform");

        public void Dispose()
        {
        }
    }
}

namespace NAudio.Wave.Asio
{
}
