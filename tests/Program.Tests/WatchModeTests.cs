/*
 * Runs the program with no mode argument, where it writes JSON lines of sessions one after
 * another, and checks how it keeps KuGou's clock between host readings. The clock should advance
 * while Playing, re-anchor on a reported jump, hold the last status through a short Changing, and
 * restart on a new song. The tests also check the heartbeat lines when no host file is set, the
 * exit when standard input closes, and the debug log and diagnostics file.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Program.Tests;

public class WatchModeTests
{
    private static readonly string[] QqMusicPaused =
        { "session", "QQMusic.exe", "Row Your Boat", "Traditional", "Nursery", "Paused", "5000", "9000" };

    /// <summary>
    /// Only title, status and position vary; the length is always 269000 and the row is marked
    /// current.
    /// </summary>
    private static string[] KuGou(string title, string status, int positionMs) =>
        new[] { "session", "kugou", title, "周杰伦", "叶惠美", status, positionMs.ToString(), "269000", "current" };

    /// <summary>
    /// Session throws unless exactly one session has that app, while HasKuGou returns false when
    /// KuGou is absent, so it suits lines that may not match yet.
    /// </summary>
    private static JsonElement Session(JsonElement line, string app) =>
        line.GetProperty("sessions").EnumerateArray().Single(session => session.GetProperty("app").GetString() == app);

    private static bool HasKuGou(JsonElement line, Func<JsonElement, bool> condition) =>
        line.GetProperty("sessions").EnumerateArray().Any(session => session.GetProperty("app").GetString() == "KuGou" && condition(session));

    [Fact]
    public void WatchModeReportsSessionsAndSmoothsKuGousClock()
    {
        using var host = new HostFile();
        host.Write(KuGou("晴天", "Playing", 61000), QqMusicPaused);
        using var bridge = Bridge.Start(host.Environment);

        var first = bridge.Next();
        Assert.Equal("kugou", first.GetProperty("current").GetString());
        Assert.Equal("Paused", Session(first, "QQMusic.exe").GetProperty("status").GetString());
        double startPosition = Session(first, "KuGou").GetProperty("positionMs").GetDouble();
        Assert.InRange(startPosition, 61000, 63000);
        // The host keeps reporting 61000, so a line past start + 300 shows the program advancing
        // the clock on its own.
        var later = bridge.NextWhere(line => Session(line, "KuGou").GetProperty("positionMs").GetDouble() > startPosition + 300);
        Assert.Equal("Playing", Session(later, "KuGou").GetProperty("status").GetString());

        // A jump that the player reports re-anchors the clock.
        host.Write(KuGou("晴天", "Playing", 150000), QqMusicPaused);
        // The clock now starts from 150000, with up to 2 s of play allowed.
        bridge.NextWhere(line => HasKuGou(line, kugou => kugou.GetProperty("positionMs").GetDouble() is >= 150000 and < 152000));

        // A short "Changing" gap keeps the last stable status for 1.4 s, then gives up.
        host.Write(KuGou("晴天", "Changing", 150000), QqMusicPaused);
        var changedAt = Stopwatch.StartNew();
        // Waits for the first line whose KuGou status is no longer Playing.
        var unknown = bridge.NextWhere(line => !HasKuGou(line, kugou => kugou.GetProperty("status").GetString() == "Playing"));
        // The check asks for at least 800 ms, below the 1.4 s hold.
        Assert.True(changedAt.ElapsedMilliseconds >= 800, $"status held only {changedAt.ElapsedMilliseconds} ms");
        Assert.Equal("Unknown", Session(unknown, "KuGou").GetProperty("status").GetString());

        // Another song starts its own clock from the reported position.
        host.Write(KuGou("七里香", "Playing", 5000), QqMusicPaused);
        var song = bridge.NextWhere(line => HasKuGou(line, kugou => kugou.GetProperty("title").GetString() == "七里香"));
        // The new song's position must be 5000 to 7000, not a continuation of the old clock near
        // 150000.
        Assert.InRange(Session(song, "KuGou").GetProperty("positionMs").GetDouble(), 5000, 7000);
    }

    [Fact]
    public void WithNoHostFileEmptyLinesComeEverySecondUntilInputCloses()
    {
        // An empty environment sets no host file, so every line has no sessions.
        using var bridge = Bridge.Start(new Dictionary<string, string?>());
        var first = bridge.Next();
        Assert.Empty(first.GetProperty("sessions").EnumerateArray());
        // Nothing changes, so the lines that follow are the heartbeat, as the lines' own times show.
        DateTimeOffset previous = first.GetProperty("timestamp").GetDateTimeOffset();
        for (int beat = 0; beat < 2; beat++)
        {
            // Each wait allows up to 3 s, and each gap between the lines' own times must be 900 to
            // 1600 ms.
            DateTimeOffset next = bridge.Next(3000).GetProperty("timestamp").GetDateTimeOffset();
            Assert.InRange((next - previous).TotalMilliseconds, 900, 1600);
            previous = next;
        }

        // Closing standard input must end the program within 5 s, with exit code 0 and no
        // exception text on its error stream.
        bridge.CloseInput();
        Assert.True(bridge.Process.WaitForExit(5000), "the program outlived its standard input");
        Assert.Equal(0, bridge.Process.ExitCode);
        Assert.DoesNotContain("Exception", bridge.Error);
    }

    [Fact]
    public void DebugLogAndDiagnosticsFileRecordKuGousClock()
    {
        using var host = new HostFile();
        host.Write(KuGou("晴天", "Playing", 61000), QqMusicPaused);
        string diagnostics = Path.Combine(host.Folder, "diagnostics.jsonl");
        // A file near its 4 MiB cap is emptied before the next entry.
        File.WriteAllText(diagnostics, new string('x', 4 * 1024 * 1024 - 16) + "\n");
        var environment = host.Environment;
        environment["LYRIC_LAYER_BRIDGE_DEBUG"] = "1";
        environment["LYRIC_LAYER_BRIDGE_DIAGNOSTICS_FILE"] = diagnostics;
        // The bridge is disposed at the end of this block, before the diagnostics file is read.
        using (var bridge = Bridge.Start(environment))
        {
            bridge.Next();
            bridge.Next();
            bridge.Next();
            Assert.Contains("[kugou] smtc=晴天 status=Playing", bridge.Error);
        }

        var entries = File.ReadAllLines(diagnostics).Select(line => JsonDocument.Parse(line).RootElement).ToList();
        // Entries name their kind under different properties: the clock entry under type, the
        // timeline entry under kind.
        var clock = entries.First(entry => entry.TryGetProperty("type", out var type) && type.GetString() == "kugou-clock");
        Assert.Equal("晴天", clock.GetProperty("title").GetString());
        var timeline = entries.First(entry => entry.TryGetProperty("kind", out var kind) && kind.GetString() == "smtc-timeline");
        Assert.Equal("kugou", timeline.GetProperty("appId").GetString());
        // The timeline's endMs is the session's 269000.
        Assert.Equal(269000, timeline.GetProperty("endMs").GetDouble());
    }
}
