/*
 * Checks QRC lyric handling in three ways: the --decrypt-qrc mode run on sample files from the
 * Data folder, the parser called directly through Bridge.Call, and the cache-search modes run
 * against a temporary home folder made for each test instance. The cache tests copy the samples
 * into song-id folders with back-dated write times, so ageMinutes decides which file counts as
 * newest.
 */
using System.Text.Json;

namespace Program.Tests;

public class QrcTests
{
    [Theory]
    [InlineData("little-star.qrc", "小星星", "儿歌", 16000, 4)]
    [InlineData("row-your-boat.qrc", "Row Your Boat", "Traditional", 9000, 2)]
    public void DecryptQrcReadsBothLocalForms(string file, string title, string artist, long durationMs, int lineCount)
    {
        var result = Bridge.RunJson(new Dictionary<string, string?>(), "--decrypt-qrc", Bridge.DataFile(file));
        Assert.True(result.GetProperty("success").GetBoolean());
        Assert.Equal(title, result.GetProperty("title").GetString());
        Assert.Equal(artist, result.GetProperty("artist").GetString());
        Assert.Equal(durationMs, result.GetProperty("durationMs").GetInt64());
        Assert.Equal(lineCount, result.GetProperty("lineCount").GetInt32());
        // Only the start of the lowered header is checked: the XML declaration and the QrcInfos
        // root.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<QrcInfos>", result.GetProperty("loweredHeader").GetString());
    }

    [Fact]
    public void DecryptQrcOfAnotherFileEndsTheProgramWithTheDecodersError()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "just text\n");
        var (exitCode, output, error) = Bridge.Run(new Dictionary<string, string?>(), "--decrypt-qrc", path);
        // The file is deleted before the assertions, so a failing assertion leaves nothing behind.
        File.Delete(path);
        Assert.NotEqual(0, exitCode);
        Assert.Equal(string.Empty, output);
        Assert.Contains("InvalidDataException", error);
    }

    [Fact]
    public void ParserSkipsTagLinesAndKeepsTheSpacesOfWords()
    {
        // Three tag lines come before one timed line. In [100,900] the numbers are start and
        // duration, so EndMs is 1000. Each word's (start,duration) follows its text, and the third
        // field of (400,300,0) does not change the result.
        string content = "[ti:Song]\n[kana:1a2b]\n[offset:0]\n[100,900]Row (100,300)row(400,300,0) (700,50)boat(750,250)\r\n";
        var lines = JsonSerializer.SerializeToElement(Bridge.Call("QrcParser.Parse", content));
        var line = Assert.Single(lines.EnumerateArray());
        Assert.Equal(100, line.GetProperty("StartMs").GetInt64());
        Assert.Equal(1000, line.GetProperty("EndMs").GetInt64());
        // The line's text is its words joined as written, which is why the spaces are part of the
        // words.
        Assert.Equal("Row row boat", line.GetProperty("Text").GetString());
        var words = line.GetProperty("Words").EnumerateArray()
            .Select(word => (word.GetProperty("Text").GetString(), word.GetProperty("StartMs").GetInt64(), word.GetProperty("EndMs").GetInt64()))
            .ToArray();
        // Each word ends at start plus duration: 400 + 300 = 700 and 750 + 250 = 1000.
        Assert.Equal(new (string?, long, long)[] { ("Row ", 100, 400), ("row", 400, 700), (" ", 700, 750), ("boat", 750, 1000) }, words);
    }
}

public class WeSingCacheTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own home folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("program-wesing-").FullName;

    /// <summary>
    /// Both variables point at the temporary home, so the cache lookup stays inside it.
    /// </summary>
    private Dictionary<string, string?> Environment => new() { ["XDG_CONFIG_HOME"] = home, ["HOME"] = home };

    private string Root => Path.Combine(home, "Tencent", "WeSing", "WeSingCache");

    private string Cache(string songMid, string sample, string? name = null, int ageMinutes = 10)
    {
        string folder = Path.Combine(Root, "WeSingDL", "Res", songMid);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name ?? songMid + ".qrc");
        File.Copy(Bridge.DataFile(sample), path);
        // Back-dating the write time by ageMinutes sets the order in which the search sees the
        // files.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-ageMinutes));
        return path;
    }

    public void Dispose() => Directory.Delete(home, recursive: true);

    [Fact]
    public void DumpWeSingCacheListsTheRootThatExists()
    {
        Assert.Empty(Bridge.RunJson(Environment, "--dump-wesing-cache").GetProperty("roots").EnumerateArray());
        Directory.CreateDirectory(Root);
        var roots = Bridge.RunJson(Environment, "--dump-wesing-cache").GetProperty("roots").EnumerateArray();
        Assert.Equal(Root, Assert.Single(roots).GetString());
    }

    [Fact]
    public void DumpWeSingLyricsTakesTheNewestDecodableFileOfThatTitle()
    {
        Cache("000old", "row-your-boat.qrc", ageMinutes: 30);
        string newest = Cache("000new", "row-your-boat.qrc", ageMinutes: 20);
        Cache("000new", "little-star.qrc", "000new_Roma.qrc", ageMinutes: 1);
        Cache("000star", "little-star.qrc");
        // This file sits directly under Res instead of in a song folder, and it holds text that is
        // not encrypted.
        string broken = Path.Combine(Root, "WeSingDL", "Res", "000bad.qrc");
        File.WriteAllText(broken, "[offset:0]\nnot encrypted");

        // The title matches regardless of case and surrounding spaces. Of the two matching files,
        // the one 20 minutes old wins over the one 30 minutes old.
        var found = Bridge.RunJson(Environment, "--dump-wesing-lyrics", "  row YOUR boat ");
        Assert.True(found.GetProperty("found").GetBoolean());
        Assert.Equal("Row Your Boat", found.GetProperty("title").GetString());
        Assert.Equal("Traditional", found.GetProperty("artist").GetString());
        Assert.Equal(9000, found.GetProperty("duration").GetInt64());
        Assert.Equal(newest, found.GetProperty("path").GetString());
        var line = found.GetProperty("lines")[1];
        Assert.Equal("Gently down the stream", line.GetProperty("text").GetString());
        Assert.Equal("down ", line.GetProperty("words")[1].GetProperty("text").GetString());

        var star = Bridge.RunJson(Environment, "--dump-wesing-lyrics", "小星星");
        Assert.Equal(4, star.GetProperty("lineCount").GetInt32());
        // The _Roma file is the newest in the cache and holds the same song, yet it is passed
        // over.
        Assert.DoesNotContain("_Roma", star.GetProperty("path").GetString());

        var missing = Bridge.RunJson(Environment, "--dump-wesing-lyrics", "Twinkle");
        Assert.False(missing.GetProperty("found").GetBoolean());
        // A title with no match still exits with 0, reporting found as false and no lines.
        Assert.Equal(0, missing.GetProperty("lineCount").GetInt32());
    }
}
