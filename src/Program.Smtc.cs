using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Interop.UIAutomationClient;
using Windows.Media.Control;

internal static partial class Program
{
    private delegate bool EnumWindowsProc(nint handle, nint parameter);

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
    /// <summary>
    /// Tries up to 5 times; waits 500, 1000, 1500, 2000 ms between attempts (5 s total) and logs
    /// each retry except the last, then throws with the final error as inner exception.
    /// </summary>
    private static async Task<GlobalSystemMediaTransportControlsSessionManager?> TryRequestSmtcManagerAsync()
    {
        Exception? last = null;
        for (var attempt = 1; attempt <= SmtcStartupAttempts; attempt++)
        {
            try { return await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
            catch (Exception error)
            {
                last = error;
                if (attempt == SmtcStartupAttempts) break;
                TryWriteBridgeError($"[bridge] SMTC startup retry {attempt}/{SmtcStartupAttempts}: {error.GetType().Name}");
                await Task.Delay(SmtcStartupRetryMs * attempt);
            }
        }
        throw new InvalidOperationException("SMTC manager could not be initialized", last);
    }
    private static string lastWeSingSmtcSong = string.Empty;
    private static double lastWeSingSmtcPositionMs;

    private static string GetVisiblePlaybackStatus(GlobalSystemMediaTransportControlsSessionPlaybackStatus status) =>
        status.ToString();

    /// <summary>
    /// The live position in ms: the reported one plus, while Playing, the time since the timeline was
    /// last updated, held at the end time when one is reported. KuGou's is passed on as reported, as
    /// AdvanceKugouSmtcClock projects it and takes a changed reading as a jump. WeSing's end time is its
    /// lyric segment's, so it is not used, and WeSing's position never goes back within one song.
    /// </summary>
    private static double UpdatePosition(
        string app,
        string title,
        string artist,
        string status,
        DateTime lastUpdatedUtc,
        TimeSpan position,
        DateTime nowUtc,
        TimeSpan startTime,
        TimeSpan endTime)
    {
        double positionMs = Math.Max(0, ToMs(position));
        if (status == "Playing" && lastUpdatedUtc != DateTime.MinValue && !IsKugou(app))
        {
            positionMs += Math.Max(0, (nowUtc - lastUpdatedUtc).TotalMilliseconds);
        }

        if (!IsWeSing(app))
        {
            return endTime > TimeSpan.Zero ? Math.Min(positionMs, ToMs(endTime)) : positionMs;
        }

        string song = title + "|" + artist;
        if (!string.Equals(song, lastWeSingSmtcSong, StringComparison.Ordinal))
        {
            lastWeSingSmtcSong = song;
            lastWeSingSmtcPositionMs = 0;
        }

        lastWeSingSmtcPositionMs = Math.Max(lastWeSingSmtcPositionMs, positionMs);
        return lastWeSingSmtcPositionMs;
    }

    /// <summary>
    /// The UTC time, or DateTime.MinValue when the time is unset (at or before 1601, Windows' zero).
    /// </summary>
    private static DateTime NormalizeTimestamp(DateTimeOffset value) =>
        value <= DateTimeOffset.FromFileTime(0) ? DateTime.MinValue : value.UtcDateTime;

    private static double NormalizeTimestamp(TimeSpan value) => ToMs(value);

    private static double ToMs(TimeSpan value) => value.TotalMilliseconds;

    private static string ToAppKind(string app) => IsKugou(app) ? "KuGou" : app;

    private static (long? ProbeId, long? Count) GetSmtcMediaPropertiesObservationProbe(
        GlobalSystemMediaTransportControlsSession session,
        string app)
    {
        if (!IsKugou(app))
        {
            return (null, null);
        }

        var probe = GetSmtcSessionDiagnosticProbe(session, app);
        return (probe.ProbeId, probe.MediaPropertiesChangedCount);
    }

    private static string SafeSessionApp(GlobalSystemMediaTransportControlsSession session)
    {
        try
        {
            return session.SourceAppUserModelId ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ResolveTitleFromKugouSession(string? liveTitle, string fallback) =>
        string.IsNullOrWhiteSpace(liveTitle) ? fallback : liveTitle;

    /// <summary>
    /// The song that KuGou's main window shows in its title, without the player's name and the
    /// separators around it; null when no KuGou window shows a song.
    /// </summary>
    private static string? ResolveLiveKugouTitle()
    {
        var window = FindWindow("KuGou", string.Empty);
        string? title = window?.Title.Replace("酷狗音乐", string.Empty).Trim(' ', '-', '_', '|', '—', '–', '·');
        return string.IsNullOrWhiteSpace(title) ? null : title;
    }

    /// <summary>
    /// Appends a KuGou session's smtc-timeline entry, with its probe's event counts, to the diagnostics
    /// file; the probe is the one that the snapshot's boundary check reads.
    /// </summary>
    private static void WriteSmtcTimelineDiagnostic(
        GlobalSystemMediaTransportControlsSession session,
        string appId,
        GlobalSystemMediaTransportControlsSessionMediaProperties? properties,
        GlobalSystemMediaTransportControlsSessionPlaybackInfo? info,
        GlobalSystemMediaTransportControlsSessionTimelineProperties? timeline)
    {
        var diagnosticProbe = IsKugou(appId) ? GetSmtcSessionDiagnosticProbe(session, ToAppKind(appId)) : null;
        var eventSnapshot = diagnosticProbe?.Snapshot();
        if (diagnosticProbe is not null)
        {
            WriteKugouTimelineDiagnostic(new
            {
                Kind = "smtc-timeline",
                ProcessId = Environment.ProcessId,
                TimestampUtc = DateTimeOffset.UtcNow,
                AppId = appId,
                SessionHash = RuntimeHelpers.GetHashCode(session),
                Title = properties?.Title,
                Artist = properties?.Artist,
                Album = properties?.AlbumTitle,
                PlaybackStatus = info?.PlaybackStatus.ToString(),
                PlaybackRate = info?.PlaybackRate,
                AutoRepeatMode = info?.AutoRepeatMode.ToString(),
                IsShuffleActive = info?.IsShuffleActive,
                PositionMs = timeline?.Position.TotalMilliseconds ?? 0,
                StartMs = timeline?.StartTime.TotalMilliseconds ?? 0,
                EndMs = timeline?.EndTime.TotalMilliseconds ?? 0,
                MinSeekMs = timeline?.MinSeekTime.TotalMilliseconds ?? 0,
                MaxSeekMs = timeline?.MaxSeekTime.TotalMilliseconds ?? 0,
                LastUpdatedTime = timeline?.LastUpdatedTime,
                Events = eventSnapshot
            });
        }
    }

    /// <summary>
    /// Runs forever. Polls every 200 ms while at least one supported session was read, otherwise
    /// every 500 ms; a failed read sets Fail and also uses 500 ms.
    /// </summary>
    private static async Task RunDetectorLoopAsync(
        GlobalSystemMediaTransportControlsSessionManager manager,
        DetectorState state)
    {
        while (true)
        {
            var acceptedPlayback = false;
            try
            {
                var snap = await ReadSmtcSnapshotAsync(manager);
                state.Set(snap);
                acceptedPlayback = snap.Sessions.Count > 0;
            }
            catch (Exception error)
            {
                state.Fail(error.GetType().Name + ": " + error.Message);
            }
            await Task.Delay(acceptedPlayback ? DetectorPollIntervalMs : SmtcIdlePollIntervalMs);
        }
    }

    /// <summary>
    /// Runs forever at a fixed 200 ms; any exception from read is stored through Fail instead of
    /// ending the loop.
    /// </summary>
    private static async Task RunReaderLoopAsync(DetectorState state, Func<object?> read)
    {
        while (true)
        {
            try { state.Set(read()); }
            catch (Exception error) { state.Fail(error.GetType().Name + ": " + error.Message); }
            await Task.Delay(DetectorPollIntervalMs);
        }
    }
}
