/*
 * Lists ASIO drivers as input devices, parses the device ids it creates, and streams one chosen
 * input to a callback as mono audio. Each driver's inputs are offered in pairs, and each pair gets
 * an id made of a prefix followed by JSON. TryParseDeviceId turns that id back into a selection,
 * which Run takes. Run opens the driver, averages each input buffer down to mono, and passes it on
 * tagged as 48 kHz. It also prints one JSON status line, then blocks until cancelled. Listing runs
 * on its own STA thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using NAudio.Wave;

internal sealed record AsioAudioSelection(string DriverName, int InputOffset, int Channels);
internal sealed record AsioAudioDevice(string Id, string Name, string Kind, string Source);

internal static class AsioAudioSource
{
    private const string DeviceIdPrefix = "asio:";
    private const int SampleRate = 48_000;

    public static IReadOnlyList<AsioAudioDevice> ListDevices() => RunOnSta(ListDevicesOnSta);

    public static bool TryParseDeviceId(string deviceId, out AsioAudioSelection? selection)
    {
        selection = null;
        // The prefix match is ordinal, so it is case-sensitive.
        if (string.IsNullOrWhiteSpace(deviceId) || !deviceId.StartsWith(DeviceIdPrefix, StringComparison.Ordinal))
            return false;

        try
        {
            // Bad JSON, a missing property or a wrong value type throws, and the catch turns that
            // into false.
            using var document = JsonDocument.Parse(deviceId[DeviceIdPrefix.Length..]);
            var root = document.RootElement;
            var driverName = root.GetProperty("driver").GetString()?.Trim();
            var inputOffset = root.GetProperty("offset").GetInt32();
            var channels = root.GetProperty("channels").GetInt32();
            // The trimmed driver name must not be blank, the offset must be at least 0 and there
            // must be at least 1 channel.
            if (string.IsNullOrWhiteSpace(driverName) || inputOffset < 0 || channels < 1)
                return false;

            selection = new AsioAudioSelection(driverName, inputOffset, channels);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Run(AsioAudioSelection selection, Action<float[], int> onSamples, CancellationToken cancellationToken)
    {
        using var asio = new AsioOut(selection.DriverName);
        // With 4 driver inputs, offset 3 and 2 channels, 3+2 > 4 throws, and the message reports
        // channels "4-5" counted from one.
        if (selection.InputOffset + selection.Channels > asio.DriverInputChannelCount)
            throw new InvalidOperationException($"ASIO input channels {selection.InputOffset + 1}-{selection.InputOffset + selection.Channels} are unavailable");

        asio.InputChannelOffset = selection.InputOffset;
        asio.AudioAvailable += (_, eventArgs) =>
        {
            var buffers = eventArgs.InputBuffers;
            if (buffers is null || buffers.Length == 0) return;

            // Room for every channel's samples; frames is then worked out from the count actually
            // copied, using integer division.
            var interleaved = new float[eventArgs.SamplesPerBuffer * buffers.Length];
            var actualSamples = eventArgs.GetAsInterleavedSamples(interleaved);
            var channels = buffers.Length;
            var frames = actualSamples / channels;
            var mono = new float[frames];
            for (var frame = 0; frame < frames; frame++)
            {
                double sum = 0;
                for (var channel = 0; channel < channels; channel++)
                    sum += interleaved[(frame * channels) + channel];
                // Summed in double and divided, so left 0.5 and right -0.1 give 0.2.
                mono[frame] = (float)(sum / channels);
            }

            // The reported rate is the constant, not a value read back from the driver.
            onSamples(mono, SampleRate);
        };

        asio.InitRecordAndPlayback(null, selection.Channels, SampleRate);
        asio.Play();
        Console.WriteLine(JsonSerializer.Serialize(new {
            status = "audio-reactive-source",
            api = "asio",
            driver = selection.DriverName,
            offset = selection.InputOffset,
            channels = selection.Channels,
            labels = Enumerable.Range(selection.InputOffset, selection.Channels)
                .Select(index => asio.AsioInputChannelName(index))
                .ToArray()
        }));
        Console.Out.Flush();

        // Blocks the calling thread until the token is cancelled; the using disposes the driver
        // after Stop.
        cancellationToken.WaitHandle.WaitOne();
        asio.Stop();
    }

    private static IReadOnlyList<AsioAudioDevice> ListDevicesOnSta()
    {
        var devices = new List<AsioAudioDevice>();
        foreach (var driverName in AsioOut.GetDriverNames())
        {
            // A driver that fails to open or be queried is skipped, and listing moves on to the
            // rest.
            try
            {
                using var asio = new AsioOut(driverName);
                var labels = Enumerable.Range(0, asio.DriverInputChannelCount)
                    .Select(asio.AsioInputChannelName)
                    .ToArray();
                // Pairs inputs; 5 inputs give offsets 0, 2 and 4 with 2, 2 and 1 channels.
                for (var offset = 0; offset < labels.Length; offset += 2)
                {
                    var channels = Math.Min(2, labels.Length - offset);
                    var label = string.Join(" / ", labels.Skip(offset).Take(channels));
                    var deviceId = CreateDeviceId(driverName, offset, channels);
                    devices.Add(new AsioAudioDevice(deviceId, $"{driverName} · {label}", "asio", "asio"));
                }
            }
            catch
            {
            }
        }

        return devices;
    }

    /// <summary>
    /// The keys match the ones TryParseDeviceId reads.
    /// </summary>
    private static string CreateDeviceId(string driverName, int inputOffset, int channels) =>
        DeviceIdPrefix + JsonSerializer.Serialize(new { driver = driverName, offset = inputOffset, channels });

    /// <summary>
    /// Runs action on a new STA background thread and waits for it with Join. Any exception is
    /// rethrown as InvalidOperationException with the same message and the original as its inner
    /// exception.
    /// </summary>
    private static T RunOnSta<T>(Func<T> action)
    {
        T result = default!;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try { result = action(); }
            catch (Exception exception) { failure = exception; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
        if (failure != null) throw new InvalidOperationException(failure.Message, failure);
        return result;
    }
}
