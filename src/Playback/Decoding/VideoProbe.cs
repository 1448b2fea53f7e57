/*
 * Resolves and logs the path, opens the file with FFmpegVideoDecoder.TryOpen, then pulls frames
 * until the decoder stops yielding them, tracking PTS order and inter-frame gaps, and finally logs
 * one summary line and one verdict line. Path and open failures are logged and end the run
 * quietly.
 */
using System.Diagnostics;
using System.IO;
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2.Playback.Decoding;

// Offline video decode check. Opens a video file, decodes every frame as fast as
// libavcodec allows (no pacing), and logs the PTS of each. Answers two questions:
//   - Are PTS strictly monotonic over the whole file? A regression mid-file is the
//     Blu-ray seek-corruption symptom.
//   - How fast is raw libavcodec decode on this machine?
// Exceptions after a successful open propagate to the caller.
public static class VideoProbe
{
    public static void Run(string path)
    {
        AsioDiagnosticLog.Header("VideoProbe — " + Path.GetFileName(path));
        AsioDiagnosticLog.Line($"[VideoProbe] path raw=[{path}] len={path.Length} exists={File.Exists(path)}");
        // Path resolution is diagnostic only, so an exception from GetFullPath or FileInfo is
        // logged and the open is still attempted with the raw path.
        try
        {
            var full = Path.GetFullPath(path);
            var fi = new FileInfo(full);
            AsioDiagnosticLog.Line($"[VideoProbe] path full=[{full}] fi.Exists={fi.Exists} size={(fi.Exists ? fi.Length : -1L)}");
        }
        catch (Exception resolveEx)
        {
            AsioDiagnosticLog.Line($"[VideoProbe] path resolve threw: {resolveEx.GetType().Name}: {resolveEx.Message}");
        }

        FFmpegVideoDecoder? decoder;
        try
        {
            decoder = FFmpegVideoDecoder.TryOpen(path);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[VideoProbe] open failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        // A null result means the file opened but has no playable video stream, which is a
        // different outcome from the exception logged above.
        if (decoder is null)
        {
            AsioDiagnosticLog.Line("[VideoProbe] no playable video stream (audio-only / cover-art) — nothing to probe");
            return;
        }

        // Disposes the decoder when Run returns, including when the frame loop throws.
        using var _ = decoder;
        var fmt = decoder.Format;
        AsioDiagnosticLog.Line(
            $"[VideoProbe] format {fmt.Width}x{fmt.Height} pixfmt={fmt.PixelFormat} "
            + $"fps={fmt.AvgFrameRate:F3} frameInterval={fmt.FrameInterval.TotalMilliseconds:F2}ms "
            + $"duration={decoder.Duration.TotalSeconds:F2}s canSeek={decoder.CanSeek}");

        int frames = 0, regressions = 0;
        // The MinValue sentinel is never subtracted, because the first frame takes the branch that
        // computes no gap.
        TimeSpan firstPts = TimeSpan.Zero, prevPts = TimeSpan.MinValue;
        double minGapMs = double.MaxValue, maxGapMs = double.MinValue;
        var sw = Stopwatch.StartNew();

        while (decoder.TryReadFrame(out var frame) && frame is not null)
        {
            // Each frame is disposed at the end of its own iteration.
            using var _f = frame;
            if (frames == 0)
            {
                firstPts = frame.Pts;
                AsioDiagnosticLog.Line($"[VideoProbe] firstFrame pts={frame.Pts.TotalSeconds:F4}s — non-zero hints at unnormalised start_time (Blu-ray m2ts symptom)");
            }
            else
            {
                var gapMs = (frame.Pts - prevPts).TotalMilliseconds;
                // A regressed frame is left out of the min/max gap stats, but prevPts still moves
                // to it. With PTS 1.000s, 0.960s, 1.000s, that gives one regression followed by a
                // 40ms gap.
                if (frame.Pts < prevPts)
                {
                    regressions++;
                    // Only the first ten regressions are logged, while the count keeps growing.
                    if (regressions <= 10)
                        AsioDiagnosticLog.Line($"[VideoProbe] PTS REGRESSION #{regressions} at frame {frames}: pts={frame.Pts.TotalSeconds:F4}s < prev={prevPts.TotalSeconds:F4}s (gap={gapMs:F2}ms)");
                }
                else
                {
                    if (gapMs < minGapMs) minGapMs = gapMs;
                    if (gapMs > maxGapMs) maxGapMs = gapMs;
                }
            }
            prevPts = frame.Pts;
            frames++;
        }
        sw.Stop();

        // With zero elapsed time, the rate is reported as 0 instead of dividing by zero.
        var decodeRate = sw.Elapsed.TotalSeconds > 0 ? frames / sw.Elapsed.TotalSeconds : 0;
        // The gap sentinels print as 0 when no gap was recorded, as with zero or one frames or
        // only regressions.
        AsioDiagnosticLog.Line(
            $"[VideoProbe] DONE frames={frames} regressions={regressions} "
            + $"firstPts={firstPts.TotalSeconds:F3}s lastPts={prevPts.TotalSeconds:F3}s "
            + $"gapMs[min={(minGapMs == double.MaxValue ? 0 : minGapMs):F2} max={(maxGapMs == double.MinValue ? 0 : maxGapMs):F2}] "
            + $"decodeWall={sw.Elapsed.TotalSeconds:F2}s decodeRate={decodeRate:F1}fps");
        AsioDiagnosticLog.Line(regressions == 0
            ? "[VideoProbe] RESULT: PTS strictly monotonic — decode pipeline OK"
            : $"[VideoProbe] RESULT: {regressions} PTS regression(s) — investigate before building presenter");
    }
}
