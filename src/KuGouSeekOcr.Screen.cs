/*
 * Captures small screen regions with GDI and turns them into playback positions.
 * CaptureScreenRegion grabs a block near the pointer, with cursor coordinates local to that block,
 * and TryFindBubbleCrop picks a pale, warm-coloured blob near the pointer to crop.
 * CaptureClockRegion grabs a strip tied to the window's bottom-left corner instead. The time
 * parsers turn recognized text into milliseconds after mapping common letter and punctuation
 * confusions to digits and ASCII separators. ObservationGate guards the duration table and the
 * current song key with its timestamp, and both readers take it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

internal static partial class Program {
    private static partial class KuGouSeekOcr {
        /// <summary>
        /// Lock taken by TryGetSongDuration and GetCurrentSmtcSongKey, so a key and its timestamp,
        /// or a table lookup, are read as one consistent step.
        /// </summary>
        private static readonly object ObservationGate = new();
        /// <summary>
        /// Starts unsignaled; as an AutoResetEvent, each Set releases one waiting thread and then
        /// resets itself.
        /// </summary>
        private static readonly AutoResetEvent CaptureReady = new(false);
        /// <summary>
        /// Song durations in milliseconds, with keys compared ordinally ignoring case;
        /// TryGetSongDuration treats a stored zero or negative value as absent.
        /// </summary>
        private static readonly Dictionary<string, double> SongDurationsMs = new(
            StringComparer.OrdinalIgnoreCase
        );
        /// <summary>
        /// Matches one or two minute digits, then a ':', apostrophe or '.' separator, then two
        /// single second digits that may be separated by whitespace. The lookarounds keep a match
        /// from starting or ending inside a longer digit run. For example "3: 4 5" gives minutes 3,
        /// tens 4 and units 5.
        /// </summary>
        private static readonly Regex TimePattern = new(
            "(?<!\\d)(\\d{1,2})\\s*[:'.]\\s*(\\d)\\s*(\\d)(?!\\d)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant
        );
        private static string currentSmtcSongKey = string.Empty;
        /// <summary>
        /// MinValue makes the age check in GetCurrentSmtcSongKey fail until a real timestamp is
        /// stored.
        /// </summary>
        private static DateTime currentSmtcSongAtUtc = DateTime.MinValue;

        private static bool TryFindBubbleCrop(CapturedFrame frame,
            out BubbleCrop crop)
        {
            // Every false return leaves crop as the default, empty value.
            crop = default;
            if (frame.Width <= 0 || frame.Height <= 0)
            {
                return false;
            }

            // DPI scale factor, for example 1.5 at 144 DPI. The half-width is floored at 1 so the
            // search window never collapses to zero width.
            double scale = frame.Dpi / 96d;
            int horizontalHalf = Math.Max(
                1, (int)Math.Ceiling(BubbleSearchHalfWidthAt96Dpi * scale));
            int searchLeft = Math.Max(0, frame.CursorX - horizontalHalf);
            int searchRight = Math.Min(frame.Width,
                frame.CursorX + horizontalHalf);
            // The vertical band is an offset range from the cursor, clamped to the frame; when
            // clamping empties the band or the column range, no crop is produced.
            int searchTop = Math.Clamp(frame.CursorY + ScaleFrom96Dpi(BubbleSearchTopFromCursorAt96Dpi,
                frame.Dpi), 0, frame.Height);
            int searchBottom = Math.Clamp(frame.CursorY +
                ScaleFrom96Dpi(BubbleSearchBottomFromCursorAt96Dpi,
                    frame.Dpi), 0, frame.Height);
            if (searchRight <= searchLeft ||
                searchBottom <= searchTop)
            {
                return false;
            }

            int localWidth = searchRight - searchLeft;
            int localHeight = searchBottom - searchTop;
            // Row-major mask of the search window, indexed as localY * localWidth + localX.
            bool[] background = new bool[localWidth * localHeight];
            for (int localY = 0; localY < localHeight; localY++)
            {
                int sourceRow = (searchTop + localY) * frame.Width;
                int localRow = localY * localWidth;
                for (int localX = 0; localX < localWidth; localX++)
                {
                    // Four bytes per pixel, and frame rows are Width pixels wide. With frame width
                    // 100, searchTop 10 and searchLeft 20, local (0,0) reads byte (10*100+20)*4 =
                    // 4080.
                    int pixel = (sourceRow + searchLeft + localX) * 4;
                    background[localRow + localX] =
                        IsBubbleBackground(frame.Pixels, pixel);
                }
            }

            int minWidth = ScaleFrom96Dpi(BubbleMinimumWidthAt96Dpi, frame.Dpi);
            int maxWidth = ScaleFrom96Dpi(
                BubbleMaximumWidthAt96Dpi, frame.Dpi);
            int minHeight = ScaleFrom96Dpi(BubbleMinimumHeightAt96Dpi, frame.Dpi);
            int maxHeight = ScaleFrom96Dpi(
                BubbleMaximumHeightAt96Dpi, frame.Dpi);
            // Reference row for vertical distance: the cursor shifted by the same offset
            // CaptureScreenRegion uses to place the frame's top.
            int visualCursorY = frame.CursorY +
                ScaleFrom96Dpi(CaptureTopFromCursorAt96Dpi,
                    frame.Dpi);
            // A component's center may sit at most 30 px at 96 DPI, scaled, above or below the
            // reference row.
            int verticalMargin = ScaleFrom96Dpi(30, frame.Dpi);
            bool[] visited = new bool[background.Length];
            BubbleCandidate? best = null;
            // Breadth-first flood fill over 4-connected background pixels. Each pixel is marked
            // visited when enqueued, so it joins exactly one component and is counted once in
            // area, while the bounding box grows around it.
            for (int start = 0; start < background.Length; start++)
            {
                if (!background[start] || visited[start])
                {
                    continue;
                }

                visited[start] = true;
                Queue<int> pending = new();
                pending.Enqueue(start);
                // Sentinels outside the valid range, so the first dequeued pixel sets both the
                // minimum and the maximum.
                int minX = localWidth, minY = localHeight;
                int maxX = -1, maxY = -1;
                int area = 0;
                while (pending.Count > 0)
                {
                    int current = pending.Dequeue();
                    int x = current % localWidth;
                    int y = current / localWidth;
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                    area++;
                    // The x bound matters because index current - 1 at x == 0 would be the last
                    // pixel of the previous row, joining unrelated pixels across the edge.
                    if (x > 0)
                    {
                        int neighbor = current - 1;
                        if (background[neighbor] && !visited[neighbor])
                        {
                            visited[neighbor] = true;
                            pending.Enqueue(neighbor);
                        }
                    }

                    if (x + 1 < localWidth)
                    {
                        int neighbor = current + 1;
                        if (background[neighbor] && !visited[neighbor])
                        {
                            visited[neighbor] = true;
                            pending.Enqueue(neighbor);
                        }
                    }

                    if (y > 0)
                    {
                        int neighbor = current - localWidth;
                        if (background[neighbor] && !visited[neighbor])
                        {
                            visited[neighbor] = true;
                            pending.Enqueue(neighbor);
                        }
                    }

                    if (y + 1 < localHeight)
                    {
                        int neighbor = current + localWidth;
                        if (background[neighbor] && !visited[neighbor])
                        {
                            visited[neighbor] = true;
                            pending.Enqueue(neighbor);
                        }
                    }
                }

                int componentWidth = maxX - minX + 1;
                int componentHeight = maxY - minY + 1;
                // Fewer than 20 pixels is rejected as a speck. Width and height must fall inside
                // the DPI-scaled bubble limits measured on the bounding box, so a sparse component
                // can pass on box size alone.
                if (area < 20 ||
                    componentWidth < minWidth ||
                    componentWidth > maxWidth ||
                    componentHeight < minHeight ||
                    componentHeight > maxHeight)
                {
                    continue;
                }

                // Bounding-box center converted back to frame coordinates, using integer division.
                int centerX = searchLeft + (minX + maxX) / 2;
                int centerY = searchTop + (minY + maxY) / 2;
                int horizontalDistance = Math.Abs(centerX -
                    frame.CursorX);
                int verticalDistance = Math.Abs(centerY - visualCursorY);
                if (horizontalDistance > horizontalHalf ||
                    verticalDistance > verticalMargin)
                {
                    continue;
                }

                // Lower score wins: distance from the pointer counts against a component and area
                // counts for it, with area capped at 1000 pixels so one large pale region cannot
                // outweigh being far from the pointer. A 40x12 bubble 5 px right of and 4 px
                // below the expected spot scores 5*3 + 4*2 - 480, before the cap applies.
                int score = horizontalDistance * 3 + verticalDistance * 2 -
                    Math.Min(area, 1000);
                // A strict comparison keeps the earlier component on ties, and components are
                // found in row-major order of their first pixel.
                if (best is null || score < best.Score)
                {
                    best = new BubbleCandidate(searchLeft + minX,
                        searchTop + minY, componentWidth,
                        componentHeight, score);
                }
            }

            // The chosen box is padded by a scaled margin on every side and clipped to the frame.
            int outerMargin = ScaleFrom96Dpi(BubblePaddingAt96Dpi, frame.Dpi);
            if (best is not null)
            {
                int left = Math.Max(0, best.Left - outerMargin);
                int top = Math.Max(0, best.Top - outerMargin);
                int right = Math.Min(frame.Width,
                    best.Left + best.Width + outerMargin);
                int bottom = Math.Min(frame.Height,
                    best.Top + best.Height + outerMargin);
                crop = new BubbleCrop(left, top, right - left,
                    bottom - top);
                return crop.Width > 0 && crop.Height > 0;
            }

            // When no component qualifies, a fixed box is returned: a half-width equal to the
            // scaled maximum bubble height around the cursor, over the same vertical band. It also
            // returns true, so the return value alone does not tell the two outcomes apart.
            int fallbackHalf = ScaleFrom96Dpi(
                BubbleMaximumHeightAt96Dpi, frame.Dpi);
            int fallbackLeft = Math.Max(0,
                frame.CursorX - fallbackHalf);
            int fallbackRight = Math.Min(frame.Width,
                frame.CursorX + fallbackHalf);
            int fallbackTop = Math.Max(0, frame.CursorY +
                ScaleFrom96Dpi(BubbleSearchTopFromCursorAt96Dpi, frame.Dpi));
            int fallbackBottom = Math.Min(frame.Height,
                frame.CursorY + ScaleFrom96Dpi(
                    BubbleSearchBottomFromCursorAt96Dpi, frame.Dpi));
            if (fallbackRight <= fallbackLeft ||
                fallbackBottom <= fallbackTop)
            {
                return false;
            }

            crop = new BubbleCrop(fallbackLeft, fallbackTop,
                fallbackRight - fallbackLeft,
                fallbackBottom - fallbackTop);
            return true;
        }

        /// <summary>
        /// Tests one BGRA pixel at byte offset index and ignores alpha. It accepts near-white
        /// pixels with a warm tint: red at least 245, green at least 240, blue between 215 and 248,
        /// with red at least 6 and green at least 4 above blue. So (R255,G250,B230) passes, while
        /// pure white fails on blue above 248 and neutral grey fails the differences.
        /// </summary>
        private static bool IsBubbleBackground(byte[] pixels, int index)
        {
            // BGRA.
            byte blue = pixels[index];
            byte green = pixels[index + 1];
            byte red = pixels[index + 2];
            return red >= 245 && green >= 240 && blue >= 215 &&
                blue <= 248 && red - blue >= 6 && green - blue >= 4;
        }

        /// <summary>
        /// Returns the first usable time in the text. Colon-style matches are tried in order, and
        /// one with seconds above 59 is skipped in favour of the next, so "1:75 2:05" yields 125000
        /// ms and "02:05". Only if none is usable are bare three- or four-digit runs tried through
        /// TryParseCompactTime, so "345" becomes 225000 ms and "03:45".
        /// </summary>
        private static bool TryParseBubbleTime(string text,
            out double positionMs, out string normalized)
        {
            positionMs = 0;
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = NormalizeOcrCharacters(text);
            foreach (Match match in TimePattern.Matches(value))
            {
                // In .NET, \d also matches non-ASCII decimal digits, which invariant int.TryParse
                // rejects, so such a match is skipped instead of throwing.
                if (!int.TryParse(match.Groups[1].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int minutes) ||
                    !int.TryParse(match.Groups[2].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int tensOfSeconds) ||
                    !int.TryParse(match.Groups[3].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int units))
                {
                    continue;
                }

                if (minutes > 99 || tensOfSeconds * 10 + units > 59)
                {
                    continue;
                }

                int seconds = tensOfSeconds * 10 + units;
                positionMs = (minutes * 60 + seconds) * 1000d;
                normalized = $"{minutes:00}:{seconds:00}";
                return true;
            }

            // OCR sometimes drops the ':' entirely; accept three or four
            // bare digits as a compact time.
            foreach (Match match in Regex.Matches(value,
                         "(?<!\\d)(\\d{3,4})(?!\\d)"))
            {
                if (TryParseCompactTime(match.Groups[1].Value,
                        out positionMs))
                {
                    double seconds = positionMs / 1000d;
                    int minutes = (int)(seconds / 60);
                    int remainingSeconds = (int)(seconds % 60);
                    normalized =
                        $"{minutes:00}:{remainingSeconds:00}";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads a "position/duration" pair. After normalization a '|' also counts as a separator,
        /// and the split happens at the first '/' only. Any later slash stays in the duration text,
        /// where TryParseCompactTime drops it and keeps the digits. "O1:23/4:05" gives 83000 ms of
        /// 245000 ms, normalized to "01:23/04:05".
        /// </summary>
        private static bool TryParseClock(string text,
            out double positionMs, out double durationMs,
            out string normalized)
        {
            positionMs = 0;
            durationMs = 0;
            normalized = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string value = NormalizeOcrCharacters(text)
                .Replace('|', '/');
            MatchCollection separators = Regex.Matches(value, "/");
            if (separators.Count == 0)
            {
                return false;
            }

            int separator = separators[0].Index;
            string positionText = value[..separator];
            string durationText = value[(separator + 1)..];
            if (!TryParseCompactTime(positionText, out positionMs) ||
                !TryParseCompactTime(durationText, out durationMs))
            {
                return false;
            }

            // Position may exceed duration only by 1500 ms; a larger position or a
            // zero duration rejects the whole reading.
            if (durationMs <= 0 ||
                positionMs < 0 ||
                positionMs > durationMs +
                    1500)
            {
                return false;
            }

            // Both values come from TryParseCompactTime as whole seconds, so the rounding here is
            // exact and only formats them.
            int normalizedPositionSeconds =
                (int)Math.Round(positionMs / 1000d);
            int normalizedDurationSeconds =
                (int)Math.Round(durationMs / 1000d);
            normalized =
                $"{normalizedPositionSeconds / 60:00}:{normalizedPositionSeconds % 60:00}/" +
                $"{normalizedDurationSeconds / 60:00}:{normalizedDurationSeconds % 60:00}";
            return true;
        }

        /// <summary>
        /// Keeps only the digits, treats the last two as seconds and any before them as minutes.
        /// "12.34" becomes "1234", so 12 min 34 s gives 754000 ms, and "59" alone gives 59000 ms.
        /// Two to six digits are accepted, so minutes run up to four digits but are capped at 999
        /// below.
        /// </summary>
        private static bool TryParseCompactTime(string text,
            out double positionMs)
        {
            positionMs = 0;

            // OCR often inserts decimal points or odd punctuation between
            // the digits, so only the digits themselves are kept.
            string digits = string.Concat(Regex.Matches(
                NormalizeOcrCharacters(text), "\\d")
                .Select(static match => match.Value));
            if (digits.Length is < 2 or > 6)
            {
                return false;
            }

            int secondsStart = digits.Length - 2;
            if (!int.TryParse(digits[secondsStart..], out int seconds))
            {
                return false;
            }

            int minutes = 0;
            if (secondsStart > 0 &&
                !int.TryParse(digits[..secondsStart], out minutes))
            {
                return false;
            }

            if (seconds > 59 || minutes > 999)
            {
                return false;
            }

            // The long multiply keeps minutes*60 in 64-bit arithmetic before the conversion to
            // double.
            positionMs = (minutes * 60L + seconds) * 1000d;
            return true;
        }

        /// <summary>
        /// Every replacement is char-for-char, so the length and indexes of the text are preserved.
        /// Letters that OCR confuses with digits become 0 or 1 everywhere in the string, including
        /// inside words. Full-width and other colon, period, quote and slash variants become their
        /// ASCII forms, and a backslash becomes '/'.
        /// </summary>
        private static string NormalizeOcrCharacters(string text)
        {
            return text
                .Replace('O', '0').Replace('o', '0')
                .Replace('I', '1').Replace('l', '1')
                .Replace('：', ':').Replace('．', '.')
                .Replace('。', '.').Replace('’', '\'')
                .Replace('‘', '\'').Replace('／', '/')
                .Replace('∕', '/').Replace('⁄', '/')
                .Replace('\\', '/');
        }

        /// <summary>
        /// On false, durationMs can still hold a stored non-positive value, because TryGetValue has
        /// already written it.
        /// </summary>
        private static bool TryGetSongDuration(string songKey,
            out double durationMs)
        {
            durationMs = 0;
            lock (ObservationGate)
            {
                return SongDurationsMs.TryGetValue(songKey, out durationMs) &&
                    durationMs > 0;
            }
        }

        /// <summary>
        /// Maps the cursor's horizontal offset within the window to a fraction of the duration.
        /// With Left 100, Right 500 and cursor X 300, the ratio is 0.5, so a 480000 ms song gives
        /// 240000 ms. A cursor outside the window clamps to the start or the end.
        /// </summary>
        private static bool TryPositionFromGeometry(NativeRect window,
            Point cursor, double durationMs, out double positionMs)
        {
            positionMs = 0;
            int width = window.Right - window.Left;
            if (width <= 0 || durationMs <= 0)
            {
                return false;
            }

            double ratio = Math.Clamp((double)(cursor.X - window.Left) /
                width, 0, 1);
            positionMs = durationMs * ratio;
            return true;
        }

        private static string GetCurrentSmtcSongKey()
        {
            lock (ObservationGate)
            {
                // A song key older than SmtcSongMaxAgeMs is treated as unknown and
                // returns empty instead of a stale key.
                if (currentSmtcSongKey.Length == 0 ||
                    DateTime.UtcNow - currentSmtcSongAtUtc >
                        TimeSpan.FromMilliseconds(
                            SmtcSongMaxAgeMs))
                {
                    return string.Empty;
                }

                return currentSmtcSongKey;
            }
        }

        /// <summary>
        /// An empty normalized title yields an empty key whatever the artist, and a non-empty title
        /// produces "title|artist" with both parts normalized. Title "A - B" with artist "C D"
        /// gives "AB|CD".
        /// </summary>
        private static string BuildSongKey(string title, string artist)
        {
            string normalizedTitle = NormalizeIdentity(title);
            return normalizedTitle.Length == 0
                ? string.Empty
                : normalizedTitle + "|" + NormalizeIdentity(artist);
        }

        /// <summary>
        /// Null counts as empty. Runs of whitespace, hyphens, en and em dashes, underscores and
        /// middle dots are removed entirely, then the literal "酷狗音乐" text is deleted. Case is left
        /// as is; the duration table's comparer ignores it.
        /// </summary>
        private static string NormalizeIdentity(string value)
        {
            return Regex.Replace(value ?? string.Empty,
                    "[\\s\\-—–_·・]+",
                    string.Empty,
                    RegexOptions.CultureInvariant)
                .Replace("酷狗音乐", string.Empty,
                    StringComparison.Ordinal)
                .Trim();
        }

        /// <summary>
        /// The environment variable is read on every call and must equal "1" exactly. Messages go
        /// to standard error with a fixed prefix.
        /// </summary>
        private static void LogKuGouSeek(string message)
        {
            if (!string.Equals(
                    Environment.GetEnvironmentVariable(
                        "LYRIC_LAYER_BRIDGE_DEBUG"),
                    "1", StringComparison.Ordinal))
            {
                return;
            }

            Console.Error.WriteLine("[kugou-seek] " + message);
        }

        /// <summary>
        /// Width and height are capped to the monitor's size, which keeps each Math.Clamp range
        /// ordered, since Clamp throws when its minimum exceeds its maximum. The region is then
        /// shifted to lie inside the monitor, and the cursor is clamped to the frame's edges.
        /// Screen cursor coordinates are kept alongside the frame-local ones.
        /// </summary>
        private static CapturedFrame? CaptureScreenRegion(Point center,
            uint dpi)
        {
            if (!TryGetMonitorBounds(center, out NativeRect monitor))
            {
                return null;
            }

            int width = Math.Min(ScaleFrom96Dpi(
                CaptureWidthAt96Dpi, dpi),
                monitor.Right - monitor.Left);
            int captureHeight = Math.Min(ScaleFrom96Dpi(
                CaptureHeightAt96Dpi, dpi),
                monitor.Bottom - monitor.Top);
            int topOffset = ScaleFrom96Dpi(
                CaptureTopFromCursorAt96Dpi, dpi);
            int left = Math.Clamp(center.X - width / 2,
                monitor.Left, monitor.Right - width);
            int top = Math.Clamp(center.Y - topOffset,
                monitor.Top, monitor.Bottom - captureHeight);
            byte[]? pixels = CapturePixels(left, top, width,
                captureHeight);
            if (pixels is null)
            {
                return null;
            }

            return new CapturedFrame(pixels, width, captureHeight,
                Math.Clamp(center.X - left, 0, width - 1),
                Math.Clamp(center.Y - top, 0, captureHeight - 1),
                center.X, center.Y, dpi, DateTime.UtcNow);
        }

        /// <summary>
        /// The monitor is chosen from the window's center point. The clock strip is placed by
        /// scaled offsets from the window's left and bottom edges, then trimmed to that monitor; no
        /// overlap yields null.
        /// </summary>
        private static CapturedClockFrame?
            CaptureClockRegion(NativeRect window, uint dpi)
        {
            NativeRect anchorMonitor;
            if (!TryGetMonitorBounds(new Point
                {
                    X = window.Left +
                        (window.Right - window.Left) / 2,
                    Y = window.Top +
                        (window.Bottom - window.Top) / 2
                }, out anchorMonitor))
            {
                return null;
            }

            // The live clock belongs to the KuGou process being
            // observed, not to whichever monitor currently contains
            // the mouse cursor.  Otherwise a cursor on a second monitor
            // can make the valid bottom clock fall outside this region.
            int left = window.Left + ScaleFrom96Dpi(
                ClockLeftFromWindowLeftAt96Dpi, dpi);
            int top = window.Bottom - ScaleFrom96Dpi(
                ClockTopFromWindowBottomAt96Dpi, dpi);
            int width = ScaleFrom96Dpi(ClockWidthAt96Dpi, dpi);
            int height = ScaleFrom96Dpi(
                ClockHeightAt96Dpi, dpi);
            int intersectedLeft = Math.Max(
                anchorMonitor.Left, left);
            int intersectedTop = Math.Max(
                anchorMonitor.Top, top);
            int intersectedRight = Math.Min(
                anchorMonitor.Right, left + width);
            int intersectedBottom = Math.Min(
                anchorMonitor.Bottom, top + height);
            if (intersectedRight <= intersectedLeft ||
                intersectedBottom <= intersectedTop)
            {
                return null;
            }

            width = intersectedRight - intersectedLeft;
            height = intersectedBottom - intersectedTop;

            byte[]? pixels = CapturePixels(intersectedLeft,
                intersectedTop, width, height);
            if (pixels is null)
            {
                return null;
            }

            return new CapturedClockFrame(pixels, width, height, dpi,
                DateTime.UtcNow);
        }

        /// <summary>
        /// Copies a screen rectangle through a memory DC and a compatible bitmap. CAPTUREBLT makes
        /// BitBlt include layered windows in the copy.
        /// </summary>
        private static byte[]? CapturePixels(int left, int top,
            int width, int height)
        {
            IntPtr screenDc = GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero)
            {
                return null;
            }

            IntPtr memoryDc = CreateCompatibleDC(screenDc);
            IntPtr bitmap = CreateCompatibleBitmap(screenDc, width, height);
            IntPtr oldObject = IntPtr.Zero;
            try
            {
                if (memoryDc == IntPtr.Zero || bitmap == IntPtr.Zero)
                {
                    return null;
                }

                oldObject = SelectObject(memoryDc, bitmap);
                const uint sourceCopyWithCapturedLayers =
                    SrcCopy | CaptureBlt;
                if (!BitBlt(memoryDc, 0, 0, width, height, screenDc,
                        left, top, sourceCopyWithCapturedLayers))
                {
                    return null;
                }

                // At 32 bits per pixel, DIB rows need no padding, so pixel (x,y) starts at byte
                // (y*width+x)*4.
                byte[] pixels = new byte[width * height * 4];
                BitmapInfo info = default;
                info.Header.Size = (uint)Marshal.SizeOf<BitmapInfoHeader>();
                info.Header.Width = width;
                // Negative height requests top-down scanlines, which makes
                // the column arithmetic in the OCR code much clearer.
                info.Header.Height = -height;
                info.Header.Planes = 1;
                info.Header.BitCount = 32;
                info.Header.Compression = 0; // BI_RGB
                info.Header.SizeImage = (uint)pixels.Length;
                int lines = GetDIBits(memoryDc, bitmap, 0,
                    (uint)height, pixels, ref info, 0);
                // A partial copy is treated as failure instead of returning a half-filled buffer.
                return lines == height ? pixels : null;
            }
            finally
            {
                // The original object is selected back before the bitmap is deleted, because GDI
                // should not delete a bitmap still selected into a DC. Early returns inside try
                // also reach this cleanup.
                if (oldObject != IntPtr.Zero)
                {
                    SelectObject(memoryDc, oldObject);
                }

                if (bitmap != IntPtr.Zero)
                {
                    DeleteObject(bitmap);
                }

                if (memoryDc != IntPtr.Zero)
                {
                    DeleteDC(memoryDc);
                }

                ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        private static bool TryGetMonitorBounds(Point point,
            out NativeRect bounds)
        {
            bounds = default;
            // Nearest-monitor lookup means a point off every screen still resolves to a monitor.
            IntPtr monitor = MonitorFromPoint(point,
                MonitorDefaultToNearest);
            if (monitor == IntPtr.Zero)
            {
                return false;
            }

            // GetMonitorInfo requires the size field to be set before the call.
            MonitorInfo info = new()
            {
                Size = Marshal.SizeOf<MonitorInfo>()
            };
            if (!GetMonitorInfo(monitor, ref info))
            {
                return false;
            }

            bounds = info.Monitor;
            // A rectangle with zero or negative width or height counts as failure even after a
            // successful call.
            return bounds.Right > bounds.Left && bounds.Bottom > bounds.Top;
        }

        /// <summary>
        /// Pixels hold top-down BGRA rows, Width pixels each. CursorX and CursorY are frame-local,
        /// while ScreenCursorX and ScreenCursorY are in screen coordinates.
        /// </summary>
        private sealed record CapturedFrame(
            byte[] Pixels, int Width, int Height,
            int CursorX, int CursorY,
            int ScreenCursorX, int ScreenCursorY,
            uint Dpi, DateTime CapturedAtUtc);

        /// <summary>
        /// Holds the captured frame lists as read-only lists, together with the song key, window
        /// bounds, DPI and final cursor position recorded with them.
        /// </summary>
        private sealed record SeekCapture(
            IReadOnlyList<CapturedFrame> Frames,
            IReadOnlyList<CapturedClockFrame> ClockFrames,
            string SongKey, DateTime ReleasedAtUtc,
            NativeRect WindowBounds, uint Dpi,
            Point FinalCursor, int Generation);
    }
}
