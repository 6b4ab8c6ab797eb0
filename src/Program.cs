/*
 * Bridges media-player state to standard output as JSON, either as a one-shot diagnostic or dump
 * selected by a command-line flag, or as a long-running snapshot stream. In stream mode, two
 * background loops poll independently. One reads every system media transport control session, and
 * the other reads the WeSing window title and its progress text through UI Automation. Each loop
 * stores its result or error in its own DetectorState, and the main loop merges the two through
 * BuildSnapshot every 200 ms. KuGou sessions get a held playback status and a smoothed clock, and
 * the WeSing session gets lyrics resolved from its window title. Static fields carry per-song
 * tracking state from one poll to the next, so both detectors depend on being called repeatedly
 * rather than once.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Media.Control;
using Interop.UIAutomationClient;
using NAudio.CoreAudioApi;

internal static partial class Program
{
    /// <summary>
    /// ReadWeSing looks for a window whose title starts with this prefix, then strips exactly this
    /// many characters to get the song title.
    /// </summary>
    private const string WeSingTitlePrefix = "全民K歌 - ";
    /// <summary>
    /// The UI Automation control-type property id and the Text control-type id; ReadProgress
    /// combines them into a condition so its descendant search returns only text elements.
    /// </summary>
    private const int ControlTypePropertyId = 30003;
    private const int TextControlTypeId = 50020;
    /// <summary>
    /// Delay between reads in RunDetectorAsync; the delay is the same after a successful read and
    /// after an exception.
    /// </summary>
    private const int DetectorPollIntervalMs = 200;
    /// <summary>
    /// Delay between passes of the SMTC detector loop, applied after both successes and failures.
    /// </summary>
    private const int SmtcIdlePollIntervalMs = 500;
    private const int PlayerPresencePollIntervalMs = 500;
    private const int SmtcStartupAttempts = 5;
    private const int SmtcStartupRetryMs = 500;
    /// <summary>
    /// The main loop ticks at this rate, so a heartbeat can arrive up to one tick after
    /// SnapshotHeartbeatIntervalMs has passed.
    /// </summary>
    private const int SnapshotPollIntervalMs = 200;
    private const int SnapshotHeartbeatIntervalMs = 1000;
    /// <summary>
    /// How long ResolveKugouPlaybackStatus keeps reporting the last explicit status after SMTC
    /// starts reporting something other than Playing, Paused or Stopped.
    /// </summary>
    private const int KuGouStableStatusHoldMs = 1400;
    /// <summary>
    /// Until the first line is printed, an empty session list is withheld for this long after
    /// start, so the detectors get time to report their first reads.
    /// </summary>
    private const int FirstSnapshotGraceMs = 1200;
    private const int DetectorStaleAfterMs = 6000;
    /// <summary>
    /// Applied in CreateAutomation only when the automation object also implements IUIAutomation2;
    /// otherwise the library defaults stay in effect.
    /// </summary>
    private const int UiAutomationConnectionTimeoutMs = 1500;
    private const int UiAutomationTransactionTimeoutMs = 3000;
    /// <summary>
    /// If the WeSing progress value stays the same for longer than this many seconds, ReadWeSing
    /// switches the status from Playing to Paused.
    /// </summary>
    private const double WeSingProgressStaleSeconds = 1.5;
    private const double KuGouSmtcSeekThresholdMs = 1200.0;
    private const double KuGouOcrSeekThresholdMs = 1200.0;
    private const double KuGouRestartPreviousPositionMs = 3000.0;
    private const double KuGouRestartPositionMs = 1500.0;
    private const long BridgeDiagnosticsMaxBytes = 4L * 1024 * 1024;

    /// <summary>
    /// Whether WeSing progress was last seen advancing; cleared when the window title changes so a
    /// new song starts as not playing.
    /// </summary>
    private static bool weSingWasPlaying;
    /// <summary>
    /// Lyrics entry matched to the current WeSing window title; set to null whenever the observed
    /// title changes, so an old song's lyrics are never attached to a new title.
    /// </summary>
    private static WeSingQrcProvider.Entry? cachedWeSingLyrics;
    private static double kuGouSmtcClockPositionMs;
    /// <summary>
    /// Output device id from --output-device-id or the environment; null when neither gives a
    /// non-blank value.
    /// </summary>
    private static string? configuredAudioOutputDeviceId;
    /// <summary>
    /// Win32 imports for enumerating top-level windows and reading their visibility, owning process
    /// id, title text and bounds.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr handle, StringBuilder text, int maxCount);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr handle, out NativeRect rect);

    /// <summary>
    /// Last explicit Playing, Paused or Stopped status seen for the current KuGou title and artist;
    /// reset to null when the song key changes.
    /// </summary>
    private static string? lastKugouStableStatus;

    /// <summary>
    /// Flags are checked in a fixed order and the first match wins. For example, passing
    /// --audio-reactive together with --snapshot runs only the audio-reactive mode.
    /// </summary>
    private static async Task Main(string[] args)
    {
        TrySetConsoleOutputEncoding();

        // The command-line option takes precedence over the environment variable. Only the
        // environment value is trimmed here, and a blank result from either source is normalised
        // to null below.
        configuredAudioOutputDeviceId =
            ReadOptionValue(args, "--output-device-id")
            ?? Environment.GetEnvironmentVariable("LYRIC_LAYER_AUDIO_OUTPUT_DEVICE_ID")?.Trim();
        if (string.IsNullOrWhiteSpace(configuredAudioOutputDeviceId))
        {
            configuredAudioOutputDeviceId = null;
        }

        // This runs before any mode check, so the OCR seek helper is started in every mode when
        // either the flag or the environment variable equal to "1" is present.
        if (args.Contains("--experimental-kugou-seek-ocr", StringComparer.Ordinal)
            || string.Equals(Environment.GetEnvironmentVariable("LYRIC_LAYER_KUGOU_SEEK_OCR"), "1", StringComparison.Ordinal))
        {
            KuGouSeekOcr.Start();
        }

        if (args.Contains("--audio-reactive", StringComparer.Ordinal))
        {
            // Called before the long-running audio loop so that this mode, like the default stream
            // mode, is tied to the lifetime of its parent's pipe.
            ExitWhenParentPipeCloses();
            await AudioReactiveRunner.RunAsync(configuredAudioOutputDeviceId);
            return;
        }

        if (args.Contains("--dump-wesing-ui", StringComparer.Ordinal))
        {
            DumpWeSingUi();
            return;
        }

        if (args.Contains("--dump-kugou-session", StringComparer.Ordinal))
        {
            await DumpKugouSessionAsync();
            return;
        }

        if (args.Contains("--diagnose-smtc", StringComparer.Ordinal))
        {
            await DiagnoseSmtcAsync();
            return;
        }

        if (args.Contains("--snapshot", StringComparer.Ordinal))
        {
            await RunSnapshotAsync();
            return;
        }

        if (args.Contains("--diagnose-kugou", StringComparer.Ordinal))
        {
            await RunDiagnosticsAsync();
            return;
        }

        if (args.Contains("--list-audio-devices", StringComparer.Ordinal))
        {
            ListAudioDevices();
            return;
        }

        if (args.Contains("--dump-wesing-cache", StringComparer.Ordinal))
        {
            // Prints the cache roots reported by WeSingQrcProvider as a single JSON object and
            // exits.
            Console.WriteLine(JsonSerializer.Serialize(new { roots = WeSingQrcProvider.GetCacheRoots() }));
            return;
        }

        // This mode needs a title after the flag. If the flag is the last argument, the check
        // fails and execution falls through to the default stream mode.
        var lyricsIndex = Array.IndexOf(args, "--dump-wesing-lyrics");
        if (lyricsIndex >= 0 && lyricsIndex + 1 < args.Length)
        {
            var title = args[lyricsIndex + 1];
            var found = WeSingQrcProvider.TryGet(title, out var entry);
            // When no lyrics are found, entry is null, so every entry field serialises as null and
            // lineCount is 0.
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                found,
                requestedTitle = title,
                title = entry?.Title,
                artist = entry?.Artist,
                duration = entry?.Duration,
                lineCount = entry?.Lines.Count ?? 0,
                path = entry?.Path,
                lines = entry is null ? null : BuildWeSingLyricPayload(entry.Lines)
            }));
            return;
        }

        // Same shape as the lyrics dump, and a missing path argument likewise falls through. There
        // is no try block, so an exception from DecryptFile or Inspect ends the process instead of
        // printing a JSON result.
        var decryptIndex = Array.IndexOf(args, "--decrypt-qrc");
        if (decryptIndex >= 0 && decryptIndex + 1 < args.Length)
        {
            var filePath = args[decryptIndex + 1];
            var decrypted = QrcDecoder.DecryptFile(filePath);
            var (title, artist, durationMs, lineCount) = QrcDecoder.Inspect(decrypted);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                success = true,
                file = filePath,
                title,
                artist,
                durationMs,
                lineCount,
                decryptedLength = decrypted.Length,
                loweredHeader = decrypted.Substring(0, Math.Min(300, decrypted.Length))
            }));
            return;
        }

        // Default stream mode starts here, and the process is made to exit when its parent's pipe
        // closes.
        ExitWhenParentPipeCloses();

        var smtcState = new DetectorState();
        GlobalSystemMediaTransportControlsSessionManager? smtcManager = null;

        // If obtaining the manager throws, the error is recorded in smtcState and no SMTC loop is
        // started. BuildSnapshot then gets no SMTC sessions, and the bridge still streams WeSing
        // data.
        try
        {
            smtcManager = await TryRequestSmtcManagerAsync();
        }
        catch (Exception exception)
        {
            TryWriteBridgeError($"[bridge] SMTC startup unavailable: {exception.GetType().Name}: {exception.Message}");
            smtcState.Fail($"{exception.GetType().Name}: {exception.Message}");
        }

        if (smtcManager is not null)
        {
            // Started without being awaited. The loop catches its own exceptions on every pass, so
            // a failing read is recorded instead of ending the task.
            _ = Task.Run(() => RunSmtcDetectorAsync(smtcManager, smtcState));
        }

        var wesingState = new DetectorState();
        // The WeSing reader uses the generic loop: each PlayerSession, or null when WeSing is not
        // found, overwrites the previous value in wesingState.
        _ = Task.Run(() => RunDetectorAsync(wesingState, ReadWeSing));

        // Holds the last printed content without its timestamp, so a new timestamp alone never
        // counts as a change.
        string lastSemantic = string.Empty;
        DateTime lastOutputAt = DateTime.MinValue;
        DateTime startedAt = DateTime.UtcNow;

        while (true)
        {
            var (current, sessions) = BuildSnapshot(smtcState, wesingState);
            string semantic = JsonSerializer.Serialize(new { current, sessions }, SnapshotJsonOptions);
            DateTime now = DateTime.UtcNow;

            // This applies only before the first print, because lastOutputAt stays MinValue until
            // then. Example: if no session appears, ticks at 0, 200 … 1000 ms are skipped, and the
            // first tick past 1200 ms prints an empty list.
            if (lastOutputAt == DateTime.MinValue
                && sessions.Count == 0
                && (now - startedAt).TotalMilliseconds < FirstSnapshotGraceMs)
            {
                await Task.Delay(SnapshotPollIntervalMs);
                continue;
            }

            // A line is printed when the content differs from the last printed line, or when at
            // least 1000 ms have passed since then. Example: unchanged state is printed again on
            // the first 200 ms tick at or past one second.
            if (!string.Equals(semantic, lastSemantic, StringComparison.Ordinal)
                || (now - lastOutputAt).TotalMilliseconds >= SnapshotHeartbeatIntervalMs)
            {
                // The timestamp is local time with its offset in round-trip format, added only to
                // the printed line and not to the comparison string.
                Console.WriteLine(JsonSerializer.Serialize(
                    new
                    {
                        timestamp = DateTimeOffset.Now.ToString("O"),
                        current,
                        sessions
                    },
                    SnapshotJsonOptions));
                lastSemantic = semantic;
                lastOutputAt = now;
            }

            await Task.Delay(SnapshotPollIntervalMs);
        }
    }

    /// <summary>
    /// Runs forever. Each result or exception message replaces the previous value in state, and the
    /// fixed delay runs after either outcome, so a read that keeps failing is retried at the same
    /// rate.
    /// </summary>
    private static async Task RunDetectorAsync(DetectorState state, Func<object?> read)
    {
        while (true)
        {
            try
            {
                state.Set(read());
                await Task.Delay(DetectorPollIntervalMs);
            }
            catch (Exception exception)
            {
                state.Fail($"{exception.GetType().Name}: {exception.Message}");
                await Task.Delay(DetectorPollIntervalMs);
            }
        }
    }

    /// <summary>
    /// Like RunDetectorAsync, but it awaits an asynchronous read and also writes each failure to
    /// the bridge error output before recording it in state.
    /// </summary>
    private static async Task RunSmtcDetectorAsync(
        GlobalSystemMediaTransportControlsSessionManager manager,
        DetectorState state)
    {
        while (true)
        {
            try
            {
                state.Set(await ReadSmtcSnapshotAsync(manager));
                await Task.Delay(SmtcIdlePollIntervalMs);
            }
            catch (Exception exception)
            {
                string message = $"{exception.GetType().Name}: {exception.Message}";
                TryWriteBridgeError($"[bridge] SMTC detector failed: {message}");
                state.Fail(message);
                await Task.Delay(SmtcIdlePollIntervalMs);
            }
        }
    }

    /// <summary>
    /// Builds one PlayerSession for the current session and then one for each other session. Each
    /// part has its own empty catch: a failure in the current-session part still lets the others be
    /// listed, but an exception partway through the foreach drops every session not yet added.
    /// </summary>
    private static async Task<SmtcSnapshot> ReadSmtcSnapshotAsync(
        GlobalSystemMediaTransportControlsSessionManager manager)
    {
        var sessions = new List<PlayerSession>();
        var nowUtc = DateTime.UtcNow;

        GlobalSystemMediaTransportControlsSession? current = null;

        try
        {
            // Kept separately so the loop below can skip this session by reference and the
            // returned snapshot can name its app; stays null if the call throws.
            current = manager.GetCurrentSession();
        }
        catch
        {
        }

        try
        {
            var session = manager.GetCurrentSession();
            if (session is not null)
            {
                var timeline = session.GetTimelineProperties();
                var playback = session.GetPlaybackInfo();
                var media = await session.TryGetMediaPropertiesAsync();
                DateTimeOffset timelineLastUpdatedTime = timeline.LastUpdatedTime;
                TimeSpan timelinePosition = timeline.Position;
                TimeSpan timelineStartTime = timeline.StartTime;
                TimeSpan timelineEndTime = timeline.EndTime;
                GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus =
                    playback.PlaybackStatus;

                var title = media?.Title ?? string.Empty;
                // AlbumArtist is used only when Artist is null; an empty Artist string is kept as
                // empty.
                var artist = media?.Artist ?? media?.AlbumArtist ?? string.Empty;

                // WeSing ignores SetPositionAsync and reports its cached lyric
                // segment end as timeline.EndTime. Keep the raw values for
                // diagnostics, but replace the transport-control clock with a
                // monotonic app-supplied lyric position.
                string app = session.SourceAppUserModelId;
                var playbackStatusForState = GetVisiblePlaybackStatus(playbackStatus);
                double positionMs = UpdatePosition(
                    app,
                    title,
                    artist,
                    playbackStatusForState,
                    NormalizeTimestamp(timelineLastUpdatedTime),
                    timelinePosition,
                    nowUtc,
                    timelineStartTime,
                    timelineEndTime);
                // KuGou app ids are replaced by ToAppKind's value both in the output and as the
                // probe key; every other app keeps its raw id.
                string probeApp = IsKugou(app) ? ToAppKind(app) : app;
                var mediaObservationProbe = GetSmtcMediaPropertiesObservationProbe(session, probeApp);
                WriteSmtcTimelineDiagnostic(session, app, media, playback, timeline);

                sessions.Add(new PlayerSession(
                    "smtc",
                    probeApp,
                    title,
                    artist,
                    string.Empty,
                    playbackStatusForState,
                    positionMs,
                    ToMs(timelineStartTime),
                    ToMs(timelineEndTime),
                    false,
                    MediaEventProbeId: mediaObservationProbe.ProbeId,
                    MediaPropertiesChangedCount: mediaObservationProbe.Count));
            }
        }
        catch
        {
        }

        try
        {
            // A null collection skips the loop; GetSessions is then called a second time for the
            // enumeration itself.
            if (manager.GetSessions() is not null)
            {
                foreach (var session in manager.GetSessions())
                {
                    // Skipped because the current session was already added by the block above.
                    if (current is not null && ReferenceEquals(session, current))
                    {
                        continue;
                    }

                    var timeline = session.GetTimelineProperties();
                    var playback = session.GetPlaybackInfo();
                    var media = await session.TryGetMediaPropertiesAsync();
                    DateTimeOffset timelineLastUpdatedTime = timeline.LastUpdatedTime;
                    TimeSpan timelinePosition = timeline.Position;
                    TimeSpan timelineStartTime = timeline.StartTime;
                    TimeSpan timelineEndTime = timeline.EndTime;
                    GlobalSystemMediaTransportControlsSessionPlaybackStatus playbackStatus =
                        playback.PlaybackStatus;

                    var title = media?.Title ?? string.Empty;
                    var artist = media?.Artist ?? media?.AlbumArtist ?? string.Empty;
                    // Guard against duplicate entries from GetSessions() that represent
                    // the same song (e.g. WeSing's notification can be listed twice).
                    bool duplicate = sessions.Any(s =>
                        string.Equals(s.Title, title, StringComparison.Ordinal) &&
                        string.Equals(s.Artist, artist, StringComparison.Ordinal) &&
                        string.Equals(s.App, session.SourceAppUserModelId, StringComparison.OrdinalIgnoreCase));
                    if (duplicate)
                    {
                        continue;
                    }

                    string app = session.SourceAppUserModelId;
                    var playbackStatusForState = GetVisiblePlaybackStatus(playbackStatus);
                    double positionMs = UpdatePosition(
                        app,
                        title,
                        artist,
                        playbackStatusForState,
                        NormalizeTimestamp(timelineLastUpdatedTime),
                        timelinePosition,
                        nowUtc,
                        timelineStartTime,
                        timelineEndTime);
                    string probeApp = IsKugou(app) ? ToAppKind(app) : app;
                    var mediaObservationProbe = GetSmtcMediaPropertiesObservationProbe(session, probeApp);
                    WriteSmtcTimelineDiagnostic(session, app, media, playback, timeline);

                    sessions.Add(new PlayerSession(
                        "smtc",
                        probeApp,
                        title,
                        artist,
                        string.Empty,
                        playbackStatusForState,
                        positionMs,
                        ToMs(timelineStartTime),
                        ToMs(timelineEndTime),
                        false,
                        MediaEventProbeId: mediaObservationProbe.ProbeId,
                        MediaPropertiesChangedCount: mediaObservationProbe.Count));
                }
            }
        }
        catch
        {
        }

        // Current is the app id of the session returned by GetCurrentSession, which may differ
        // from the App of the listed entries when that id was normalised for KuGou.
        return new SmtcSnapshot(current?.SourceAppUserModelId, sessions);
    }

    /// <summary>
    /// Returns one probe per app key. A new probe is created and subscribed to the three change
    /// events only when there is no registration yet, or when the registered session is a different
    /// object. The old registration is then overwritten in the dictionary. The lock serialises
    /// access from the detector loop and the dump modes.
    /// </summary>
    private static SmtcSessionDiagnosticProbe GetSmtcSessionDiagnosticProbe(
        GlobalSystemMediaTransportControlsSession session,
        string app)
    {
        lock (SmtcSessionProbesGate)
        {
            // Reuse needs both the same key and the same session object. A new session object for
            // a known app gets fresh counters starting at zero.
            if (SmtcSessionProbes.TryGetValue(app, out var registration)
                && ReferenceEquals(registration.Session, session))
            {
                return registration.Probe;
            }

            var probe = new SmtcSessionDiagnosticProbe();
            session.MediaPropertiesChanged += (_, __) => probe.RecordMediaProperties();
            session.PlaybackInfoChanged += (_, __) => probe.RecordPlaybackInfo();
            session.TimelinePropertiesChanged += (_, __) => probe.RecordTimelineProperties();
            SmtcSessionProbes[app] = new SmtcSessionDiagnosticRegistration(session, probe);
            return probe;
        }
    }

    /// <summary>
    /// Returns true only when a count for this probe id was already stored and the new count is
    /// higher, and it stores the new count in every case. Example: calls with 3, 3, 5 return false,
    /// false, true. If either argument is null, it returns false and stores nothing.
    /// </summary>
    private static bool ConsumeSmtcMediaPropertiesBoundary(
        long? probeId,
        long? mediaPropertiesChangedCount)
    {
        if (probeId is not { } id || mediaPropertiesChangedCount is not { } count)
        {
            return false;
        }

        lock (SmtcMediaPropertiesObservationsGate)
        {
            bool found = SmtcMediaPropertiesObservations.TryGetValue(id, out long previousCount);
            SmtcMediaPropertiesObservations[id] = count;
            return found && count > previousCount;
        }
    }

    /// <summary>
    /// Takes the latest values from both detector states. A value of an unexpected type becomes
    /// null through the as casts. SMTC sessions come first in their reported order, and the WeSing
    /// session, if any, is appended last.
    /// </summary>
    private static (string? Current, List<PlayerSession> Sessions) BuildSnapshot(
        DetectorState smtcState,
        DetectorState wesingState)
    {
        DateTime now = DateTime.UtcNow;
        var smtc = smtcState.Read(now).Value as SmtcSnapshot;
        var wesing = wesingState.Read(now).Value as PlayerSession;
        var sessions = new List<PlayerSession>();
        foreach (var session in smtc?.Sessions ?? Array.Empty<PlayerSession>())
        {
            var adjusted = session;
            // Only KuGou sessions with a non-blank title get status resolution and clock
            // smoothing; all other sessions pass through unchanged.
            if (IsKugou(session.App)
                && !string.IsNullOrWhiteSpace(session.Title))
            {
                string status = ResolveKugouPlaybackStatus(
                    session.Title,
                    session.Artist,
                    session.Status,
                    now);
                double position = session.PositionMs;
                double end = session.EndMs;
                double smoothed = AdvanceKugouSmtcClock(
                    session.Title,
                    session.Artist,
                    session.Status,
                    status,
                    position,
                    end,
                    now,
                    session.MediaEventProbeId,
                    session.MediaPropertiesChangedCount,
                    out _,
                    out bool boundaryDetected);
                // The with expressions build new records, so the snapshot stored in smtcState
                // keeps its raw values. The boundary flag is null rather than false when no
                // boundary was detected.
                adjusted = session with { Status = status, PositionMs = smoothed, EndMs = end };
                adjusted = adjusted with { PlaybackBoundaryDetected = boundaryDetected ? true : null };
                LogKugouDiagnostic(
                    $"smtc={session.Title} status={status} " +
                    $"raw={position}/{end} clock={smoothed}");
            }
            sessions.Add(adjusted);
        }
        if (wesing is not null)
        {
            sessions.Add(wesing);
        }

        return (smtc?.Current, sessions);
    }

    /// <summary>
    /// Holds a per-song memory keyed by title and artist. Explicit statuses are returned as given
    /// and recorded with their time. Any other status reuses the last explicit one for up to 1400
    /// ms and otherwise gives "Unknown". Example: Playing at t=0 and then another status at t=1000
    /// returns Playing, but at t=1500 it returns Unknown. A held status does not refresh the time.
    /// </summary>
    private static string ResolveKugouPlaybackStatus(
        string title,
        string artist,
        string smtcStatus,
        DateTime now)
    {
        var song = $"{title}|{artist}";
        // A new song key clears the remembered status, so a status seen for the previous song is
        // never carried over to the next one.
        if (!string.Equals(song, lastKugouStableStatusSong, StringComparison.Ordinal))
        {
            lastKugouStableStatusSong = song;
            lastKugouStableStatus = null;
            lastKugouStableStatusAt = DateTime.MinValue;
        }

        if (string.Equals(smtcStatus, "Playing", StringComparison.OrdinalIgnoreCase)
            || string.Equals(smtcStatus, "Paused", StringComparison.OrdinalIgnoreCase)
            || string.Equals(smtcStatus, "Stopped", StringComparison.OrdinalIgnoreCase))
        {
            lastKugouStableStatus = smtcStatus;
            lastKugouStableStatusAt = now;
            return smtcStatus;
        }

        if (!string.IsNullOrWhiteSpace(lastKugouStableStatus)
            && now - lastKugouStableStatusAt <= TimeSpan.FromMilliseconds(KuGouStableStatusHoldMs))
        {
            return lastKugouStableStatus;
        }

        return "Unknown";
    }

    private static void DumpWeSingUi()
    {
        DumpUi("WeSing", WeSingTitlePrefix);
    }

    /// <summary>
    /// Creates the UI Automation object and sets the connection and transaction timeouts from the
    /// constants above when the object implements IUIAutomation2.
    /// </summary>
    private static IUIAutomation CreateAutomation()
    {
        var automation = new CUIAutomation8Class();
        if (automation is IUIAutomation2 automation2)
        {
            automation2.ConnectionTimeout = (uint)UiAutomationConnectionTimeoutMs;
            automation2.TransactionTimeout = (uint)UiAutomationTransactionTimeoutMs;
        }
        return automation;
    }

    /// <summary>
    /// Prints every SMTC session, not only KuGou's, with its media, timeline, playback status and
    /// event-probe counters. A session whose read fails is listed only if it belongs to KuGou or
    /// WeSing and the exception is a COMException. Its entry is then rebuilt from the timeline, the
    /// playback info and a live KuGou title.
    /// </summary>
    private static async Task DumpKugouSessionAsync()
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();

        var current = manager.GetCurrentSession();
        var sessions = new List<object>();

        foreach (var session in manager.GetSessions() ?? Array.Empty<GlobalSystemMediaTransportControlsSession>())
        {
            try
            {
                var media = await session.TryGetMediaPropertiesAsync();
                var timeline = session.GetTimelineProperties();
                var playback = session.GetPlaybackInfo();
                // In this one-shot run the probe is subscribed at this point, so its counters
                // reflect only events raised after this call.
                var probe = GetSmtcSessionDiagnosticProbe(session, session.SourceAppUserModelId);

                sessions.Add(new
                {
                    app = session.SourceAppUserModelId,
                    isCurrent = ReferenceEquals(session, current),
                    title = media?.Title,
                    artist = media?.Artist,
                    album = media?.AlbumTitle,
                    playbackStatus = playback.PlaybackStatus.ToString(),
                    lastUpdatedTime = timeline.LastUpdatedTime.ToString("O"),
                    startTime = NormalizeTimestamp(timeline.StartTime),
                    endTime = NormalizeTimestamp(timeline.EndTime),
                    position = timeline.Position,
                    mediaPropertiesAvailable = true,
                    diagnosticSubscribed = true,
                    mediaPropertiesChangedCount = probe.MediaPropertiesChangedCount,
                    lastMediaPropertiesChangedAt = probe.LastMediaPropertiesChangedAt,
                    playbackInfoChangedCount = probe.PlaybackInfoChangedCount,
                    lastPlaybackInfoChangedAt = probe.LastPlaybackInfoChangedAt,
                    timelinePropertiesChangedCount = probe.TimelinePropertiesChangedCount,
                    lastTimelinePropertiesChangedAt = probe.LastTimelinePropertiesChangedAt
                });
            }
            catch (Exception ex)
            {
                string app = SafeSessionApp(session);
                bool currentSession = ReferenceEquals(session, current);
                bool isKugouOrWeSing = IsKugou(app) || IsWeSing(app);
                if (!isKugouOrWeSing)
                {
                    continue;
                }
                // Sessions from other apps have already been skipped above, so only the
                // COMException check decides whether the fallback runs.
                bool transientMediaReadFailure = isKugouOrWeSing && ex is COMException;
                if (!transientMediaReadFailure)
                {
                    continue;
                }

                try
                {
                    var timeline = session.GetTimelineProperties();
                    var playback = session.GetPlaybackInfo();
                    // The title comes from ResolveLiveKugouTitle rather than from the failed media
                    // read; when it resolves blank, the session is left out entirely.
                    string title = ResolveTitleFromKugouSession(isKugouOrWeSing ? ResolveLiveKugouTitle() : null, string.Empty);
                    if (isKugouOrWeSing && string.IsNullOrWhiteSpace(title))
                    {
                        continue;
                    }
                    var probe = GetSmtcSessionDiagnosticProbe(session, session.SourceAppUserModelId);

                    sessions.Add(new
                    {
                        app = session.SourceAppUserModelId,
                        isCurrent = currentSession,
                        title,
                        artist = string.Empty,
                        album = string.Empty,
                        playbackStatus = playback.PlaybackStatus.ToString(),
                        lastUpdatedTime = timeline.LastUpdatedTime.ToString("O"),
                        startTime = NormalizeTimestamp(timeline.StartTime),
                        endTime = NormalizeTimestamp(timeline.EndTime),
                        position = timeline.Position,
                        mediaPropertiesAvailable = false,
                        diagnosticSubscribed = true,
                        mediaPropertiesChangedCount = probe.MediaPropertiesChangedCount,
                        lastMediaPropertiesChangedAt = probe.LastMediaPropertiesChangedAt,
                        playbackInfoChangedCount = probe.PlaybackInfoChangedCount,
                        lastPlaybackInfoChangedAt = probe.LastPlaybackInfoChangedAt,
                        timelinePropertiesChangedCount = probe.TimelinePropertiesChangedCount,
                        lastTimelinePropertiesChangedAt = probe.LastTimelinePropertiesChangedAt,
                        error = ex.Message
                    });
                }
                catch (Exception innerEx)
                {
                    // If the fallback also throws, a minimal entry with only the app, the current
                    // flag and the inner error is written instead.
                    sessions.Add(new
                    {
                        app,
                        isCurrent = currentSession,
                        error = $"{innerEx.GetType().Name}: {innerEx.Message}"
                    });
                }
            }
        }

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            currentApp = current?.SourceAppUserModelId,
            sessions
        }));
    }

    /// <summary>
    /// The process list is gathered before the SMTC manager is requested, so it is printed in both
    /// the success and the failure output.
    /// </summary>
    private static async Task DiagnoseSmtcAsync()
    {
        var processes = GetKugouProcessDiagnostics();

        try
        {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var current = manager.GetCurrentSession();
            var sessions = new List<object>();

            foreach (var session in manager.GetSessions() ?? Array.Empty<GlobalSystemMediaTransportControlsSession>())
            {
                string app = SafeSessionApp(session);
                try
                {
                    var media = await session.TryGetMediaPropertiesAsync();
                    var timeline = session.GetTimelineProperties();
                    var playback = session.GetPlaybackInfo();
                    var probe = GetSmtcSessionDiagnosticProbe(session, app);
                    sessions.Add(new
                    {
                        app,
                        isKugou = IsKugou(app),
                        isWeSing = IsWeSing(app),
                        isCurrent = ReferenceEquals(session, current),
                        title = media?.Title,
                        artist = media?.Artist,
                        playbackStatus = playback.PlaybackStatus.ToString(),
                        positionMs = ToMs(timeline.Position),
                        endMs = ToMs(timeline.EndTime),
                        diagnosticSubscribed = true,
                        mediaPropertiesChangedCount = probe.MediaPropertiesChangedCount,
                        lastMediaPropertiesChangedAt = probe.LastMediaPropertiesChangedAt,
                        playbackInfoChangedCount = probe.PlaybackInfoChangedCount,
                        lastPlaybackInfoChangedAt = probe.LastPlaybackInfoChangedAt,
                        timelinePropertiesChangedCount = probe.TimelinePropertiesChangedCount,
                        lastTimelinePropertiesChangedAt = probe.LastTimelinePropertiesChangedAt
                    });
                }
                catch (Exception ex)
                {
                    sessions.Add(new
                    {
                        app,
                        isKugou = IsKugou(app),
                        isWeSing = IsWeSing(app),
                        error = $"{ex.GetType().Name}: {ex.Message}"
                    });
                }
            }

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                smtcAvailable = true,
                currentApp = current is null ? null : SafeSessionApp(current),
                sessions,
                processes
            }));
        }
        catch (Exception ex)
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                smtcAvailable = false,
                error = $"{ex.GetType().Name}: {ex.Message}",
                processes
            }));
        }
    }

    /// <summary>
    /// Lists processes whose name starts with "KuGou", ignoring case. Every Process object is
    /// disposed by the using block, including skipped ones, and a process that throws while being
    /// read is silently left out.
    /// </summary>
    private static List<object> GetKugouProcessDiagnostics()
    {
        var processes = new List<object>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    string name = process.ProcessName;
                    if (!name.StartsWith("KuGou", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    processes.Add(new
                    {
                        pid = process.Id,
                        processName = name,
                        mainWindowTitle = TryGetMainWindowTitle(process)
                    });
                }
                catch
                {
                }
            }
        }
        return processes;
    }

    /// <summary>
    /// Any exception gives an empty string, so one unreadable process does not stop the list.
    /// </summary>
    private static string TryGetMainWindowTitle(Process process)
    {
        try
        {
            return process.MainWindowTitle ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the file contents as 64 lower-case hex characters. It returns null
    /// for a blank path, a missing file or any read error.
    /// </summary>
    private static string? TryGetFileSha256(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(filePath);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prints ASIO devices first, each with isDefault false, then active WASAPI render endpoints. A
    /// WASAPI endpoint is marked default when its id matches the default multimedia output. Each
    /// stage swallows its own errors, so a failing stage only shortens the list; a failed default
    /// lookup leaves no device marked.
    /// </summary>
    private static void ListAudioDevices()
    {
        string? defaultOutputId = null;
        using var deviceEnumerator = new MMDeviceEnumerator();
        try
        {
            using var defaultDevice = deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            defaultOutputId = defaultDevice.ID;
        }
        catch
        {
        }

        var devices = new List<object>();
        try
        {
            foreach (var device in AsioAudioSource.ListDevices())
            {
                devices.Add(new
                {
                    deviceId = device.Id,
                    name = device.Name,
                    kind = device.Kind,
                    source = device.Source,
                    isDefault = false
                });
            }
        }
        catch
        {
        }

        try
        {
            MMDeviceCollection outputDevices = deviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            for (int index = 0; index < outputDevices.Count; index++)
            {
                // Each endpoint is disposed after it is read, and an error on one device skips
                // only that device.
                using var device = outputDevices[index];
                try
                {
                    string id = device.ID;
                    string name = device.FriendlyName;
                    devices.Add(new
                    {
                        deviceId = id,
                        name,
                        kind = ClassifyAudioDevice(name),
                        source = "wasapi",
                        isDefault = string.Equals(id, defaultOutputId, StringComparison.Ordinal)
                    });
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        Console.WriteLine(JsonSerializer.Serialize(new { devices }));
    }

    /// <summary>
    /// Lower-cases the name and returns "virtual" if it contains any marker from
    /// VirtualAudioDeviceMarkers. Because only the name is lowered, the match ignores case only for
    /// markers written in lower case.
    /// </summary>
    private static string ClassifyAudioDevice(string deviceName)
    {
        string loweredName = deviceName.ToLowerInvariant();
        if (VirtualAudioDeviceMarkers.Any(marker => loweredName.Contains(marker)))
        {
            return "virtual";
        }

        return "system";
    }

    private static void DumpUi(string processName, string titlePrefix)
    {
        // If no window matches, a JSON error object naming the process is printed instead of the
        // element dump.
        var window = FindWindow(processName, titlePrefix);
        if (window is null)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { error = "window-not-found", processName }));
            return;
        }

        DumpWindow(processName, window.Value);
    }

    /// <summary>
    /// Walks every descendant of the window. An element with a blank name and a blank value is
    /// dropped unless its control type is one of the two ids listed, which are kept even without
    /// text. The finally block releases each element, including those skipped by continue or by an
    /// exception.
    /// </summary>
    private static void DumpWindow(string processName, (IntPtr Handle, string Title) window)
    {
        var root = Automation.ElementFromHandle(window.Handle);
        var elements = root.FindAll(TreeScope.TreeScope_Descendants, Automation.CreateTrueCondition());
        var found = new List<object>();

        for (int index = 0; index < elements.Length; index++)
        {
            IUIAutomationElement? element = null;
            try
            {
                element = elements.GetElement(index);
                string name = element.CurrentName ?? string.Empty;
                string automationId = element.CurrentAutomationId ?? string.Empty;
                string className = element.CurrentClassName ?? string.Empty;
                int controlType = element.CurrentControlType;
                string? value = TryReadValue(element);
                object? range = TryReadRange(element);
                if (string.IsNullOrWhiteSpace(name)
                    && string.IsNullOrWhiteSpace(value)
                    && controlType != 50012
                    && controlType != 50015)
                {
                    continue;
                }

                found.Add(new
                {
                    controlType,
                    name,
                    automationId,
                    className,
                    value,
                    range
                });
            }
            catch
            {
                continue;
            }
            finally
            {
                if (element is not null) ReleaseComObject(element);
            }
        }

        // Released only after the loop, because each element above was taken from this array.
        ReleaseComObject(elements);
        ReleaseComObject(root);
        Console.WriteLine(JsonSerializer.Serialize(new { processName, window = window.Title, interesting = found }));
    }

    /// <summary>
    /// Returns the Value pattern's current text, or null when the element has no Value pattern or
    /// the read throws.
    /// </summary>
    private static string? TryReadValue(IUIAutomationElement element)
    {
        try
        {
            if (element.GetCurrentPattern(UIA_PatternIds.UIA_ValuePatternId) is IUIAutomationValuePattern value)
            {
                return value.CurrentValue;
            }
        }
        catch
        {
        }

        return null;
    }

    private static object? TryReadRange(IUIAutomationElement element)
    {
        if (!TryReadRangeValues(element, out double value, out double minimum, out double maximum))
        {
            return null;
        }

        return new { value, minimum, maximum };
    }

    /// <summary>
    /// Returns true only when value, minimum and maximum are all finite and maximum is greater than
    /// minimum; for example, minimum 0 and maximum 0 gives false. The outputs are zero when the
    /// pattern is missing or the read throws, but hold the raw readings when only the validity
    /// check fails.
    /// </summary>
    private static bool TryReadRangeValues(
        IUIAutomationElement element,
        out double value,
        out double minimum,
        out double maximum)
    {
        value = 0;
        minimum = 0;
        maximum = 0;
        try
        {
            if (element.GetCurrentPattern(UIA_PatternIds.UIA_RangeValuePatternId) is not IUIAutomationRangeValuePattern range)
            {
                return false;
            }

            value = range.CurrentValue;
            minimum = range.CurrentMinimum;
            maximum = range.CurrentMaximum;
            return double.IsFinite(value)
                && double.IsFinite(minimum)
                && double.IsFinite(maximum)
                && maximum > minimum;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when WeSing is not running or no matching window exists; either way the
    /// snapshot then has no WeSing session. Otherwise it derives the title from the window, the
    /// progress from UI Automation, the status from whether progress is moving, and the lyrics from
    /// the title-keyed cache.
    /// </summary>
    private static PlayerSession? ReadWeSing()
    {
        if (!GetRunningPlayers().WeSingRunning)
        {
            // Clears tracking only when the player is gone; a running player with no matching
            // window keeps its state.
            ResetWeSingState();
            return null;
        }

        var window = FindWindow("WeSing", WeSingTitlePrefix);
        if (window is null)
        {
            return null;
        }

        // A new window title restarts progress tracking, so the first reading for the new song
        // counts as movement.
        if (!string.Equals(window.Value.Title, lastWeSingTitle, StringComparison.Ordinal))
        {
            lastWeSingTitle = window.Value.Title;
            lastWeSingProgress = -1;
            weSingWasPlaying = false;
        }

        var title = window.Value.Title[WeSingTitlePrefix.Length..].Trim();
        var (currentSec, totalSec) = ReadProgress(window.Value.Handle);
        
        var now = DateTime.UtcNow;
        object? qrcLines = null;
        string artist = string.Empty;

        // WeSing lyrics can lag the title by several songs after a switch,
        // so they are resolved by window title.
        if (!string.Equals(title, lastWeSingObservedTitle, StringComparison.Ordinal))
        {
            // A title change discards the cached lyrics and forgets which title they were found
            // for, forcing a fresh lookup below.
            lastWeSingObservedTitle = title;
            lastWeSingLyricsTitle = string.Empty;
            cachedWeSingLyrics = null;
        }

        // After a failed lookup, the lookup is tried again on every poll until it succeeds. After
        // a success it is skipped for as long as the title stays the same.
        if (!string.Equals(title, lastWeSingLyricsTitle, StringComparison.Ordinal)
            && WeSingQrcProvider.TryGet(title, out var qrcEntry))
        {
            lastWeSingLyricsTitle = title;
            cachedWeSingLyrics = qrcEntry;
        }

        if (cachedWeSingLyrics is not null)
        {
            artist = cachedWeSingLyrics.Artist;
            qrcLines = BuildWeSingLyricPayload(cachedWeSingLyrics.Lines);
        }

        string status;
        // A progress value that differs from the last one means Playing and records the time. If
        // the value has not changed for more than 1.5 seconds, the status is Paused. Example:
        // progress stuck at 42 since t gives Paused from t+1.6 s. Unreadable progress, -1, is
        // always reported as Playing.
        if (currentSec >= 0)
        {
            if (currentSec != lastWeSingProgress)
            {
                lastWeSingProgress = currentSec;
                lastWeSingProgressAt = now;
                weSingWasPlaying = true;
            }
            else if ((now - lastWeSingProgressAt).TotalSeconds > WeSingProgressStaleSeconds)
            {
                weSingWasPlaying = false;
            }
            status = weSingWasPlaying ? "Playing" : "Paused";
        }
        else
        {
            status = "Playing";
        }

        // Math.Max turns the unreadable value -1 into 0 before converting seconds to milliseconds;
        // for example, 83 s gives 83000. The lyric format, hash and lines are all null when no
        // lyrics are cached.
        return new PlayerSession(
            "uia", "WeSing", title, artist, string.Empty, status,
            Math.Max(0, currentSec) * 1000.0,
            0,
            Math.Max(0, totalSec) * 1000.0,
            true,
            qrcLines is null ? null : "wesing-qrc",
            qrcLines is null ? null : cachedWeSingLyrics?.Sha256,
            qrcLines);
    }

    /// <summary>
    /// Turns each lyric line and its words into plain objects with millisecond timing. ToArray
    /// builds the arrays at once, so serialising them later does not enumerate the source again.
    /// </summary>
    private static object[] BuildWeSingLyricPayload(IEnumerable<QrcLine> lines)
    {
        return lines.Select(line => new
        {
            startMs = line.StartMs,
            endMs = line.EndMs,
            text = line.Text,
            words = line.Words.Select(word => new
            {
                startMs = word.StartMs,
                endMs = word.EndMs,
                text = word.Text
            }).ToArray()
        }).ToArray<object>();
    }

    /// <summary>
    /// Searches the window's text descendants in order and returns the first one whose name or
    /// value parses as progress. Every COM object taken here is released in a finally block,
    /// including on the early return. Any exception, or finding no match, gives (-1, -1).
    /// </summary>
    private static (int CurrentSec, int TotalSec) ReadProgress(IntPtr windowHandle)
    {
        try
        {
            var window = Automation.ElementFromHandle(windowHandle);
            IUIAutomationCondition? textCondition = null;
            try
            {
                // Restricting the search to text controls keeps FindAll from returning every
                // element in the window.
                textCondition = Automation.CreatePropertyCondition(ControlTypePropertyId, TextControlTypeId);
                var elements = window.FindAll(TreeScope.TreeScope_Descendants, textCondition);
                try
                {
                    for (int index = 0; index < elements.Length; index++)
                    {
                        var element = elements.GetElement(index);
                        try
                        {
                            if (TryReadProgress(element, out int current, out int total))
                            {
                                return (current, total);
                            }
                        }
                        finally
                        {
                            ReleaseComObject(element);
                        }
                    }
                }
                finally
                {
                    ReleaseComObject(elements);
                }
            }
            finally
            {
                if (textCondition is not null) ReleaseComObject(textCondition);
                ReleaseComObject(window);
            }
        }
        catch
        {
        }

        return (-1, -1);
    }

    private static bool TryReadProgress(IUIAutomationElement element, out int currentSec, out int totalSec)
    {
        // The element's name is tried first, and the Value pattern text is read only when the name
        // does not parse.
        if (TryParseProgress(element.CurrentName, out currentSec, out totalSec))
        {
            return true;
        }

        return TryParseProgress(TryReadValue(element), out currentSec, out totalSec);
    }
}
