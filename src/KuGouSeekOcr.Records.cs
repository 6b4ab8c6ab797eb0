/*
 * Declares immutable records that carry pixel frames with size, DPI and UTC capture time,
 * recognized times in milliseconds with their text, and pixel rectangles with or without a score.
 */
using System;

internal static partial class Program {
  // 自动测速 OCR 子系统。
  private static partial class KuGouSeekOcr {
    private sealed record CapturedClockFrame(
        byte[] Pixels,
        int Width,
        int Height,
        uint Dpi,
        DateTime CapturedAtUtc);

    private sealed record RecognizedTime(double PositionMs, string Text);
    /// <summary>
    /// Ties a recognized time to its frame and observation moment.
    /// </summary>
    private sealed record BubbleObservation(
      RecognizedTime Value,
      CapturedFrame Frame,
      DateTime ObservedAtUtc);
    /// <summary>
    /// Holds both position and duration in milliseconds.
    /// </summary>
    private sealed record RecognizedClock(double PositionMs, double DurationMs, string Text);
    private sealed record VariantPixels(byte[] Pixels, int Width, int Height);

    /// <summary>
    /// A value-type rectangle, compared by field values.
    /// </summary>
    private readonly record struct BubbleCrop(int Left, int Top, int Width, int Height);

    private sealed record BubbleCandidate(
      int Left,
      int Top,
      int Width,
      int Height,
      double Score);
  }
}
