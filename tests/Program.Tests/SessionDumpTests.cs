/*
 * Runs the program once in each of its JSON report modes against a host file of media sessions and
 * checks the fields each report gives. A session row holds the app id, title, artist, album,
 * status, position and end in ms; the KuGou row also carries a trailing current marker that the
 * QQMusic row lacks.
 */
namespace Program.Tests;

public class SessionDumpTests
{
    private static readonly string[] KuGouPlaying =
        { "session", "kugou", "晴天", "周杰伦", "叶惠美", "Playing", "61000", "269000", "current" };

    private static readonly string[] QqMusicPaused =
        { "session", "QQMusic.exe", "Row Your Boat", "Traditional", "Nursery", "Paused", "5000", "9000" };

    [Fact]
    public void DumpKuGouSessionListsEverySessionWithItsEventCounts()
    {
        using var host = new HostFile();
        host.Write(KuGouPlaying, QqMusicPaused);
        var dump = Bridge.RunJson(host.Environment, "--dump-kugou-session");
        Assert.Equal("kugou", dump.GetProperty("currentApp").GetString());
        var sessions = dump.GetProperty("sessions").EnumerateArray().ToList();
        // The KuGou row, written first, is also reported first.
        Assert.Equal(2, sessions.Count);
        Assert.True(sessions[0].GetProperty("isCurrent").GetBoolean());
        Assert.Equal("叶惠美", sessions[0].GetProperty("album").GetString());
        // endTime repeats the row's 269000.
        Assert.Equal(269000, sessions[0].GetProperty("endTime").GetDouble());
        Assert.Equal(0, sessions[0].GetProperty("mediaPropertiesChangedCount").GetInt64());
        Assert.Equal("Paused", sessions[1].GetProperty("playbackStatus").GetString());
        Assert.False(sessions[1].GetProperty("isCurrent").GetBoolean());
    }

    [Fact]
    public void DiagnoseSmtcFlagsThePlayers()
    {
        using var host = new HostFile();
        host.Write(KuGouPlaying, QqMusicPaused);
        var report = Bridge.RunJson(host.Environment, "--diagnose-smtc");
        Assert.True(report.GetProperty("smtcAvailable").GetBoolean());
        var sessions = report.GetProperty("sessions").EnumerateArray().ToList();
        Assert.True(sessions[0].GetProperty("isKugou").GetBoolean());
        Assert.Equal(61000, sessions[0].GetProperty("positionMs").GetDouble());
        Assert.False(sessions[1].GetProperty("isKugou").GetBoolean());
        Assert.Equal(System.Text.Json.JsonValueKind.Array, report.GetProperty("processes").ValueKind);
    }

    [Fact]
    public void SnapshotCountsSupportedSessionsAndNeedsAKuGouTitle()
    {
        using var host = new HostFile();
        // Three sessions are written, and the third app is not one the program supports, so 2 of 3
        // count as supported.
        host.Write(KuGouPlaying, QqMusicPaused, new[] { "session", "Spotify.exe", "x", "y", "z", "Playing", "1", "2" });
        var snapshot = Bridge.RunJson(host.Environment, "--snapshot");
        Assert.True(snapshot.GetProperty("ok").GetBoolean());
        Assert.Equal(3, snapshot.GetProperty("sessionCount").GetInt32());
        Assert.Equal(2, snapshot.GetProperty("supportedSessionCount").GetInt32());
        Assert.True(snapshot.GetProperty("kugouSessionFound").GetBoolean());

        // A KuGou session without a title is not a KuGou song.
        host.Write(new[] { "session", "kugou", "", "", "", "Playing", "0", "0" });
        Assert.False(Bridge.RunJson(host.Environment, "--snapshot").GetProperty("kugouSessionFound").GetBoolean());
    }

    [Fact]
    public void DiagnoseKuGouAdvancesItsClockOrSaysItIsMissing()
    {
        using var host = new HostFile();
        host.Write(KuGouPlaying, QqMusicPaused);
        var report = Bridge.RunJson(host.Environment, "--diagnose-kugou");
        Assert.Equal("KuGou", report.GetProperty("app").GetString());
        Assert.Equal("Playing", report.GetProperty("status").GetString());
        // The status is Playing, so the position may move on from the reported 61000 while the
        // diagnosis runs; up to 14 s of that is allowed.
        Assert.InRange(report.GetProperty("positionMs").GetDouble(), 61000, 75000);

        // With only the QQMusic row left, there is no KuGou session.
        host.Write(QqMusicPaused);
        var missing = Bridge.RunJson(host.Environment, "--diagnose-kugou");
        Assert.Equal("kugou-session-not-found", missing.GetProperty("error").GetString());
    }
}
