/*
 * Drives the program's audio modes end to end and calls its audio helpers directly through Bridge.
 * Each end-to-end test writes a host file of output endpoints, and optionally a WAV to play,
 * starts the program against it and reads its JSON lines. The helper tests reach ReadMonoSamples
 * and the nested clock class by reflection, so they depend on those private names and signatures.
 */
using System.Text.Json;
using NAudio.Wave;

namespace Program.Tests;

public class AudioTests
{
    private const string Speakers = "{0.0.0.00000000}.{speakers}";
    private const string Cable = "{0.0.0.00000000}.{cable}";

    /// <summary>
    /// Two output lines are written, the first marked default unless withDefault is false, plus an
    /// audio line naming the WAV when one is given; HostFile.Write joins each line's fields with
    /// tabs.
    /// </summary>
    private static HostFile Outputs(string? wav = null, bool withDefault = true)
    {
        var host = new HostFile();
        var lines = new List<string[]>
        {
            new[] { "output", Speakers, "Speakers (Realtek Audio)", withDefault ? "default" : "" },
            new[] { "output", Cable, "CABLE Input (VB-Audio Virtual Cable)" }
        };
        if (wav is not null) lines.Add(new[] { "audio", wav });
        host.Write(lines.ToArray());
        return host;
    }

    /// <summary>A 16-bit stereo WAV: a loud 60 Hz tone for the time given.</summary>
    private static string ToneWav(string folder, double seconds)
    {
        string path = Path.Combine(folder, "tone.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2));
        // At 0.8 s this writes (int)(44100 * 0.8) = 35280 frames. The amplitude 16000 is about
        // 0.49 of full scale, and each sample is written twice, once per channel.
        for (int index = 0; index < (int)(44100 * seconds); index++)
        {
            short sample = (short)(16000 * Math.Sin(2 * Math.PI * 60 * index / 44100));
            writer.WriteSample(sample / 32768f);
            writer.WriteSample(sample / 32768f);
        }

        return path;
    }

    [Fact]
    public void ListAudioDevicesTellsKindsAndTheDefault()
    {
        using var host = Outputs();
        var devices = Bridge.RunJson(host.Environment, "--list-audio-devices").GetProperty("devices").EnumerateArray().ToList();
        // Devices come back in host-file order, and only the endpoint marked default in the host
        // file reports isDefault.
        Assert.Equal(new[] { Speakers, Cable }, devices.Select(device => device.GetProperty("deviceId").GetString()));
        Assert.Equal(new[] { "system", "virtual" }, devices.Select(device => device.GetProperty("kind").GetString()));
        Assert.All(devices, device => Assert.Equal("wasapi", device.GetProperty("source").GetString()));
        Assert.Equal(new[] { true, false }, devices.Select(device => device.GetProperty("isDefault").GetBoolean()));

        // Without a default endpoint, Windows' lookup fails and no output is the default.
        using var noDefault = Outputs(withDefault: false);
        var listed = Bridge.RunJson(noDefault.Environment, "--list-audio-devices").GetProperty("devices").EnumerateArray();
        Assert.All(listed, device => Assert.False(device.GetProperty("isDefault").GetBoolean()));
    }

    [Fact]
    public void AudioReactiveLevelsFollowTheOutputsSound()
    {
        using var host = new HostFile();
        // The WAV sits in one temporary folder and the endpoint file in another, and each is
        // deleted when the test ends.
        using var outputs = Outputs(ToneWav(host.Folder, 0.8));
        using var bridge = Bridge.Start(outputs.Environment, "--audio-reactive", "--output-device-id", Speakers);
        var source = bridge.Next();
        Assert.Equal("audio-reactive-source", source.GetProperty("kind").GetString());
        Assert.Equal(Speakers, source.GetProperty("id").GetString());

        var frames = new List<JsonElement>();
        while (frames.Count < 60) frames.Add(bridge.Next());
        Assert.All(frames, frame => Assert.Equal("audio-reactive", frame.GetProperty("kind").GetString()));
        double seconds = (frames[^1].GetProperty("timeMs").GetInt64() - frames[0].GetProperty("timeMs").GetInt64()) / 1000.0;
        // The rate of 22 to 40 frames a second is measured with the program's own timeMs stamps,
        // not wall time.
        Assert.InRange(frames.Count / seconds, 22, 40);
        // The tone lasts 0.8 s, so only the first 25 frames, about a second at the expected rate,
        // are checked for high overall and low-band levels.
        Assert.True(frames.Take(25).Max(frame => frame.GetProperty("energy").GetDouble()) > 0.8);
        Assert.True(frames.Take(25).Max(frame => frame.GetProperty("low").GetDouble()) > 0.8);
        // After the tone comes silence, and the levels fall back towards 0.
        var quiet = bridge.NextWhere(frame => frame.GetProperty("energy").GetDouble() < 0.05, 3000);
        Assert.True(quiet.GetProperty("low").GetDouble() < 0.1);
    }

    [Fact]
    public void AudioReactiveTakesTheOutputFromTheVariableAndEndsWithItsInput()
    {
        using var host = Outputs();
        var environment = host.Environment;
        // With no --output-device-id argument, the endpoint comes from this variable.
        environment["LYRIC_LAYER_AUDIO_OUTPUT_DEVICE_ID"] = Cable;
        using var bridge = Bridge.Start(environment, "--audio-reactive");
        Assert.Equal(Cable, bridge.Next().GetProperty("id").GetString());
        // One level frame shows that capture is running before standard input is closed, and
        // closing it must end the program with code 0.
        bridge.Next();
        bridge.CloseInput();
        Assert.True(bridge.Process.WaitForExit(5000));
        Assert.Equal(0, bridge.Process.ExitCode);
    }

    [Theory]
    [InlineData("nope", "selected device unavailable: nope")]
    [InlineData(null, "no verified music output endpoint")]
    public void AudioReactiveWithoutAKnownOutputEndsWithCode2(string? id, string message)
    {
        using var host = Outputs();
        using var bridge = Bridge.Start(host.Environment, id is null ? new[] { "--audio-reactive" } : new[] { "--audio-reactive", "--output-device-id", id });
        // The timed wait bounds the test. The untimed wait that follows also waits for the
        // redirected streams to drain, so Error and Lines are complete when they are checked.
        Assert.True(bridge.Process.WaitForExit(10_000));
        bridge.Process.WaitForExit();
        Assert.Equal(2, bridge.Process.ExitCode);
        Assert.Contains(message, bridge.Error);
        Assert.Empty(bridge.Lines);
    }

    [Theory]
    [InlineData(16, false, new byte[] { 0x00, 0x40, 0x00, 0xC0 }, 0.5f, -0.5f)]
    [InlineData(24, false, new byte[] { 0x00, 0x00, 0x40, 0x00, 0x00, 0xC0 }, 0.5f, -0.5f)]
    [InlineData(32, false, new byte[] { 0x00, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0xC0 }, 0.5f, -0.5f)]
    [InlineData(32, true, new byte[] { 0x00, 0x00, 0x00, 0x3F, 0x00, 0x00, 0x80, 0xBE }, 0.5f, -0.25f)]
    public void MonoSamplesReadEachFormat(int bits, bool isFloat, byte[] frame, float left, float right)
    {
        var format = isFloat ? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2) : new WaveFormat(48000, bits, 2);
        // Two stereo frames; the channels are averaged, and a trailing partial frame is dropped.
        byte[] buffer = frame.Concat(frame).Concat(new byte[] { 1 }).ToArray();
        var samples = (float[])Bridge.Call("AudioReactiveRunner.ReadMonoSamples", buffer, buffer.Length, format)!;
        // Each row's frame holds the left and right values given, so the integer rows average to 0
        // and the float row to 0.125. The extra byte yields no third sample.
        Assert.Equal(new[] { (left + right) / 2, (left + right) / 2 }, samples);
    }

