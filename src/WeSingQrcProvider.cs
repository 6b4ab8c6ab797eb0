using System.Security.Cryptography;

/// <summary>
/// Finds lyrics in WeSing's lyric cache (WeSingCache\WeSingDL\Res\&lt;songmid&gt;\&lt;songmid&gt;.qrc under
/// the application data folder) by song title. Each file is decoded once per last write time.
/// </summary>
internal static class WeSingQrcProvider
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, (DateTime WriteTime, Entry? Entry)> Decoded = new();

    internal sealed record Entry(string Title, string Artist, long Duration, List<QrcLine> Lines, string Path, string Sha256);

    /// <summary>The cache folders that exist.</summary>
    public static List<string> GetCacheRoots()
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tencent", "WeSing", "WeSingCache");
        return Directory.Exists(root) ? new List<string> { root } : new List<string>();
    }

    /// <summary>
    /// The newest lyric file whose [ti:] is the title, trimmed and ignoring case; romaji files and files
    /// that don't decode are skipped.
    /// </summary>
    public static bool TryGet(string title, out Entry? entry)
    {
        string wanted = title.Trim();
        entry = GetCacheRoots()
            .SelectMany(root => Directory.EnumerateFiles(root, "*.qrc", SearchOption.AllDirectories))
            .Where(path => !Path.GetFileName(path).Contains("_Roma", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .Select(Read)
            .FirstOrDefault(candidate => string.Equals(candidate?.Title.Trim(), wanted, StringComparison.OrdinalIgnoreCase));
        return entry is not null;
    }

    private static Entry? Read(string path)
    {
        DateTime writeTime = File.GetLastWriteTimeUtc(path);
        lock (Gate)
        {
            if (Decoded.TryGetValue(path, out var known) && known.WriteTime == writeTime)
            {
                return known.Entry;
            }
        }

        Entry? entry;
        try
        {
            string text = QrcDecoder.DecryptFile(path);
            var (songTitle, artist, durationMs, _) = QrcDecoder.Inspect(text);
            entry = new Entry(
                songTitle,
                artist,
                durationMs,
                QrcParser.Parse(text),
                path,
                Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            entry = null;
        }

        lock (Gate)
        {
            Decoded[path] = (writeTime, entry);
        }

        return entry;
    }
}
