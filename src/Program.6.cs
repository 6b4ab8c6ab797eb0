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
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try { return await GlobalSystemMediaTransportControlsSessionManager.RequestAsync(); }
            catch (Exception error)
            {
                last = error;
                if (attempt == 5) break;
                TryWriteBridgeError($"[bridge] SMTC startup retry {attempt}/5: {error.GetType().Name}");
                await Task.Delay(500 * attempt);
            }
        }
        throw new InvalidOperationException("SMTC manager could not be initialized", last);
    }
    private static async Task<SmtcSnapshot> ReadSmtcSnapshotAsync(GlobalSystemMediaTransportControlsSessionManager manager)
    {
        var currentAppId = manager.GetCurrentSession()?.SourceAppUserModelId;
        var sessions = new List<PlayerSession>();
        // Sessions are snapshotted with ToArray before the awaits below, so the loop does not walk
        // the live session list while awaiting.
        foreach (var session in manager.GetSessions().Where(session => IsSupportedSmtcApp(session.SourceAppUserModelId)).ToArray())
        {
            var appId = session.SourceAppUserModelId;
            // A failure in one session is recorded on that session as an Error entry with empty
            // metadata and IsCurrent false, so other sessions are still read.
            try
            {
                var properties = await session.TryGetMediaPropertiesAsync();
                var info = session.GetPlaybackInfo();
                var timeline = session.GetTimelineProperties();
                // Only Kugou sessions get a diagnostic probe; for other apps the probe, event
                // snapshot, MediaPropertiesChangedCount and TimelineProbeId stay null.
                var diagnosticProbe = IsKugou(appId) ? GetSmtcSessionDiagnosticProbe(session, appId) : null;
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
                sessions.Add(new PlayerSession(
                    "smtc",
                    appId,
                    properties?.Title ?? string.Empty,
                    properties?.Artist ?? string.Empty,
                    properties?.AlbumTitle ?? string.Empty,
                    info?.PlaybackStatus.ToString() ?? "Unknown",
                    timeline?.Position.TotalMilliseconds ?? 0,
                    timeline?.StartTime.TotalMilliseconds ?? 0,
                    timeline?.EndTime.TotalMilliseconds ?? 0,
                    currentAppId is not null && string.Equals(appId, currentAppId, StringComparison.OrdinalIgnoreCase),
                    MediaPropertiesChangedCount: eventSnapshot?.MediaPropertiesChangedCount,
                    TimelineProbeId: diagnosticProbe?.ProbeId));
            }
            catch (Exception error)
            {
                sessions.Add(new PlayerSession(
                    "smtc",
                    appId,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    "Unknown",
                    0,
                    0,
                    0,
                    false,
                    Error: $"{error.GetType().Name}: {error.Message}"));
            }
        }
        return new SmtcSnapshot(currentAppId, sessions);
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
            await Task.Delay(acceptedPlayback ? 200 : 500);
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
            await Task.Delay(200);
        }
    }
}
