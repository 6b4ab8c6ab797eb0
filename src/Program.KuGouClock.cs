/*
 * Keeps a running playback position for the current media session by combining the SMTC-reported
 * position, elapsed wall-clock time while playing, and seek positions read by screen OCR. It also
 * writes optional JSON-lines diagnostics. AdvanceKugouSmtcClock is called once per sample with the
 * session's title, artist, statuses and timeline. It compares each sample with the previous one,
 * held in static fields that have no lock, so samples must arrive one at a time in time order. The
 * helpers around it match app names, cache running player processes, pick a top-level window by
 * title, parse "m:ss | m:ss" progress text and exit the process when stdin closes. KuGouSeekOcr
 * holds the capture geometry constants and Win32 imports used by the seek watcher.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Interop.UIAutomationClient;
using Windows.Media.Control;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.Asio;

internal static partial class Program
{
    /// <summary>
    /// Diagnostic lines use camelCase property names and leave out null properties, so a sample
    /// with no seek observation has no seekObservation key.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotJsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// GetByteCount on this encoding gives the exact byte size of the appended line, which is
    /// checked against the file size cap before writing.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private static readonly IUIAutomation Automation = CreateAutomation();
    /// <summary>
    /// WeSing tracking state; ResetWeSingState puts all of these back to their empty values
    /// together.
    /// </summary>
    private static string lastWeSingTitle = string.Empty;
    private static int lastWeSingProgress = -1;
    private static DateTime lastWeSingProgressAt = DateTime.MinValue;
    private static string lastWeSingLyricsTitle = string.Empty;
    private static string lastWeSingObservedTitle = string.Empty;
    /// <summary>
    /// Previous-sample state for the clock: the title|artist key, the last SMTC status and the last
    /// raw SMTC position (-1 when none is recorded). AdvanceKugouSmtcClock reads these first and
    /// overwrites them before it returns.
    /// </summary>
    private static string lastKugouSmtcSongKey = string.Empty;
    private static string lastKugouSmtcStatus = string.Empty;
    private static double lastKugouSmtcRawPositionMs = -1;
    /// <summary>
    /// MinValue means the clock has never advanced, so the first sample sees zero elapsed time.
    /// </summary>
    private static DateTime kuGouSmtcClockAt = DateTime.MinValue;
    private static string lastKugouStableStatusSong = string.Empty;
    private static DateTime lastKugouStableStatusAt = DateTime.MinValue;
    /// <summary>
    /// Last debug message and when it was printed; LogKugouDiagnostic uses them to drop exact
    /// repeats within one second.
    /// </summary>
    private static string lastKugouDiagnostic = string.Empty;
    private static DateTime lastKugouDiagnosticAt = DateTime.MinValue;
    /// <summary>
    /// Serializes the size check, truncation and append in WriteKugouDiagnostic so concurrent
    /// writers cannot interleave or race the truncation.
    /// </summary>
    private static readonly object KugouClockDiagnosticsGate = new object();
    /// <summary>
    /// Read once at type initialization. A null or blank value turns off both clock and timeline
    /// diagnostics for the life of the process.
    /// </summary>
    private static readonly string KugouClockDiagnosticsPath =
        Environment.GetEnvironmentVariable("LYRIC_LAYER_BRIDGE_DIAGNOSTICS_FILE");
    private static readonly object SmtcSessionProbesGate = new object();
    private static readonly Dictionary<string, SmtcSessionDiagnosticRegistration> SmtcSessionProbes =
        new Dictionary<string, SmtcSessionDiagnosticRegistration>(StringComparer.OrdinalIgnoreCase);
    private static readonly object SmtcMediaPropertiesObservationsGate = new object();
    private static readonly Dictionary<long, long> SmtcMediaPropertiesObservations = new Dictionary<long, long>();
    /// <summary>
    /// Empty sentinel: no KuGou process ids and WeSing not running. It is the cached value until
    /// the first scan succeeds.
    /// </summary>
    private static readonly RunningPlayers NoRunningPlayers = new RunningPlayers(new HashSet<int>(), false);
    private static readonly object RunningPlayersGate = new object();
    private static RunningPlayers runningPlayers = NoRunningPlayers;
    /// <summary>
    /// MinValue forces GetRunningPlayers to scan on its first call.
    /// </summary>
    private static DateTime runningPlayersCheckedAt = DateTime.MinValue;
    /// <summary>
    /// Lowercase name fragments used to recognise virtual audio devices.
    /// </summary>
    private static readonly string[] VirtualAudioDeviceMarkers =
    {
        "vb-audio",
        "virtual cable",
        "virtual audio",
        "voicemeeter",
        "soundid reference",
        "nvidia broadcast",
        "steam streaming",
        "obs virtual",
        "todesk"
    };

    /// <summary>
    /// Returns the clock position in milliseconds for this sample. It projects the previous
    /// position forward by the elapsed time while Playing. It resets to the SMTC position (or 0) on
    /// a song change, a same-song restart or a gap of more than 3 s. Otherwise it takes the SMTC
    /// value only when SMTC really moved and disagrees with the projection. A pending OCR seek
    /// observation can then override the result. The out flags report restarts and media-properties
    /// boundaries; the boundary flag does not change the position.
    /// </summary>
    private static double AdvanceKugouSmtcClock(
        string title,
        string artist,
        string smtcStatus,
        string status,
        double smtcPositionMs,
        double smtcEndMs,
        DateTime now,
        long? mediaEventProbeId,
        long? mediaPropertiesChangedCount,
        out bool restartDetected,
        out bool playbackBoundaryDetected)
    {
        // For example "Song|Artist". A change in either part counts as a song change and resets
        // the clock.
        string songKey = title + "|" + artist;
        // Passes the current song and duration to the seek OCR, then takes any seek observation
        // that matches this title and artist at this time.
        KuGouSeekOcr.UpdateSmtcSong(title, artist);
        KuGouSeekOcr.UpdateSmtcDuration(title, artist, smtcEndMs);
        KuGouSeekObservation seekObservation = KuGouSeekOcr.TakeMatching(title, artist, now);

        // Snapshot the previous-sample values before any of them is overwritten below; the
        // comparisons and the diagnostic record use these copies.
        string previousSongKey = lastKugouSmtcSongKey;
        string previousSmtcStatus = lastKugouSmtcStatus;
        double previousRawPositionMs = lastKugouSmtcRawPositionMs;
        double previousClockPositionMs = kuGouSmtcClockPositionMs;
        // The elapsed time is the wall time since the last update. On the first call it is zero,
        // so the projection does not add a jump from DateTime.MinValue.
        TimeSpan elapsed = kuGouSmtcClockAt == DateTime.MinValue ? TimeSpan.Zero : now - kuGouSmtcClockAt;

        bool songChanged = !string.Equals(songKey, previousSongKey, StringComparison.Ordinal);
        // A NaN, infinite or negative position counts as no position. A timeline also needs a
        // positive end time.
        bool hasSmtcPosition = double.IsFinite(smtcPositionMs) && smtcPositionMs >= 0;
        bool hasSmtcTimeline = hasSmtcPosition && smtcEndMs > 0;
        // Fires only on entering "Changing" for the same song. A run of consecutive "Changing"
        // samples triggers this once, not on every sample.
        bool statusRestart = !songChanged
            && string.Equals(smtcStatus, "Changing", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(previousSmtcStatus, "Changing", StringComparison.OrdinalIgnoreCase);
        // A loop back to the start of the same song while Playing: the previous raw position was
        // at least KuGouRestartPreviousPositionMs and the new one is at most
        // KuGouRestartPositionMs.
        bool positionRestart = !songChanged
            && hasSmtcPosition
            && string.Equals(status, "Playing", StringComparison.OrdinalIgnoreCase)
            && previousRawPositionMs >= KuGouRestartPreviousPositionMs
            && smtcPositionMs <= KuGouRestartPositionMs;
        bool mediaPropertiesBoundary = ConsumeSmtcMediaPropertiesBoundary(mediaEventProbeId, mediaPropertiesChangedCount);

        restartDetected = statusRestart || positionRestart;
        playbackBoundaryDetected = mediaPropertiesBoundary;

        // Projection example: the clock was at 10000 ms, the same song is Playing and 250 ms have
        // elapsed, so the projection is 10250. When paused, or after a song change, the old
        // position is carried unchanged.
        double projectedPositionMs = kuGouSmtcClockPositionMs;
        if (!songChanged && status == "Playing")
        {
            projectedPositionMs += Math.Max(0, elapsed.TotalMilliseconds);
        }

        // More than 3 s without a sample makes the projection stale, so the clock resyncs instead
        // of extrapolating.
        bool gap = elapsed > TimeSpan.FromSeconds(3);
        // Records why the clock was reset, checked in this priority order. It is used only in the
        // diagnostic record.
        string resetReason = positionRestart ? "position"
            : statusRestart ? "status"
            : songChanged ? "song-change"
            : gap ? "gap"
            : "none";
        string clockSource = "projected";

        // Reset branch. A position restart takes the raw SMTC value, a status restart starts from
        // 0, and any other reset takes the SMTC position when a timeline exists, else 0. Example:
        // after a 5 s gap with SMTC at 42000/180000, the clock becomes 42000 with source "smtc".
        if (songChanged || restartDetected || gap)
        {
            lastKugouSmtcSongKey = songKey;
            kuGouSmtcClockPositionMs = positionRestart ? smtcPositionMs
                : statusRestart ? 0
                : hasSmtcTimeline ? smtcPositionMs
                : 0;
            clockSource = positionRestart ? "smtc-restart"
                : statusRestart ? "loop-restart"
                : hasSmtcTimeline ? "smtc"
                : "reset";
            if (restartDetected)
            {
                // Clears the raw baseline. The update after this branch records the raw position
                // again whenever this sample carries one.
                lastKugouSmtcRawPositionMs = -1;
                LogKugouDiagnostic(
                    $"same-track-restart reason={(positionRestart ? "position" : "status")} " +
                    $"smtc={title} raw={smtcPositionMs}/{smtcEndMs}");
            }
        }
        else if (hasSmtcTimeline)
        {
            // SMTC counts as a seek only if its raw value changed by at least 1 ms since the last
            // sample (or none was recorded) and it differs from the projection by
            // KuGouSmtcSeekThresholdMs or more. Example: raw stays at 30000 while the projection
            // reaches 34000, so the clock keeps 34000. If raw becomes 90000, the clock becomes
            // 90000.
            bool smtcJumped =
                (lastKugouSmtcRawPositionMs < 0 || Math.Abs(smtcPositionMs - lastKugouSmtcRawPositionMs) >= 1)
                && Math.Abs(smtcPositionMs - projectedPositionMs) >= KuGouSmtcSeekThresholdMs;
            kuGouSmtcClockPositionMs = smtcJumped ? smtcPositionMs : Math.Max(0, projectedPositionMs);
            clockSource = smtcJumped ? "smtc" : "projected";
        }
        else
        {
            // Without a timeline there is nothing to check against, so the clock runs on
            // projection alone, clamped at zero.
            kuGouSmtcClockPositionMs = Math.Max(0, projectedPositionMs);
        }

        // Only a valid position replaces the baseline, so a sample without one keeps the previous
        // raw value for the next jump test.
        if (hasSmtcPosition)
        {
            lastKugouSmtcRawPositionMs = smtcPositionMs;
        }

        double? ocrPositionMs = null;
        double? ocrDeltaMs = null;
        // An observation that arrives with a restart is discarded. The restart position wins, and
        // "skipped-restart" is recorded.
        string ocrResult = seekObservation == null ? "none" : "skipped-restart";
        if (seekObservation != null && !restartDetected)
        {
            // While playing, the observation is aged to now. Example: 60000 ms observed 300 ms ago
            // gives 60300.
            double sinceObservedMs = status == "Playing"
                ? Math.Max(0, (now - seekObservation.ObservedAtUtc).TotalMilliseconds)
                : 0;
            double observedPositionMs = seekObservation.PositionMs + sinceObservedMs;
            ocrPositionMs = observedPositionMs;
            ocrDeltaMs = observedPositionMs - kuGouSmtcClockPositionMs;

            // An observed position more than 1.2 s past the SMTC end is rejected as a misread, and
            // the clock is left unchanged.
            if (smtcEndMs > 0 && observedPositionMs > smtcEndMs + 1200)
            {
                ocrResult = "invalid";
                LogKugouDiagnostic(
                    $"seek-ocr invalid position={observedPositionMs:F0} " +
                    $"end={smtcEndMs:F0} text={seekObservation.Text}");
            }
            else if (Math.Abs(observedPositionMs - kuGouSmtcClockPositionMs) >= KuGouOcrSeekThresholdMs)
            {
                kuGouSmtcClockPositionMs = Math.Max(0, observedPositionMs);
                clockSource = "ocr";
                ocrResult = "applied";
                // Sets the raw baseline to this sample, so an unchanged SMTC value on the next
                // call is not taken as a jump and does not overwrite the OCR position.
                lastKugouSmtcRawPositionMs = smtcPositionMs;
                lastKugouSmtcSongKey = songKey;
                LogKugouDiagnostic(
                    $"seek-ocr applied position={observedPositionMs:F0} " +
                    $"text={seekObservation.Text} " +
                    $"source={seekObservation.Source} " +
                    $"ocr={seekObservation.OcrElapsedMs}ms");
            }
            else
            {
                ocrResult = "ignored-small-delta";
                LogKugouDiagnostic(
                    $"seek-ocr ignored delta={Math.Abs(observedPositionMs - kuGouSmtcClockPositionMs):F0} " +
                    $"position={observedPositionMs:F0}");
            }
        }

        // These are updated on every path, so the next call measures elapsed time and status
        // transitions from this sample.
        lastKugouSmtcStatus = smtcStatus;
        kuGouSmtcClockAt = now;

        // Written only when a diagnostics file is configured. The anonymous object is serialized
        // as one camelCase JSON line.
        WriteKugouClockDiagnostic(new
        {
            Type = "kugou-clock",
            ProcessId = Environment.ProcessId,
            At = now,
            Title = title,
            Artist = artist,
            SongKey = songKey,
            PreviousSongKey = previousSongKey,
            SmtcStatus = smtcStatus,
            PreviousSmtcStatus = previousSmtcStatus,
            Status = status,
            SmtcPositionMs = smtcPositionMs,
            SmtcEndMs = smtcEndMs,
            PreviousRawPositionMs = previousRawPositionMs,
            PreviousClockPositionMs = previousClockPositionMs,
            ProjectedPositionMs = projectedPositionMs,
            ClockPositionMs = kuGouSmtcClockPositionMs,
            ClockSource = clockSource,
            SongChanged = songChanged,
            HasSmtcPosition = hasSmtcPosition,
            HasSmtcTimeline = hasSmtcTimeline,
            StatusRestart = statusRestart,
            PositionRestart = positionRestart,
            MediaPropertiesChangedCount = mediaPropertiesChangedCount,
            MediaPropertiesBoundary = mediaPropertiesBoundary,
            RestartDetected = restartDetected,
            PlaybackBoundaryDetected = playbackBoundaryDetected,
            ResetReason = resetReason,
            OcrPositionMs = ocrPositionMs,
            OcrDeltaMs = ocrDeltaMs,
            OcrResult = ocrResult,
            SeekObservation = seekObservation == null
                ? null
                : new
                {
                    seekObservation.PositionMs,
                    seekObservation.SongKey,
                    seekObservation.Text,
                    seekObservation.Source,
                    seekObservation.OcrElapsedMs
                }
        });

        return kuGouSmtcClockPositionMs;
    }

    /// <summary>
    /// Timeline diagnostics and clock diagnostics share this gate and the same file and writer.
    /// </summary>
    private static void WriteKugouClockDiagnostic(object diagnostic)
    {
        if (string.IsNullOrWhiteSpace(KugouClockDiagnosticsPath))
        {
            return;
        }

        WriteKugouDiagnostic(diagnostic);
    }

    private static void WriteKugouTimelineDiagnostic(object diagnostic)
    {
        if (string.IsNullOrWhiteSpace(KugouClockDiagnosticsPath))
        {
            return;
        }

        WriteKugouDiagnostic(diagnostic);
    }

    /// <summary>
    /// Appends one JSON line under the lock. If appending would push an existing file past
    /// BridgeDiagnosticsMaxBytes, the file is first truncated to empty, so its size stays near the
    /// cap; a single line over the cap is still written whole. FileShare.Read lets other processes
    /// read the file meanwhile. Every exception is swallowed so diagnostics cannot break playback
    /// tracking.
    /// </summary>
    private static void WriteKugouDiagnostic(object diagnostic)
    {
        string path = KugouClockDiagnosticsPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            lock (KugouClockDiagnosticsGate)
            {
                string line = JsonSerializer.Serialize(diagnostic, SnapshotJsonOptions) + Environment.NewLine;
                int lineBytes = Utf8NoBom.GetByteCount(line);
                var file = new FileInfo(path);
                if (file.Exists && file.Length + lineBytes > BridgeDiagnosticsMaxBytes)
                {
                    // FileMode.Create truncates the existing file to zero length; the stream is
                    // closed right away.
                    using (new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                    }
                }

                using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
                using (var writer = new StreamWriter(stream, Utf8NoBom))
                {
                    writer.Write(line);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds the first element exactly equal to the option (case-sensitive) and returns the next
    /// element trimmed. It returns null when the option is absent, is the last argument, or is
    /// followed by a blank value. Example: ["-x", "  a "] gives "a". A following option name would
    /// be returned as the value.
    /// </summary>
    private static string ReadOptionValue(string[] args, string option)
    {
        int index = Array.IndexOf(args, option);
        if (index < 0 || index + 1 >= args.Length)
        {
            return null;
        }

        string value = args[index + 1].Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Substring tests on the app identifier. Latin fragments ignore case; the non-Latin fragment
    /// uses the default ordinal Contains.
    /// </summary>
    private static bool IsKugou(string app)
    {
        return app.Contains("kugou", StringComparison.OrdinalIgnoreCase) || app.Contains("酷狗");
    }

    private static bool IsWeSing(string app)
    {
        return app.Contains("wesing", StringComparison.OrdinalIgnoreCase)
            || app.Contains("全民", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQqMusic(string app)
    {
        return app.Contains("qqmusic", StringComparison.OrdinalIgnoreCase)
            || app.Contains("qq音乐", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsQishui(string app)
    {
        return app.Contains("qishui", StringComparison.OrdinalIgnoreCase)
            || app.Contains("sodamusic", StringComparison.OrdinalIgnoreCase)
            || app.Contains("soda music", StringComparison.OrdinalIgnoreCase)
            || app.Contains("汽水", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any of the four name tests matches.
    /// </summary>
    private static bool IsSupportedSmtcApp(string app)
    {
        return IsKugou(app) || IsWeSing(app) || IsQqMusic(app) || IsQishui(app);
    }

    /// <summary>
    /// Returns every WeSing tracking field to its no-song value: empty titles, progress -1,
    /// MinValue time, not playing and no cached lyrics.
    /// </summary>
    private static void ResetWeSingState()
    {
        lastWeSingTitle = string.Empty;
        lastWeSingProgress = -1;
        lastWeSingProgressAt = DateTime.MinValue;
        weSingWasPlaying = false;
        lastWeSingLyricsTitle = string.Empty;
        cachedWeSingLyrics = null;
        lastWeSingObservedTitle = string.Empty;
    }

    /// <summary>
    /// Starts a background thread that reads stdin until it returns 0 bytes, which happens when the
    /// parent closes the pipe, or until the read throws; then it exits the process with code 0.
    /// Being a background thread, it does not keep the process alive. If stdin cannot be opened, no
    /// watcher is started. If the thread cannot be started, the stream is disposed.
    /// </summary>
    private static void ExitWhenParentPipeCloses()
    {
        Stream input;
        try
        {
            input = Console.OpenStandardInput();
        }
        catch
        {
            return;
        }

        try
        {
            new Thread(() =>
            {
                var buffer = new byte[1];
                try
                {
                    while (input.Read(buffer, 0, buffer.Length) > 0)
                    {
                    }
                }
                catch
                {
                }

                Environment.Exit(0);
            })
            {
                IsBackground = true,
                Name = "Parent process pipe"
            }.Start();
        }
        catch
        {
            try
            {
                input.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Failures, for example when no console is attached, are ignored so startup continues.
    /// </summary>
    private static void TrySetConsoleOutputEncoding()
    {
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch
        {
        }
    }

    private static void TryWriteBridgeError(string message)
    {
        try
        {
            Console.Error.WriteLine(message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Prints only when LYRIC_LAYER_BRIDGE_DEBUG is exactly "1", read on every call. An identical
    /// message within one second of the last one is dropped, while different messages always print.
    /// </summary>
    private static void LogKugouDiagnostic(string message)
    {
        if (!string.Equals(Environment.GetEnvironmentVariable("LYRIC_LAYER_BRIDGE_DEBUG"), "1", StringComparison.Ordinal))
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        if (message == lastKugouDiagnostic && now - lastKugouDiagnosticAt < TimeSpan.FromSeconds(1))
        {
            return;
        }

        lastKugouDiagnostic = message;
        lastKugouDiagnosticAt = now;
        Console.Error.WriteLine("[kugou] " + message);
    }

    /// <summary>
    /// Parses the first "current/total" pair found anywhere in the text. The separators are |, /,
    /// or their fullwidth forms, and each time may be m:ss or h:mm:ss. Example: "1:23 / 4:05" gives
    /// 83 and 245 and returns true. A total of 0 returns false even though both outputs were set.
    /// </summary>
    private static bool TryParseProgress(string value, out int currentSec, out int totalSec)
    {
        currentSec = -1;
        totalSec = -1;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        Match match = Regex.Match(
            value,
            @"(\d{1,2}):(\d{2})(?::(\d{2}))?\s*[|｜/／]\s*(\d{1,2}):(\d{2})(?::(\d{2}))?");
        if (!match.Success)
        {
            return false;
        }

        currentSec = ParseTime(match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value);
        totalSec = ParseTime(match.Groups[4].Value, match.Groups[5].Value, match.Groups[6].Value);
        return totalSec > 0;
    }

    /// <summary>
    /// With a third part the value is h:mm:ss, otherwise m:ss. Example: "1","02","03" gives 3723;
    /// "4","05","" gives 245.
    /// </summary>
    private static int ParseTime(string first, string second, string third)
    {
        if (!string.IsNullOrEmpty(third))
        {
            return int.Parse(first) * 3600 + int.Parse(second) * 60 + int.Parse(third);
        }

        return int.Parse(first) * 60 + int.Parse(second);
    }

    /// <summary>
    /// Returns the cached result if the last scan was less than PlayerPresencePollIntervalMs ago.
    /// Otherwise it scans all processes: ids of names starting with KuGou, and a flag for any name
    /// starting with WeSing. Every Process object is disposed. A process that fails to read is
    /// skipped. If enumeration itself fails, the old result is kept, but the timestamp has already
    /// moved, so there is no retry until the interval passes.
    /// </summary>
    private static RunningPlayers GetRunningPlayers()
    {
        DateTime now = DateTime.UtcNow;
        lock (RunningPlayersGate)
        {
            if (now - runningPlayersCheckedAt < TimeSpan.FromMilliseconds(PlayerPresencePollIntervalMs))
            {
                return runningPlayers;
            }

            runningPlayersCheckedAt = now;
            var kuGouProcessIds = new HashSet<int>();
            bool weSingRunning = false;
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        try
                        {
                            string name = process.ProcessName;
                            if (name.StartsWith("KuGou", StringComparison.OrdinalIgnoreCase))
                            {
                                kuGouProcessIds.Add(process.Id);
                            }
                            else if (name.StartsWith("WeSing", StringComparison.OrdinalIgnoreCase))
                            {
                                weSingRunning = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                runningPlayers = new RunningPlayers(kuGouProcessIds, weSingRunning);
            }
            catch
            {
            }

            return runningPlayers;
        }
    }

    /// <summary>
    /// Takes a snapshot of the process ids for the name, then enumerates top-level windows. It
    /// keeps those whose title starts with the prefix (ordinal) and is longer than it. Visible
    /// windows are preferred, then the larger area. It returns null when no window matches.
    /// </summary>
    private static (nint Handle, string Title)? FindWindow(string processName, string titlePrefix)
    {
        HashSet<int> processIds = Process.GetProcessesByName(processName)
            .Select(process =>
            {
                using (process)
                {
                    return process.Id;
                }
            })
            .ToHashSet();

        (nint Handle, string Title)? result = null;
        int bestScore = -1;
        int largestArea = 0;
        EnumWindows((handle, _) =>
        {
            GetWindowThreadProcessId(handle, out uint processId);
            if (!processIds.Contains((int)processId))
            {
                return true;
            }

            string title = ReadWindowText(handle);
            if (title.StartsWith(titlePrefix, StringComparison.Ordinal) && title.Length > titlePrefix.Length)
            {
                int score = IsWindowVisible(handle) ? 1 : 0;
                GetWindowRect(handle, out NativeRect rect);
                // Negative extents are clamped to zero, so a degenerate rectangle scores as area
                // 0.
                int area = Math.Max(0, rect.Right - rect.Left) * Math.Max(0, rect.Bottom - rect.Top);
                if (score > bestScore || (score == bestScore && area > largestArea))
                {
                    bestScore = score;
                    largestArea = area;
                    result = (handle, title);
                }
            }

            return true;
        }, IntPtr.Zero);

        return result;
    }

    private static string ReadWindowText(nint handle)
    {
        // The buffer holds the text length plus one for the terminator that GetWindowText writes.
        var text = new StringBuilder(GetWindowTextLength(handle) + 1);
        GetWindowText(handle, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Only runtime-callable wrappers are released; any other object is ignored.
    /// </summary>
    private static void ReleaseComObject(object comObject)
    {
        if (Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// One OCR reading of a seek position: the position read, when the mouse was released, when the
    /// text was observed, the song key it belongs to, the recognised text, a source label and the
    /// OCR time in ms.
    /// </summary>
    private sealed record KuGouSeekObservation(
        double PositionMs,
        DateTime ReleasedAtUtc,
        DateTime ObservedAtUtc,
        string SongKey,
        string Text,
        string Source,
        long OcrElapsedMs);

    private static partial class KuGouSeekOcr
    {
        /// <summary>
        /// Capture polling cadence: 12 ms while active, 250 ms when idle. Constants with the
        /// At96Dpi suffix are pixel distances given at 96 DPI.
        /// </summary>
        private const int PollIntervalMs = 12;
        private const int IdlePollIntervalMs = 250;
        private const int InitialCaptureIntervalMs = 20;
        private const int DragCaptureIntervalMs = 25;
        private const int CaptureWidthAt96Dpi = 240;
        private const int CaptureHeightAt96Dpi = 110;
        private const int CaptureTopFromCursorAt96Dpi = 24;
        private const int ClockLeftFromWindowLeftAt96Dpi = 220;
        private const int ClockWidthAt96Dpi = 140;
        private const int ClockTopFromWindowBottomAt96Dpi = 50;
        private const int ClockHeightAt96Dpi = 42;
        private const int MaxRememberedFrames = 12;
        private const int HitPaddingPx = 3;
        private const int TrackTopFromBottomAt96Dpi = 81;
        private const int TrackBottomFromBottomAt96Dpi = 71;
        private const int BubbleSearchHalfWidthAt96Dpi = 64;
        private const int BubbleSearchTopFromCursorAt96Dpi = -8;
        private const int BubbleSearchBottomFromCursorAt96Dpi = 54;
        private const int BubbleExpectedLeftFromCursorAt96Dpi = 0;
        private const int BubbleExpectedTopFromCursorAt96Dpi = 13;
        private const int BubbleExpectedWidthAt96Dpi = 46;
        private const int BubbleExpectedHeightAt96Dpi = 18;
        private const int BubbleBroadLeftFromCursorAt96Dpi = -64;
        private const int BubbleBroadTopFromCursorAt96Dpi = -4;
        private const int BubbleBroadWidthAt96Dpi = 128;
        private const int BubbleBroadHeightAt96Dpi = 56;
        private const int BubbleMinimumWidthAt96Dpi = 20;
        private const int BubbleMaximumWidthAt96Dpi = 120;
        private const int BubbleMinimumHeightAt96Dpi = 8;
        private const int BubbleMaximumHeightAt96Dpi = 48;
        private const int BubblePaddingAt96Dpi = 4;
        private const int BubbleFinalCursorToleranceAt96Dpi = 12;
        /// <summary>
        /// The largest allowed mismatch between an OCR reading and the expected position, for
        /// bubble text and clock text respectively.
        /// </summary>
        private const double BubbleMatchToleranceMs = 5000;
        private const double ClockMatchToleranceMs = 2500;
        /// <summary>
        /// SMTC song information older than 3 s is treated as expired.
        /// </summary>
        private const int SmtcSongMaxAgeMs = 3000;
        /// <summary>
        /// Standard Win32 values: SRCCOPY, CAPTUREBLT for BitBlt, and MONITOR_DEFAULTTONEAREST for
        /// MonitorFromPoint.
        /// </summary>
        private const uint SrcCopy = 0x00CC0020;
        private const uint CaptureBlt = 0x40000000;
        private const uint MonitorDefaultToNearest = 0x00000002;

        /// <summary>
        /// Static state shared by the watcher's members: the newest observation, the capture in
        /// progress, the OCR engine, a started marker, the last mouse-button state and a capture
        /// generation counter.
        /// </summary>
        private static KuGouSeekObservation latestObservation;
        private static SeekCapture pendingCapture;
        private static OcrEngine ocrEngine;
        private static int started;
        private static long previousButtonDown;
        private static int captureGeneration;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out Point point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr window);

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(Point point, uint flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr dc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(
            IntPtr destination,
            int x,
            int y,
            int width,
            int height,
            IntPtr source,
            int sourceX,
            int sourceY,
            uint operation);

        /// <summary>
        /// Copies bitmap pixels into the byte array in the layout that BitmapInfo describes.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(
            IntPtr dc,
            IntPtr bitmap,
            uint start,
            uint lines,
            byte[] pixels,
            ref BitmapInfo info,
            uint usage);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr value);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr dc);
    }
}