    [Fact]
    public void ClockLevelsRiseWithAToneAndFallInSilence()
    {
        var clockType = Bridge.TypeOf("AudioReactiveRunner+AudioReactiveClock");
        // The clock class is non-public and nested, so it is built through its non-public
        // constructor, and each Step result is serialized so that its values can be read by
        // property name.
        object clock = Activator.CreateInstance(clockType, nonPublic: true)!;
        var step = clockType.GetMethod("Step")!;
        JsonElement Step(float[] samples) => JsonSerializer.SerializeToElement(step.Invoke(clock, new object[] { samples, 48000, 0L }));

        // 480 samples at 48 kHz are 10 ms of a 100 Hz sine at amplitude 0.5, so 50 blocks make
        // half a second of tone.
        var tone = Enumerable.Range(0, 480).Select(index => (float)(0.5 * Math.Sin(2 * Math.PI * 100 * index / 48000))).ToArray();
        JsonElement frame = default;
        for (int block = 0; block < 50; block++) frame = Step(tone);
        Assert.InRange(frame.GetProperty("Energy").GetDouble(), 0.9, 1.0);
        Assert.InRange(frame.GetProperty("Low").GetDouble(), 0.85, 1.0);
        Assert.True(frame.GetProperty("High").GetDouble() < frame.GetProperty("Low").GetDouble());

        // 200 silent blocks are two seconds, after which Rms must be exactly 0 and Energy and Low
        // must be below 0.01.
        for (int block = 0; block < 200; block++) frame = Step(new float[480]);
        Assert.Equal(0, frame.GetProperty("Rms").GetDouble());
        Assert.InRange(frame.GetProperty("Energy").GetDouble(), 0, 0.01);
        Assert.InRange(frame.GetProperty("Low").GetDouble(), 0, 0.01);
    }
}
