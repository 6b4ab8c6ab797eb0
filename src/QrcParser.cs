using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// One timed lyric word; times in milliseconds, as names suggest.
/// </summary>
internal sealed record QrcWord(long StartMs, long EndMs, string Text);
/// <summary>
/// Line text plus its timed words for synced display.
/// </summary>
internal sealed record QrcLine(long StartMs, long EndMs, string Text, List<QrcWord> Words);

/// <summary>
/// Turns QRC lyric text (the decrypted document, or its LyricContent alone) into timed lines. A line is
/// "[startMs,durationMs]" followed by words "text(startMs,durationMs)"; tag lines such as [ti:...] are
/// skipped.
/// </summary>
internal static class QrcParser
{
    private static readonly Regex LinePattern = new(@"^\[(\d+),(\d+)\](.*)$");
    private static readonly Regex WordPattern = new(@"(.*?)\((\d+),(\d+)(?:,-?\d+)?\)");

    public static List<QrcLine> Parse(string text)
    {
        var lines = new List<QrcLine>();
        foreach (string raw in ReadContent(text).Split('\n'))
        {
            var line = LinePattern.Match(raw.TrimEnd('\r'));
            if (!line.Success)
            {
                continue;
            }

            long start = long.Parse(line.Groups[1].Value);
            var words = line.Groups[3].Value.Length == 0
                ? new List<QrcWord>()
                : WordPattern.Matches(line.Groups[3].Value)
                    .Select(word => new QrcWord(
                        long.Parse(word.Groups[2].Value),
                        long.Parse(word.Groups[2].Value) + long.Parse(word.Groups[3].Value),
                        word.Groups[1].Value))
                    .ToList();
            lines.Add(new QrcLine(
                start,
                start + long.Parse(line.Groups[2].Value),
                words.Count == 0 ? line.Groups[3].Value : string.Concat(words.Select(word => word.Text)),
                words));
        }

        return lines;
    }

    /// <summary>The value of a tag line such as [ti:title], trimmed; empty when there is none.</summary>
    public static string ReadTag(string text, string tag)
    {
        var match = Regex.Match(
            ReadContent(text), @"^\[" + tag + @":(.*)\]\r?$", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : string.Empty;
    }

    // The lyric is the LyricContent attribute of the decrypted document, with its raw newlines.
    private static string ReadContent(string text)
    {
        const string attribute = "LyricContent=\"";
        int start = text.IndexOf(attribute, StringComparison.Ordinal);
        if (start < 0)
        {
            return text;
        }

        start += attribute.Length;
        int end = text.IndexOf('"', start);
        return System.Net.WebUtility.HtmlDecode(text[start..(end < 0 ? text.Length : end)]);
    }
}
