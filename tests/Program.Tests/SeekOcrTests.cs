/*
 * Drives the program against a drawn screen and a scripted pointer to check that a click on
 * KuGou's seek bar is read back from on-screen text, then calls the rules behind that reading one
 * by one. The first class builds a P6 screen file from test images, describes windows, foreground,
 * DPI and mouse state through the host file, and watches the bridge's JSON lines and debug log.
 * The second class reaches the program's nested types by reflection, builds their values with
 * Activator and reads out parameters back from argument arrays. Its last test also writes a
 * private static field directly and relies on it keeping its value between calls.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace Program.Tests;

/// <summary>
/// KuGou's window at (0,0), 800 x 500 at 96 DPI: its clock area starts at (220, 450) and its seek bar is
/// the band 71 to 81 px above its bottom.
/// </summary>
public class SeekOcrTests
{
    /// <summary>
    /// BandY is the middle of the seek band: 500 - 81 = 419 and 500 - 71 = 429, so 424 lies between
    /// them, while BandY - 20 = 404 lies above the band.
    /// </summary>
    private const int Width = 800, Height = 500, BandY = 424;

    /// <summary>A binary PPM (P6), or a grey PGM (P5) made RGB.</summary>
    private static (int Width, int Height, byte[] Rgb) ReadPpm(string path)
    {
        byte[] data = File.ReadAllBytes(path);
        // The header is taken from the first 20 bytes only and split on newlines, so it must be
        // exactly three lines (magic, width and height, maximum) with no comment lines, all within
        // those bytes.
        string[] header = System.Text.Encoding.ASCII.GetString(data, 0, 20).Split('\n');
        string[] size = header[1].Split(' ');
        // Pixels start after the three header lines and their three newlines; for a P6 header of
        // 800 500 and 255 that is 2 + 7 + 3 + 3 = 15 bytes.
        byte[] pixels = data[(header[0].Length + header[1].Length + header[2].Length + 3)..];
        // A P5 file holds one grey byte per pixel, which is repeated three times, so both kinds
        // come back as width × height × 3 bytes of RGB.
        return (int.Parse(size[0]), int.Parse(size[1]), header[0] == "P5" ? pixels.SelectMany(grey => new[] { grey, grey, grey }).ToArray() : pixels);
    }

    /// <summary>A light grey desktop with the given images pasted at their places.</summary>
    private static string Screen(string folder, params (string Image, int X, int Y)[] images)
    {
        var rgb = Enumerable.Repeat((byte)240, Width * Height * 3).ToArray();
        foreach (var (image, x, y) in images)
        {
            var picture = ReadPpm(Bridge.DataFile(image));
            // Pasting goes row by row because consecutive image rows land 800 pixels apart in the
            // screen buffer; nothing clips, so an image must fit inside 800 × 500, and a later
            // image overwrites an earlier one where they overlap.
            for (int row = 0; row < picture.Height; row++)
            {
                // A row's target offset is ((y + row) × 800 + x) × 3; for the clock pasted at
                // (220, 450), its first row starts at byte 1080660.
                Array.Copy(picture.Rgb, row * picture.Width * 3, rgb, ((y + row) * Width + x) * 3, picture.Width * 3);
            }
        }

        string path = Path.Combine(folder, "screen.ppm");
        // The header is written in the same three-line form that ReadPpm takes.
        File.WriteAllBytes(path, System.Text.Encoding.ASCII.GetBytes($"P6\n{Width} {Height}\n255\n").Concat(rgb).ToArray());
        return path;
    }

    /// <summary>
    /// Each call writes the whole host description again: one playing KuGou session at 10000 of
    /// 240000 ms, two windows that both cover the full 800 × 500 area (handle 9 for pid, handle 10
    /// for otherPid), the handle in front, 96 DPI, the screen file and the pointer. Because both
    /// windows cover the same area, only the foreground handle tells which program the pointer is
    /// over.
    /// </summary>
    private static void Scene(HostFile host, string screen, int foreground, int pid, int otherPid, int x, int y, bool down) =>
        host.Write(
            new[] { "session", "kugou", "晴天", "周杰伦", "叶惠美", "Playing", "10000", "240000", "current" },
            new[] { "window", "9", pid.ToString(), "1", "0", "0", Width.ToString(), Height.ToString(), "晴天 - 酷狗音乐" },
            new[] { "window", "10", otherPid.ToString(), "1", "0", "0", Width.ToString(), Height.ToString(), "Notes" },
            new[] { "foreground", foreground.ToString() },
            new[] { "dpi", "96" },
            new[] { "screen", screen },
            new[] { "mouse", x.ToString(), y.ToString(), down ? "1" : "0" });

    /// <summary>
    /// A click is two scenes, pressed then released; the 60 ms pause keeps the press as its own
    /// state, and the 300 ms afterwards leaves the bridge time to act on the release before the
    /// test reads its output.
    /// </summary>
    private static void Click(HostFile host, string screen, int foreground, int pid, int otherPid, int x, int y)
    {
        Scene(host, screen, foreground, pid, otherPid, x, y, down: true);
        Thread.Sleep(60);
        Scene(host, screen, foreground, pid, otherPid, x, y, down: false);
        Thread.Sleep(300);
    }

    /// <summary>
    /// Single throws unless exactly one session in the line is named KuGou, so a missing or doubled
    /// session fails the test here; the host row says kugou, while the output names the app KuGou.
    /// </summary>
    private static double KuGouPosition(JsonElement line) =>
        line.GetProperty("sessions").EnumerateArray().Single(session => session.GetProperty("app").GetString() == "KuGou")
            .GetProperty("positionMs").GetDouble();

    [Fact]
    public void ADragOnTheSeekBarReadsKuGousClock()
    {
        using var host = new HostFile();
        using var kuGou = new FakePlayer("KuGou", host.Folder);
        using var other = new FakePlayer("Notes", host.Folder);
        string screen = Screen(host.Folder, ("clock.pgm", 220, 450));
        // Handle 9, KuGou's window, is in front, and the pointer starts on the band without being
        // pressed.
        Scene(host, screen, 9, kuGou.Id, other.Id, 400, BandY, down: false);
        var environment = host.Environment;
        // The debug variable makes the bridge log to its error stream, which the asserts below
        // search; this test turns the seek reading on with a command-line flag.
        environment["LYRIC_LAYER_BRIDGE_DEBUG"] = "1";
        using var bridge = Bridge.Start(environment, "--experimental-kugou-seek-ocr");
        // The first line is taken before any click, so the bridge is running and has read the
        // scene.
        bridge.Next();

        // A press above the seek bar is no seek.
        Click(host, screen, 9, kuGou.Id, other.Id, 400, BandY - 20);
        // The press at y = 404 is 20 px above the band, so no capture starts.
        Assert.DoesNotContain("capture-start", bridge.Error);

        Click(host, screen, 9, kuGou.Id, other.Id, 400, BandY);
        // Timed from the click, so the upper bounds can allow for the playing clock moving on from
        // the read time.
        var sought = Stopwatch.StartNew();
        var line = bridge.NextWhere(line => KuGouPosition(line) > 80000, 20_000);
        // 01:23 is 83 s = 83000 ms; the upper bound adds the time since the click plus 1000 ms
        // because the session is Playing and its position keeps advancing.
        Assert.InRange(KuGouPosition(line), 83000, 83000 + sought.ElapsedMilliseconds + 1000);
        Assert.Contains("seek-ocr applied", bridge.Error);
        Assert.Contains("text=01:23/04:00 source=clock", bridge.Error);
        // The seek outlives the next media-session reads, which still report 10000.
        for (var held = Stopwatch.StartNew(); held.ElapsedMilliseconds < 1200;)
        {
            Assert.InRange(KuGouPosition(bridge.Next()), 83000, 83000 + sought.ElapsedMilliseconds + 1000);
        }
    }

    [Fact]
    public void WithoutAClockTheTimeBubbleByThePointerIsRead()
    {
        using var host = new HostFile();
        using var kuGou = new FakePlayer("KuGou", host.Folder);
        using var other = new FakePlayer("Notes", host.Folder);
        // 02:10 of 04:00 is 54% across the window, where the pointer is; the bubble hangs below it.
        string screen = Screen(host.Folder, ("bubble.ppm", 433 - 30, BandY + 13));
        // Handle 10, the other program's window, is in front at first.
        Scene(host, screen, 10, kuGou.Id, other.Id, 433, BandY, down: false);
        var environment = host.Environment;
        environment["LYRIC_LAYER_BRIDGE_DEBUG"] = "1";
        // Here the seek reading is turned on by environment variable instead of the command-line
        // flag.
        environment["LYRIC_LAYER_KUGOU_SEEK_OCR"] = "1";
        using var bridge = Bridge.Start(environment);
        bridge.Next();

        // The same press over another program's window is no seek.
        Click(host, screen, 10, kuGou.Id, other.Id, 433, BandY);
        Assert.DoesNotContain("capture-start", bridge.Error);

        // With handle 9 in front, the same press is taken as a seek.
        Click(host, screen, 9, kuGou.Id, other.Id, 433, BandY);
        var line = bridge.NextWhere(line => KuGouPosition(line) > 120000, 20_000);
        // The range 130000 to 150000 allows for the clock playing on after the bubble's 02:10.
        Assert.InRange(KuGouPosition(line), 130000, 150000);
        Assert.Contains("text=02:10 source=bubble", bridge.Error);
    }
}

/// <summary>The rules under the seek OCR, called in the program's own assembly.</summary>
public class SeekOcrRuleTests
{
    /// <summary>
    /// In reflection names '+' separates a nested type from its outer type, so Ocr +
    /// "+CapturedFrame" names a type inside KuGouSeekOcr.
    /// </summary>
    private const string Ocr = "Program+KuGouSeekOcr";

    /// <summary>
    /// Letter O stands for zero, dots and bars serve as separators, and a full-width slash counts
    /// as the slash: O1:23/04:0O becomes 01:23/04:00, 83000 of 240000 ms. A time one second past
    /// the length, 04:01 of 04:00, is still accepted.
    /// </summary>
    [Theory]
    [InlineData("O1:23/04:0O", 83000, 240000)]
    [InlineData("01.23 | 04.00", 83000, 240000)]
    [InlineData("04:01／04:00", 241000, 240000)]
    public void ClockTextReadsThroughMisreadings(string text, double position, double duration)
    {
        // The array is passed whole, so TryParseClock's out values come back in slots 1 and 2.
        var args = new object?[] { text, null, null, null };
        Assert.True((bool)Bridge.Call(Ocr + ".TryParseClock", args)!);
        Assert.Equal((position, duration), ((double)args[1]!, (double)args[2]!));
    }

    /// <summary>
    /// Refused are a time alone, a time a full minute past the length (05:00 of 04:00), and a
    /// length too short to be a clock.
    /// </summary>
    [Theory]
    [InlineData("01:23")]
    [InlineData("05:00/04:00")]
    [InlineData("01:23/0")]
    public void ClockTextWithoutATimeAndALengthIsRefused(string text) =>
        Assert.False((bool)Bridge.Call(Ocr + ".TryParseClock", text, null, null, null)!);

    /// <summary>
    /// The first valid time wins: 99:99 is skipped because 99 is no second, 2'10 then reads as
    /// 02:10 = 130000 ms, and a bare 210 reads as 2 min 10 s. Text with no time fails.
    /// </summary>
    [Theory]
    [InlineData("O2:1O", 130000, "02:10")]
    [InlineData("~ 99:99 2'10", 130000, "02:10")]
    [InlineData("bubble 210", 130000, "02:10")]
    public void BubbleTextTakesTheFirstValidTime(string text, double position, string normalized)
    {
        var args = new object?[] { text, null, null };
        Assert.True((bool)Bridge.Call(Ocr + ".TryParseBubbleTime", args)!);
        Assert.Equal((position, normalized), ((double)args[1]!, (string)args[2]!));
        Assert.False((bool)Bridge.Call(Ocr + ".TryParseBubbleTime", "no time", null, null)!);
    }

    /// <summary>
    /// The digits count as minutes followed by two digits of seconds: 0345 is 3 min 45 s = 225000
    /// ms, and 1.23.45 gives the digits 12345, so 123 min 45 s = 7425 s. One digit, seven digits
    /// and 60 seconds are refused.
    /// </summary>
    [Theory]
    [InlineData("0345", 225000.0)]
    [InlineData("1.23.45", 7425000.0)]
    [InlineData("1", null)]
    [InlineData("1234567", null)]
    [InlineData("0360", null)]
    public void CompactTimeIsMinutesThenTwoDigitsOfSeconds(string text, double? position)
    {
        var args = new object?[] { text, null };
        // The return value must match whether a position is expected, and the out value is checked
        // only when one is.
        Assert.Equal(position is not null, (bool)Bridge.Call(Ocr + ".TryParseCompactTime", args)!);
        if (position is not null) Assert.Equal(position, (double)args[1]!);
    }

    private static object New(string type, params object?[] args) =>
        Activator.CreateInstance(Bridge.TypeOf(type), args)!;

    /// <summary>
    /// The struct is boxed once and its fields are set through reflection on that box, so the
    /// returned object carries them; setting fields on an unboxed copy would lose the values.
    /// </summary>
    private static object Struct(string type, params (string Field, int Value)[] fields)
    {
        object value = Activator.CreateInstance(Bridge.TypeOf(type))!;
        foreach (var (field, number) in fields) value.GetType().GetField(field)!.SetValue(value, number);
        return value;
    }

    private static object Observation(double positionMs, int cursorX, DateTime at)
    {
        // A frame with no pixels taken at `at`, with the pointer x as the value the choosing tests
        // vary and y at the band's 424.
        object frame = New(Ocr + "+CapturedFrame", Array.Empty<byte>(), 0, 0, 0, 0, cursorX, 424, 96u, at);
        return New(Ocr + "+BubbleObservation", New(Ocr + "+RecognizedTime", positionMs, "t"), frame, at);
    }

    private static double? Select(double? durationMs, params object[] observations)
    {
        // The list's element type is known only at run time, so List<BubbleObservation> is built
        // with MakeGenericType.
        var listType = typeof(List<>).MakeGenericType(Bridge.TypeOf(Ocr + "+BubbleObservation"));
        var list = (System.Collections.IList)Activator.CreateInstance(listType)!;
        foreach (var observation in observations) list.Add(observation);
        var frames = Array.CreateInstance(Bridge.TypeOf(Ocr + "+CapturedFrame"), 0);
        var clockFrames = Array.CreateInstance(Bridge.TypeOf(Ocr + "+CapturedClockFrame"), 0);
        // The capture has no frames, a window from x 0 to 800 with bottom 500, 96 DPI, and the
        // pointer at (400, 424), the middle of the window's width.
        object capture = New(Ocr + "+SeekCapture", frames, clockFrames, "song", DateTime.UtcNow,
            Struct(Ocr + "+NativeRect", ("Left", 0), ("Right", 800), ("Bottom", 500)), 96u,
            Struct(Ocr + "+Point", ("X", 400), ("Y", 424)), 1);
        object? chosen = Bridge.Call(Ocr + ".SelectBubbleObservation", list, capture, durationMs, null);
        // The chosen value is serialized to JSON so that Value.PositionMs can be read without
        // naming its type.
        return chosen is null ? null : JsonSerializer.SerializeToElement(chosen).GetProperty("Value").GetProperty("PositionMs").GetDouble();
    }

    [Fact]
    public void BubbleChoiceFollowsThePointer()
    {
        DateTime at = DateTime.UtcNow;
        // With a length, the pointer at half the window expects 120 s: the nearest bubble within 5 s wins.
        Assert.Equal(118000, Select(240000, Observation(60000, 400, at), Observation(118000, 400, at), Observation(123500, 400, at)));
        // 60000 is 60000 ms away from 120000, far outside 5 s, so nothing is chosen.
        Assert.Null(Select(240000, Observation(60000, 400, at)));
        // Without one, the newest bubble seen within 12 px of where the pointer was let go wins.
        Assert.Equal(70000, Select(null, Observation(60000, 405, at), Observation(70000, 410, at.AddMilliseconds(50)), Observation(80000, 420, at.AddMilliseconds(90))));
        // 440 is 40 px from 400, so nothing is chosen.
        Assert.Null(Select(null, Observation(60000, 440, at)));
    }

    [Fact]
    public void ClockAppliesOnlyAFarAndPossibleObservation()
    {
        var start = new DateTime(2026, 2, 1, 12, 0, 0, DateTimeKind.Utc);
        // The key is built from the same title and artist that are passed to the clock below, so
        // the planted observation belongs to that song.
        string songKey = (string)Bridge.Call(Ocr + ".BuildSongKey", "ocr song", "artist")!;
        // latestObservation is private static state that the test sets directly; it keeps its
        // value between calls until it is replaced.
        var latest = Bridge.TypeOf(Ocr).GetField("latestObservation", BindingFlags.NonPublic | BindingFlags.Static)!;
        double Clock(int atMs, double? observedMs)
        {
            // Each step is a moment atMs after start; when observedMs is given, an observation
            // seen at that moment replaces the stored one.
            var now = start.AddMilliseconds(atMs);
            if (observedMs is not null)
            {
                latest.SetValue(null, New("Program+KuGouSeekObservation", observedMs.Value, now, now, songKey, "text", "clock", 5L));
            }

            // The player reports Paused at 10000 of 200000 ms on every call, so only the stored
            // observation can move the result.
            return (double)Bridge.Call("AdvanceKugouSmtcClock", "ocr song", "artist", "Paused", "Paused", 10000.0, 200000.0, now, null, null, null, null)!;
        }

        // With no observation, the reported 10000 stands.
        Assert.Equal(10000, Clock(0, null));
        Assert.Equal(83000, Clock(200, 83000));
        // The reported position repeats; the seek stands.
        Assert.Equal(83000, Clock(400, null));
        // 83500 is only 500 ms from the current 83000, not far enough to apply.
        Assert.Equal(83000, Clock(600, 83500));
        // 201500 is 1.5 s past the 200000 length, so it is not possible and is ignored.
        Assert.Equal(83000, Clock(800, 201500));
        // 199000 is far from 83000 and within the length, so it applies.
        Assert.Equal(199000, Clock(1000, 199000));
    }
}
