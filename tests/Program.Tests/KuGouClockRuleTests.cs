namespace Program.Tests;

/// <summary>The rules under watch mode's KuGou session, called in the program's own assembly.</summary>
public class KuGouClockRuleTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static string Status(string title, string smtcStatus, int atMs) =>
        (string)Bridge.Call("ResolveKugouPlaybackStatus", title, "artist", smtcStatus, Start.AddMilliseconds(atMs))!;

    private static (double Clock, bool Restart) Clock(string title, string smtcStatus, double positionMs, int atMs)
    {
        var args = new object?[] { title, "artist", smtcStatus, smtcStatus, positionMs, 200000.0, Start.AddMilliseconds(atMs), null, null, null, null };
        double clock = (double)Bridge.Call("AdvanceKugouSmtcClock", args)!;
        return (clock, (bool)args[9]!);
    }

    [Fact]
    public void StatusIsHeldThroughAShortGapThenExpires()
    {
        Assert.Equal("Playing", Status("hold", "Playing", 0));
        Assert.Equal("Playing", Status("hold", "Changing", 1000));
        Assert.Equal("Playing", Status("hold", "Changing", 1400));
        Assert.Equal("Unknown", Status("hold", "Changing", 1401));
        Assert.Equal("Paused", Status("hold", "Paused", 1500));
        // A new song never inherits the old song's status.
        Assert.Equal("Unknown", Status("other", "Changing", 1600));
    }

    [Fact]
    public void ClockProjectsIgnoresStaleRepeatsAndFollowsJumps()
    {
        Assert.Equal((10000, false), Clock("jump", "Playing", 10000, 0));
        // The same raw value again is stale: the clock goes on by wall time.
        Assert.Equal((10500, false), Clock("jump", "Playing", 10000, 500));
        // A changed raw value within 1200 ms of the projection does not pull the clock.
        Assert.Equal((11000, false), Clock("jump", "Playing", 10100, 1000));
        Assert.Equal((60000, false), Clock("jump", "Playing", 60000, 1500));
        // Paused, the clock holds.
        Assert.Equal((60000, false), Clock("jump", "Paused", 60000, 2000));
    }

    [Fact]
    public void ClockRestartsOnAReplayAndReanchorsAfterAGap()
    {
        Clock("restart", "Playing", 90000, 0);
        Assert.Equal((500, true), Clock("restart", "Playing", 500, 500));
        Clock("restart", "Playing", 5000, 1000);
        // Past a 3 s gap the projection is not trusted, even for a repeated raw value.
        Assert.Equal((5000, false), Clock("restart", "Playing", 5000, 4500));
        // The first "Changing" reading is a loop restart; the next ones are not.
        Assert.Equal((0, true), Clock("restart", "Changing", 5000, 5000));
        Assert.False(Clock("restart", "Changing", 5000, 5500).Restart);
    }

    [Fact]
    public void LivePositionRunsWhilePlayingExceptKuGousAndWeSingNeverGoesBack()
    {
        DateTime updated = Start.AddMilliseconds(-2000);
        double Position(string app, string title, string status, double positionMs, double endMs) =>
            (double)Bridge.Call("UpdatePosition", app, title, "artist", status, updated,
                TimeSpan.FromMilliseconds(positionMs), Start, TimeSpan.Zero, TimeSpan.FromMilliseconds(endMs))!;

        Assert.Equal(12000, Position("QQMusic.exe", "a", "Playing", 10000, 0));
        Assert.Equal(11000, Position("QQMusic.exe", "a", "Playing", 10000, 11000));
        Assert.Equal(10000, Position("QQMusic.exe", "a", "Paused", 10000, 11000));
        // KuGou's reading is left for its clock to project.
        Assert.Equal(10000, Position("kugou", "a", "Playing", 10000, 0));
        // WeSing's end time is its lyric segment's, and its position only moves forward in one song.
        Assert.Equal(52000, Position("WeSing", "w1", "Playing", 50000, 1000));
        Assert.Equal(52000, Position("WeSing", "w1", "Paused", 20000, 0));
        Assert.Equal(20000, Position("WeSing", "w2", "Paused", 20000, 0));
    }
}
