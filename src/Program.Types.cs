/*
 * Declares the nested data types the program passes around. Records describe media player
 * sessions, a snapshot of them and which players are running. A probe class counts three kinds of
 * media-control events under one lock. Sequential-layout structs mirror Win32 bitmap, point,
 * rectangle and monitor structures, and a capture tracker samples screen regions at the cursor
 * while it moves and bundles the kept frames when finished.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Control;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Windows.System.Profile;

internal static partial class Program {
    /// <summary>
    /// Every property is written by System.Text.Json except MediaEventProbeId, which the JsonIgnore
    /// attribute on its generated property keeps out. Unset fields default to empty strings, an
    /// "Unknown" status and zero times.
    /// </summary>
    private sealed record PlayerSession(
        string Source,
        string App,
        string Title,
        string Artist = "",
        string Album = "",
        string Status = "Unknown",
        double PositionMs = 0,
        double StartMs = 0,
        double EndMs = 0,
        bool IsCurrent = false,
        string? LyricSource = null,
        string? LyricSha256 = null,
        object? Lyrics = null,
        bool? PlaybackBoundaryDetected = null,
        long? MediaPropertiesChangedCount = null,
        [property: JsonIgnore] long? MediaEventProbeId = null,
        string? Error = null);
    private sealed record SmtcSnapshot(string Current, IReadOnlyList<PlayerSession> Sessions);
    private sealed record RunningPlayers(IReadOnlySet<int> KugouProcessIds, bool WeSingRunning);
    /// <summary>
    /// One lock guards all six fields, so each count always changes together with its timestamp.
    /// Timestamps stay at default(DateTimeOffset) until the first event of that kind.
    /// </summary>
    private sealed class SmtcSessionDiagnosticProbe {
        /// <summary>
        /// This counter is shared by all instances, so each probe gets a distinct id: the first
        /// created gets 1 and the next gets 2.
        /// </summary>
        private static long nextProbeId;
        private readonly object gate = new();
        private long mediaPropertiesChangedCount;
        private long playbackInfoChangedCount;
        private long timelinePropertiesChangedCount;
        private DateTimeOffset lastMediaPropertiesChangedAt;
        private DateTimeOffset lastPlaybackInfoChangedAt;
        private DateTimeOffset lastTimelinePropertiesChangedAt;

        public long ProbeId { get; } = Interlocked.Increment(ref nextProbeId);

        /// <summary>
        /// The increment and the timestamp are set in one locked step, so a concurrent Snapshot
        /// never sees a new count with an old time.
        /// </summary>
        public void RecordMediaProperties() {
            lock (gate) {
                mediaPropertiesChangedCount++;
                lastMediaPropertiesChangedAt = DateTimeOffset.UtcNow;
            }
        }

        public void RecordPlaybackInfo() {
            lock (gate) {
                playbackInfoChangedCount++;
                lastPlaybackInfoChangedAt = DateTimeOffset.UtcNow;
            }
        }

        public void RecordTimelineProperties() {
            lock (gate) {
                timelinePropertiesChangedCount++;
                lastTimelinePropertiesChangedAt = DateTimeOffset.UtcNow;
            }
        }

        /// <summary>
        /// Each getter locks on its own, so reading two of them can mix states from different
        /// moments; Snapshot returns all six from one lock.
        /// </summary>
        public long MediaPropertiesChangedCount { get { lock (gate) return mediaPropertiesChangedCount; } }
        public DateTimeOffset LastMediaPropertiesChangedAt { get { lock (gate) return lastMediaPropertiesChangedAt; } }
        public long PlaybackInfoChangedCount { get { lock (gate) return playbackInfoChangedCount; } }
        public DateTimeOffset LastPlaybackInfoChangedAt { get { lock (gate) return lastPlaybackInfoChangedAt; } }
        public long TimelinePropertiesChangedCount { get { lock (gate) return timelinePropertiesChangedCount; } }
        public DateTimeOffset LastTimelinePropertiesChangedAt { get { lock (gate) return lastTimelinePropertiesChangedAt; } }

        /// <summary>
        /// Copies all six values under a single lock into an immutable value, giving callers a
        /// consistent set to compare later.
        /// </summary>
        public SmtcEventSnapshot Snapshot() {
            lock (gate)
                return new SmtcEventSnapshot(
                    mediaPropertiesChangedCount,
                    playbackInfoChangedCount,
                    timelinePropertiesChangedCount,
                    lastMediaPropertiesChangedAt,
                    lastPlaybackInfoChangedAt,
                    lastTimelinePropertiesChangedAt);
        }
    }
    private readonly record struct SmtcEventSnapshot(
        long MediaPropertiesChangedCount,
        long PlaybackInfoChangedCount,
        long TimelinePropertiesChangedCount,
        DateTimeOffset LastMediaPropertiesChangedAt,
        DateTimeOffset LastPlaybackInfoChangedAt,
        DateTimeOffset LastTimelinePropertiesChangedAt);
    private static partial class KuGouSeekOcr {
        /// <summary>
        /// Field order and types follow the Win32 BITMAPINFOHEADER layout (40 bytes), so they must
        /// not be reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader {
            public uint Size;
            public int Width;
            public int Height;
            public ushort Planes;
            public ushort BitCount;
            public uint Compression;
            public uint SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public uint ColorsUsed;
            public uint ColorsImportant;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct RgbQuad {
            public byte Blue;
            public byte Green;
            public byte Red;
            public byte Reserved;
        }
        /// <summary>
        /// A header followed by exactly one color-table entry, matching the Win32 BITMAPINFO shape.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfo {
            public BitmapInfoHeader Header;
            public RgbQuad Colors;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct Point {
            public int X;
            public int Y;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        /// <summary>
        /// Matches Win32 MONITORINFO (40 bytes). Win32 requires the size field to hold the
        /// structure size before the structure is passed in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo {
            public int Size;
            public NativeRect Monitor;
            public NativeRect Work;
            public uint Flags;
        }
        /// <summary>
        /// Follows one cursor drag from its start point and keeps a bounded queue of screen frames
        /// captured along the way. Finish then packages them with the window bounds, song key, dpi
        /// and last cursor position.
        /// </summary>
        private sealed class ActiveCapture {
            private readonly Stopwatch clock = Stopwatch.StartNew();
            private readonly Queue<CapturedFrame> frames = new();
            private readonly Point start;
            private readonly NativeRect windowBounds;
            private readonly string songKey;
            private readonly uint dpi;
            private Point last;
            private double maxDistance;
            private int captureCount;
            /// <summary>
            /// Starting at -1000 means the first call at elapsed 0 sees a gap of 1000 ms, which
            /// clears the 120 ms throttle, so the first call always captures.
            /// </summary>
            private long lastCaptureAt = -1000;

            public ActiveCapture(Point start, NativeRect windowBounds, string songKey, uint dpi) {
                this.start = start;
                this.windowBounds = windowBounds;
                this.songKey = songKey;
                this.dpi = dpi;
                last = start;
            }

            public IReadOnlyList<CapturedFrame> Frames => frames.ToArray();

            /// <summary>
            /// A capture happens when forced, during the first 240 ms at the initial interval, once
            /// the drag has moved at the drag interval, or every 120 ms.
            /// </summary>
            public void CaptureIfDue(bool force = false) {
                if (!GetCursorPos(out var now)) return;
                var deltaX = now.X - start.X;
                var deltaY = now.Y - start.Y;
                // Distance is measured from the start point and kept as a maximum. A cursor at
                // (3,4) from the start gives 5, which is not yet moved, and (6,8) gives 10. Once
                // the value reaches 6 it stays above that threshold.
                maxDistance = Math.Max(maxDistance, Math.Sqrt(deltaX * deltaX + deltaY * deltaY));
                last = now;
                var elapsed = clock.ElapsedMilliseconds;
                var immediate = elapsed <= 240 && elapsed - lastCaptureAt >= InitialCaptureIntervalMs;
                var moved = maxDistance >= 6 && elapsed - lastCaptureAt >= DragCaptureIntervalMs;
                var throttled = elapsed - lastCaptureAt >= 120;
                // Force skips only the timing checks. The 240-capture cap and a failed capture
                // still stop it.
                if (!force && !immediate && !moved && !throttled) return;
                // The cap counts every capture ever made, including frames already dropped from
                // the queue.
                if (captureCount >= 240) return;
                var frame = CaptureScreenRegion(now, dpi);
                if (frame is null) return;
                frames.Enqueue(frame);
                while (frames.Count > MaxRememberedFrames) frames.Dequeue();
                // This is updated only after a frame is stored, so a failed capture is retried on
                // the next call.
                lastCaptureAt = elapsed;
                captureCount++;
            }

            /// <summary>
            /// The clock-frame list is always empty here, and the final argument is always 0.
            /// </summary>
            public SeekCapture Finish() =>
                new(frames.ToArray(), Array.Empty<CapturedClockFrame>(), songKey, DateTime.UtcNow, windowBounds, dpi, last, 0);
        }
    }
}
