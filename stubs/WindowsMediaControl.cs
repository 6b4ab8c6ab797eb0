// Stand-in for Windows.Media.Control (the system media transport controls sessions of Windows), for
// the build on other hosts. It reads the host file's `session` lines (StubHost.cs):
//   session  app-id  title  artist  album  status  positionMs  endMs  [current]
// status is a GlobalSystemMediaTransportControlsSessionPlaybackStatus name; the timeline's
// LastUpdatedTime is the host file's last write time. One app keeps one session object, and a read that
// finds its media properties, playback info or timeline changed raises that change event. Lines that
// don't parse are skipped. The async members return Task instead of IAsyncOperation.
using System.Globalization;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode
    {
        None = 0,
        Track = 1,
        List = 2
    }
}

namespace Windows.Media.Control
{
    using Windows.Foundation;
    using Windows.Media;

    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus
    {
        Closed = 0,
        Opened = 1,
        Changing = 2,
        Stopped = 3,
        Playing = 4,
        Paused = 5
    }

    public sealed class MediaPropertiesChangedEventArgs
    {
    }

    public sealed class PlaybackInfoChangedEventArgs
    {
    }

    public sealed class TimelinePropertiesChangedEventArgs
    {
    }

    public sealed record GlobalSystemMediaTransportControlsSessionMediaProperties(
        string Title, string Artist, string AlbumTitle, string AlbumArtist);

    public sealed record GlobalSystemMediaTransportControlsSessionPlaybackInfo(
        GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus)
    {
        /// <summary>
        /// These are fixed values in this stub, whereas Windows reports the rate, repeat mode and
        /// shuffle state that the app sets.
        /// </summary>
        public double? PlaybackRate => 1.0;
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode => MediaPlaybackAutoRepeatMode.None;
        public bool? IsShuffleActive => false;
    }

    public sealed record GlobalSystemMediaTransportControlsSessionTimelineProperties(
        TimeSpan Position, TimeSpan EndTime, DateTimeOffset LastUpdatedTime)
    {
        /// <summary>
        /// These are also fixed in this stub, whereas Windows gives the start time and seek limits
        /// that the app reports.
        /// </summary>
        public TimeSpan StartTime => TimeSpan.Zero;
        public TimeSpan MinSeekTime => TimeSpan.Zero;
        public TimeSpan MaxSeekTime => EndTime;
    }

    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private GlobalSystemMediaTransportControlsSessionMediaProperties media = new("", "", "", "");
        private GlobalSystemMediaTransportControlsSessionPlaybackInfo playback =
            new(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Closed);
        private GlobalSystemMediaTransportControlsSessionTimelineProperties timeline =
            new(TimeSpan.Zero, TimeSpan.Zero, default);

        internal GlobalSystemMediaTransportControlsSession(string app)
        {
            SourceAppUserModelId = app;
        }

        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, MediaPropertiesChangedEventArgs>? MediaPropertiesChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, PlaybackInfoChangedEventArgs>? PlaybackInfoChanged;
        public event TypedEventHandler<GlobalSystemMediaTransportControlsSession, TimelinePropertiesChangedEventArgs>? TimelinePropertiesChanged;

        public string SourceAppUserModelId { get; }

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync() =>
            Task.FromResult(media);

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo() => playback;

        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties() => timeline;

        internal void Update(
            GlobalSystemMediaTransportControlsSessionMediaProperties nextMedia,
            GlobalSystemMediaTransportControlsSessionPlaybackInfo nextPlayback,
            GlobalSystemMediaTransportControlsSessionTimelineProperties nextTimeline)
        {
            bool mediaChanged = media != nextMedia, playbackChanged = playback != nextPlayback;
            bool timelineChanged = timeline != nextTimeline;
            (media, playback, timeline) = (nextMedia, nextPlayback, nextTimeline);
            // In this stub, change events fire only from Update, which runs when GetCurrentSession
            // or GetSessions reads the host file; Windows raises them whenever the app's state
            // changes.
            if (mediaChanged) MediaPropertiesChanged?.Invoke(this, new MediaPropertiesChangedEventArgs());
            if (playbackChanged) PlaybackInfoChanged?.Invoke(this, new PlaybackInfoChangedEventArgs());
            if (timelineChanged) TimelinePropertiesChanged?.Invoke(this, new TimelinePropertiesChangedEventArgs());
        }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private static readonly Dictionary<string, GlobalSystemMediaTransportControlsSession> KnownSessions = new();

        private GlobalSystemMediaTransportControlsSessionManager()
        {
        }

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync() =>
            Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager());

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => Read().Current;

        public IReadOnlyList<GlobalSystemMediaTransportControlsSession> GetSessions() => Read().Sessions;

        private static (GlobalSystemMediaTransportControlsSession? Current, List<GlobalSystemMediaTransportControlsSession> Sessions) Read()
        {
            var updated = new DateTimeOffset(StubHost.LastWriteTimeUtc, TimeSpan.Zero);
            var sessions = new List<GlobalSystemMediaTransportControlsSession>();
            GlobalSystemMediaTransportControlsSession? current = null;
            lock (KnownSessions)
            {
                foreach (var fields in StubHost.Lines("session"))
                {
                    if (fields.Length < 7
                        || !Enum.TryParse(fields[4], true, out GlobalSystemMediaTransportControlsSessionPlaybackStatus status)
                        || !double.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double positionMs)
                        || !double.TryParse(fields[6], NumberStyles.Float, CultureInfo.InvariantCulture, out double endMs))
                    {
                        continue;
                    }

                    if (!KnownSessions.TryGetValue(fields[0], out var session))
                    {
                        session = new GlobalSystemMediaTransportControlsSession(fields[0]);
                        KnownSessions[fields[0]] = session;
                    }

                    session.Update(
                        new(fields[1], fields[2], fields[3], fields[2]),
                        new(status),
                        new(TimeSpan.FromMilliseconds(positionMs), TimeSpan.FromMilliseconds(endMs), updated));
                    sessions.Add(session);
                    if (fields.Length > 7 && fields[7] == "current")
                    {
                        current = session;
                    }
                }
            }

            return (current, sessions);
        }
    }
}
