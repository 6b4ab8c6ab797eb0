using System.Collections.Generic;

/// <summary>
/// One timed lyric word; times in milliseconds, as names suggest.
/// </summary>
internal sealed record QrcWord(long StartMs, long EndMs, string Text);
/// <summary>
/// Line text plus its timed words for synced display.
/// </summary>
internal sealed record QrcLine(long StartMs, long EndMs, string Text, List<QrcWord> Words);
