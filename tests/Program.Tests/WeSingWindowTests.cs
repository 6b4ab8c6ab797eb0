/*
 * Checks how the program finds WeSing through the window and element rows of the host file. Watch
 * mode should pick the window owned by a WeSing process, read its progress text as position and
 * length, attach lyrics from a cached qrc file, report a still progress text as Paused, and drop
 * the session once the process ends. The dump mode should report the chosen window and its
 * elements of interest. TryParseProgress is called directly for its text forms, and the KuGou
 * title rule is called in this process with a native environment variable set through libc.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Program.Tests;

public class WeSingWindowTests
{
    /// <summary>
    /// A window row holds handle, owning pid, visible flag, two zeros, width, height and title.
    /// </summary>
    private static string[] Window(int handle, int pid, bool visible, int width, int height, string title) =>
        new[] { "window", handle.ToString(), pid.ToString(), visible ? "1" : "0", "0", "0", width.ToString(), height.ToString(), title };

    /// <summary>
    /// A progress element row is attached to a window handle and carries the text to read.
    /// </summary>
    private static string[] Progress(int handle, string text) =>
        new[] { "element", handle.ToString(), "50020", text, "progress", "Label", "", "" };

    /// <summary>
    /// Casting to JsonElement? makes FirstOrDefault return null, rather than a default JsonElement,
    /// when no session has source uia.
    /// </summary>
    private static JsonElement? WeSing(JsonElement line) =>
        line.GetProperty("sessions").EnumerateArray().Cast<JsonElement?>()
            .FirstOrDefault(session => session!.Value.GetProperty("source").GetString() == "uia");

    [Fact]
    public void WatchModeShowsWeSingsWindowWithItsProgressAndCachedLyrics()
    {
        using var host = new HostFile();
        // The cache lies under the host folder, which XDG_CONFIG_HOME points at below, so the
        // program has to look for it there.
        string cache = Path.Combine(host.Folder, "Tencent", "WeSing", "WeSingCache", "WeSingDL", "Res", "001");
        Directory.CreateDirectory(cache);
        File.Copy(Bridge.DataFile("little-star.qrc"), Path.Combine(cache, "001.qrc"));
        var environment = host.Environment;
        environment["XDG_CONFIG_HOME"] = host.Folder;
        using var weSing = new FakePlayer("WeSing", host.Folder);
        using var other = new FakePlayer("Other", host.Folder);
        // Window 7 is larger and titled like WeSing but is owned by the other process, so the
        // session must come from window 8.
        host.Write(
            Window(7, other.Id, true, 1900, 1000, "全民K歌 - 别人的歌"),
            Window(8, weSing.Id, true, 800, 600, "全民K歌 - 小星星"),
            Progress(7, "00:10 / 00:20"),
            Progress(8, "01:05 / 03:20"));
        using var bridge = Bridge.Start(environment);

        var session = WeSing(bridge.NextWhere(line => WeSing(line) is not null)).Value;
        Assert.Equal("小星星", session.GetProperty("title").GetString());
        Assert.Equal("儿歌", session.GetProperty("artist").GetString());
        // 01:05 / 03:20 gives 65 s = 65000 ms and 200 s = 200000 ms.
        Assert.Equal(65000, session.GetProperty("positionMs").GetDouble());
        Assert.Equal(200000, session.GetProperty("endMs").GetDouble());
        Assert.Equal("Playing", session.GetProperty("status").GetString());
        Assert.Equal("wesing-qrc", session.GetProperty("lyricSource").GetString());
        // The hash is the lowercase hex SHA-256 of the cached file's bytes.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Bridge.DataFile("little-star.qrc")))),
            session.GetProperty("lyricSha256").GetString());
        Assert.Equal("一闪一闪亮晶晶", session.GetProperty("lyrics")[0].GetProperty("text").GetString());

        // A progress text that stands still past 1.5 s reads as paused; a moving one as playing.
        var watch = Stopwatch.StartNew();
        bridge.NextWhere(line => WeSing(line)?.GetProperty("status").GetString() == "Paused");
        // The first line can come some hundred ms after the first reading.
        Assert.True(watch.ElapsedMilliseconds >= 500, $"paused after {watch.ElapsedMilliseconds} ms");
        // Only window 8 is written, with the new text 01:07, which reads as 67000 and Playing.
        host.Write(Window(8, weSing.Id, true, 800, 600, "全民K歌 - 小星星"), Progress(8, "01:07 / 03:20"));
        var moving = WeSing(bridge.NextWhere(line => WeSing(line)?.GetProperty("positionMs").GetDouble() == 67000)).Value;
        Assert.Equal("Playing", moving.GetProperty("status").GetString());

        // Without a WeSing process the session goes away.
        weSing.Dispose();
        // After the WeSing process object is disposed, a later line must have no uia session.
        bridge.NextWhere(line => WeSing(line) is null);
    }

    [Fact]
    public void DumpWeSingUiListsTheChosenWindowsElements()
    {
        using var host = new HostFile();
        // With no windows written, the dump reports window-not-found.
        Assert.Equal("window-not-found", Bridge.RunJson(host.Environment, "--dump-wesing-ui").GetProperty("error").GetString());

        using var weSing = new FakePlayer("WeSing", host.Folder);
        // Visible windows come before hidden ones, and then the largest wins.
        host.Write(
            Window(1, weSing.Id, true, 400, 300, "全民K歌 - small"),
            Window(2, weSing.Id, false, 1900, 1000, "全民K歌 - hidden"),
            Window(3, weSing.Id, true, 1000, 700, "全民K歌 - main"),
            Window(4, weSing.Id, true, 1900, 1000, "全民K歌 - "),
            Progress(3, "01:05 / 03:20"),
            new[] { "element", "3", "50004", "", "search", "Edit", "hello", "" },
            new[] { "element", "3", "50015", "", "seek", "Slider", "", "0,200,65" },
            new[] { "element", "3", "50000", "", "unnamed", "Button", "", "" },
            Progress(1, "00:01 / 00:02"));
        // Window 3 wins: window 2 is larger but hidden, window 4 is as large but has nothing after
        // the title's prefix, and window 1 is smaller.
        var dump = Bridge.RunJson(host.Environment, "--dump-wesing-ui");
        Assert.Equal("全民K歌 - main", dump.GetProperty("window").GetString());
        var elements = dump.GetProperty("interesting").EnumerateArray().ToList();
        // Only window 3's elements are listed, in host order; its unnamed button and window 1's
        // progress are left out.
        Assert.Equal(new[] { "progress", "search", "seek" }, elements.Select(element => element.GetProperty("automationId").GetString()));
        Assert.Equal("hello", elements[1].GetProperty("value").GetString());
        // The slider's range text 0,200,65 comes back as maximum 200 and value 65.
        Assert.Equal(65, elements[2].GetProperty("range").GetProperty("value").GetDouble());
        Assert.Equal(200, elements[2].GetProperty("range").GetProperty("maximum").GetDouble());
    }

    /// <summary>
    /// Progress accepts m:ss and h:mm:ss, leading text, and a bar, full-width bar or full-width
    /// slash as separator: 1:02:03 is 3723 s and 2:00:00 is 7200 s, and a current time of zero is
    /// allowed.
    /// </summary>
    [Theory]
    [InlineData("1:05 / 3:20", 65, 200)]
    [InlineData("播放 01:05|03:20", 65, 200)]
    [InlineData("1:02:03 ｜ 2:00:00", 3723, 7200)]
    [InlineData("00:00／04:00", 0, 240)]
    public void ProgressTextReadsBothClockFormsAndSeparators(string text, int current, int total)
    {
        var args = new object?[] { text, null, null };
        Assert.True((bool)Bridge.Call("TryParseProgress", args)!);
        Assert.Equal((current, total), ((int)args[1]!, (int)args[2]!));
    }

    /// <summary>
    /// A zero total, or a hyphen as separator, is refused.
    /// </summary>
    [Theory]
    [InlineData("01:05 / 00:00")]
    [InlineData("01:05 - 03:20")]
    public void ProgressTextWithoutATotalIsNotProgress(string text) =>
        Assert.False((bool)Bridge.Call("TryParseProgress", text, null, null)!);

    /// <summary>
    /// setenv writes into the test process's native environment; the last argument 1 replaces any
    /// value already set.
    /// </summary>
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetNativeEnvironment(string name);

    /// <summary>
    /// The title that --dump-kugou-session's reduced entry takes from KuGou's window (the media-session
    /// stand-in can't fail the media read that leads there, so the rule is called here, in this process).
    /// </summary>
    [Fact]
    public void LiveKuGouTitleIsTheWindowsSongWithoutThePlayersName()
    {
        using var host = new HostFile();
        using var kuGou = new FakePlayer("KuGou", host.Folder);
        // STUB_HOST_FILE has to be set in this process because ResolveLiveKugouTitle runs here,
        // not in a started bridge.
        SetNativeEnvironment("STUB_HOST_FILE", host.Path, 1);
        try
        {
            // Window 5 has a song title before the player's name, and window 6 holds the player's
            // name alone.
            host.Write(Window(5, kuGou.Id, true, 1000, 700, "晴天 - 周杰伦 - 酷狗音乐"), Window(6, kuGou.Id, true, 300, 200, "酷狗音乐"));
            // The result is window 5's title with the trailing player name removed.
            Assert.Equal("晴天 - 周杰伦", Bridge.Call("ResolveLiveKugouTitle"));
            host.Write(Window(6, kuGou.Id, true, 300, 200, "酷狗音乐"));
            // With only the bare player-name window left, there is no title to give.
            Assert.Null(Bridge.Call("ResolveLiveKugouTitle"));
        }
        finally
        {
            // Removing the variable keeps later tests in this process from reading this host file.
            UnsetNativeEnvironment("STUB_HOST_FILE");
        }
    }
}
