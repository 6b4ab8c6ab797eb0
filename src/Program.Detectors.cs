/*
 * Reads the system media transport control sessions and prints the result to the console as JSON,
 * with a thread-safe holder for detector results alongside. The snapshot routine dumps every
 * session, the processes reported by GetKugouProcessDiagnostics, and hashes of the running binary.
 * The diagnostics routine picks one Kugou session that has a title. It resolves that session's
 * playback status and clock position through helpers, then prints a single object. DetectorState
 * keeps the latest detector value behind a lock and hides it once it is older than
 * DetectorStaleAfterMs.
 */
using System.Reflection;
using System.Text.Json;
using Windows.Media.Control;

internal static partial class Program
{
    private sealed record SmtcSessionDiagnosticRegistration(
        GlobalSystemMediaTransportControlsSession Session,
        SmtcSessionDiagnosticProbe Probe
    );
    /// <summary>
    /// Value is null when no value has been set yet or the stored one is stale; Error then carries
    /// the reason, if any.
    /// </summary>
    private readonly record struct DetectorRead(object? Value, string? Error);
    /// <summary>
    /// Every field is read and written only under gate, so a Set on one thread and a Read on
    /// another see a consistent value, error and timestamp.
    /// </summary>
    private sealed class DetectorState
    {
        private readonly object gate = new();
        private object? value;
        private string? error;
        private DateTime updatedAt = DateTime.MinValue;

        public void Set(object nextValue, string? nextError = null)
        {
            lock (gate)
            {
                value = nextValue;
                error = nextError;
                updatedAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Only the error changes, and the last value and its timestamp stay, so readers keep
        /// getting the old value with this error until it goes stale.
        /// </summary>
        public void Fail(string nextError)
        {
            lock (gate)
            {
                error = nextError;
            }
        }

        public DetectorRead Read(DateTime now)
        {
            lock (gate)
            {
                // Before the first Set, Read returns whatever error Fail recorded, or null,
                // without checking the age.
                if (value is null)
                {
                    return new DetectorRead(null, error);
                }
                // A value set more than DetectorStaleAfterMs before now is hidden, and "detector
                // stale" replaces any stored error.
                if ((now - updatedAt).TotalMilliseconds > DetectorStaleAfterMs)
                {
                    return new DetectorRead(null, "detector stale");
                }

                return new DetectorRead(value, error);
            }
        }
    }

    /// <summary>
    /// Exactly one JSON line is written, whether the snapshot succeeds or an exception escapes the
    /// loop and sets ok to false.
    /// </summary>
    private static async Task RunSnapshotAsync()
    {
        var payload = new Dictionary<string, object?>();
        try
        {
            var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var current = manager.GetCurrentSession();
            var currentId = current?.SourceAppUserModelId;
            var sessions = new List<object>();
            var supportedSessionCount = 0;
            var kugouSessionFound = false;

            foreach (var session in manager.GetSessions())
            {
                var app = session.SourceAppUserModelId ?? string.Empty;
                var supported = IsSupportedSmtcApp(app);
                if (supported)
                {
                    supportedSessionCount++;
                }

                var title = string.Empty;
                var artist = string.Empty;
                var album = string.Empty;
                var status = "Unknown";
                var positionMs = 0d;
                var endMs = 0d;
                var mediaError = string.Empty;

                // Failures are caught per session so one bad session does not abort the rest; its
                // fields keep the defaults above and mediaError records the exception.
                try
                {
                    var props = await session.TryGetMediaPropertiesAsync();
                    var playback = session.GetPlaybackInfo();
                    var timeline = session.GetTimelineProperties();
                    title = props?.Title ?? string.Empty;
                    artist = props?.Artist ?? string.Empty;
                    album = props?.AlbumTitle ?? string.Empty;
                    status = playback?.PlaybackStatus.ToString() ?? "Unknown";
                    positionMs = timeline?.Position.TotalMilliseconds ?? 0;
                    endMs = timeline?.EndTime.TotalMilliseconds ?? 0;
                }
                catch (Exception ex)
                {
                    mediaError = $"{ex.GetType().Name}: {ex.Message}";
                }

                // A Kugou session without a title does not count as found.
                if (IsKugou(app) && !string.IsNullOrWhiteSpace(title))
                {
                    kugouSessionFound = true;
                }

                // The current flag compares app IDs case-insensitively and is false for every
                // session when there is no current session.
                sessions.Add(new
                {
                    app,
                    supported,
                    kugou = IsKugou(app),
                    current = currentId is not null && string.Equals(app, currentId, StringComparison.OrdinalIgnoreCase),
                    title,
                    artist,
                    album,
                    status,
                    positionMs,
                    endMs,
                    error = mediaError
                });
            }

            payload["ok"] = true;
            payload["checkedAt"] = DateTimeOffset.UtcNow.ToString("O");
            payload["current"] = currentId;
            payload["sessionCount"] = sessions.Count;
            payload["supportedSessionCount"] = supportedSessionCount;
            payload["kugouSessionFound"] = kugouSessionFound;
            payload["sessions"] = sessions;
            payload["kugouProcesses"] = GetKugouProcessDiagnostics();
            var processPath = Environment.ProcessPath;
            var assemblyLocation = Assembly.GetExecutingAssembly().Location;
            payload["bridge"] = new
            {
                processPath,
                processSha256 = TryGetFileSha256(processPath),
                assemblyLocation,
                assemblySha256 = TryGetFileSha256(assemblyLocation),
                clrVersion = Environment.Version.ToString()
            };
        }
        catch (Exception ex)
        {
            payload["ok"] = false;
            payload["checkedAt"] = DateTimeOffset.UtcNow.ToString("O");
            payload["error"] = $"{ex.GetType().Name}: {ex.Message}";
        }
        // SnapshotJsonOptions applies to this payload only; the diagnostics output below uses the
        // default serializer settings.
        Console.WriteLine(JsonSerializer.Serialize(payload, SnapshotJsonOptions));
    }

    /// <summary>
    /// Nothing here catches exceptions, so a failed session-manager request or snapshot read
    /// propagates to the caller and prints nothing.
    /// </summary>
    private static async Task RunDiagnosticsAsync()
    {
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        var snapshot = await ReadSmtcSnapshotAsync(manager);
        // Sorting the bool descending puts the current session first, because true orders after
        // false. For example, with two titled Kugou sessions where only the second is current, the
        // second is chosen.
        var session = snapshot.Sessions
            .Where(candidate => IsKugou(candidate.App))
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Title))
            .OrderByDescending(candidate => candidate.IsCurrent)
            .FirstOrDefault();
        if (session is null)
        {
            Console.WriteLine("{\"error\":\"kugou-session-not-found\"}");
            return;
        }

        var now = DateTime.UtcNow;
        var resolvedStatus = ResolveKugouPlaybackStatus(
            session.Title,
            session.Artist,
            session.Status,
            now);
        // Both out results are discarded. The printed position comes from the clock helper, which
        // sees both the raw and the resolved status, not straight from the session.
        var positionMs = AdvanceKugouSmtcClock(
            session.Title,
            session.Artist,
            session.Status,
            resolvedStatus,
            session.PositionMs,
            session.EndMs,
            now,
            session.MediaEventProbeId,
            session.MediaPropertiesChangedCount,
            out _,
            out _);

        Console.WriteLine(JsonSerializer.Serialize(new
        {
            source = "smtc",
            app = session.App,
            title = session.Title,
            artist = session.Artist,
            album = session.Album,
            status = resolvedStatus,
            positionMs,
            endMs = session.EndMs,
            isCurrent = session.IsCurrent
        }));
    }
}
