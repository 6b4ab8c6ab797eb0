// Stand-in support, not part of the program: reads the host file that steers every stand-in of the
// Windows host (STUB_HOST_FILE; see README.md). One item a line, TAB-separated fields, the kind first;
// the file is read again whenever its last write time changes. Without the variable the host is empty.
internal static class StubHost
{
    private static readonly object Gate = new();
    private static DateTime loadedWriteTime = DateTime.MinValue;
    private static string[][] items = Array.Empty<string[]>();

    /// <summary>The file's last write time (UTC), or MinValue when there is no host file.</summary>
    public static DateTime LastWriteTimeUtc
    {
        get
        {
            string? path = Environment.GetEnvironmentVariable("STUB_HOST_FILE");
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? DateTime.MinValue : File.GetLastWriteTimeUtc(path);
        }
    }

    /// <summary>The fields after the kind of every line of that kind, in file order.</summary>
    public static IReadOnlyList<string[]> Lines(string kind)
    {
        lock (Gate)
        {
            DateTime writeTime = LastWriteTimeUtc;
            if (writeTime != loadedWriteTime)
            {
                try
                {
                    items = writeTime == DateTime.MinValue
                        ? Array.Empty<string[]>()
                        : File.ReadAllLines(Environment.GetEnvironmentVariable("STUB_HOST_FILE")!)
                            .Select(line => line.Split('\t'))
                            .ToArray();
                    loadedWriteTime = writeTime;
                }
                catch (IOException)
                {
                    // Read again on the next call; until then the last lines stand.
                }
            }

            return items.Where(fields => fields[0] == kind).Select(fields => fields[1..]).ToList();
        }
    }
}
