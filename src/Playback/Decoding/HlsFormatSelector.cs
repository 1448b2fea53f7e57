using System.Text.Json;

namespace GuitarVideoBuilder2.Playback.Decoding;

// Picks the best HLS format from a yt-dlp info.json `formats[]` array. Split out as a pure
// function of parsed JSON so it's unit-testable without spawning yt-dlp.
//
// Selection rules, each picking the highest-bitrate (tbr) match:
//   1. HLS URL with both video + audio codecs present AND height ≤ maxHeight AND no
//      language tag. Preferred — single stream to decode, no audio-sync work needed.
//   2. HLS URL with both codecs and height ≤ maxHeight, any language.
//   3. DASH video-only (mp4) at ≤ maxHeight + DASH audio-only (m4a).
//   4. DASH video-only (any ext) at ≤ maxHeight + DASH audio-only (any ext).
//   5. Progressive (https) stream with both codecs at ≤ maxHeight.
//
// If a rule yields no match, the next rule tries. Only when all miss is null returned.
internal static class HlsFormatSelector
{
    private const int MaxHeightDefault = 1080;
    private const string HlsProtocolMarker = "m3u8";
    private const string HttpsProtocol = "https";
    private const string ExtMp4 = "mp4";
    private const string ExtM4a = "m4a";
    private const string CodecNone = "none";

    // One entry of a yt-dlp `formats` JSON array. Missing string fields are normalized to
    // empty-string (codecs to "none") so the rule predicates can use simple equality.
    private readonly record struct FormatEntry(
        string Url,
        string Protocol,
        string Ext,
        string VCodec,
        string ACodec,
        int? Height,
        double? Tbr,
        string? Language);

    // Result: video + optional audio. `AudioUrl = null` indicates the source is muxed
    // (audio and video in a single stream).
    public readonly record struct SelectionResult(string VideoUrl, string? AudioUrl);

    /// <summary>
    /// Returns null when every rule misses, including when formats is not a JSON array. A maxHeight
    /// below every entry's height leaves only rules that never match.
    /// </summary>
    public static SelectionResult? Select(JsonElement formats, int maxHeight = MaxHeightDefault)
    {
        var entries = ParseFormats(formats);

        // Rule 1: HLS muxed, height-capped, no language variant.
        var h1 = entries
            .Where(f => IsHlsMuxedWithinHeight(f, maxHeight) && f.Language is null)
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        // FormatEntry is a struct, so FirstOrDefault on an empty match yields default with a null
        // Url; the null check is how "no match" is detected.
        if (h1.Url is not null)
            return new SelectionResult(h1.Url, null);

        // Rule 2: HLS muxed, height-capped, any language.
        var h2 = entries
            .Where(f => IsHlsMuxedWithinHeight(f, maxHeight))
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        if (h2.Url is not null)
            return new SelectionResult(h2.Url, null);

        // Rule 3: DASH video (mp4) + DASH audio (m4a), height-capped.
        var d3v = entries
            .Where(f => IsDashVideoWithinHeight(f, maxHeight) && f.Ext == ExtMp4)
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        // Rules 3 and 4 need both halves; a video match with no audio match (or the reverse) falls
        // through to the next rule rather than returning video alone.
        var d3a = entries
            .Where(f => IsDashAudio(f) && f.Ext == ExtM4a)
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        if (d3v.Url is not null && d3a.Url is not null)
            return new SelectionResult(d3v.Url, d3a.Url);

        // Rule 4: DASH video (any ext, vcodec != none), DASH audio (any), height-capped.
        var d4v = entries
            .Where(f => IsDashVideoWithinHeight(f, maxHeight))
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        var d4a = entries
            .Where(IsDashAudio)
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        if (d4v.Url is not null && d4a.Url is not null)
            return new SelectionResult(d4v.Url, d4a.Url);

        // Rule 5: progressive muxed (https), height-capped — last resort.
        var h5 = entries
            .Where(f => IsProgressiveMuxedWithinHeight(f, maxHeight))
            .OrderByDescending(f => f.Tbr ?? 0)
            .FirstOrDefault();
        if (h5.Url is not null)
            return new SelectionResult(h5.Url, null);

        return null;
    }

    /// <summary>
    /// Contains rather than equality, so any protocol string holding the HLS marker counts. Entries
    /// with no height are excluded, since a missing height cannot be shown to be under the cap.
    /// </summary>
    private static bool IsHlsMuxedWithinHeight(FormatEntry f, int maxHeight) =>
        !string.IsNullOrEmpty(f.Url)
        && f.Protocol.Contains(HlsProtocolMarker)
        && f.VCodec != CodecNone
        && f.ACodec != CodecNone
        && f.Height is { } h && h <= maxHeight;

    /// <summary>
    /// The exact "https" protocol match keeps HLS entries out of the DASH rules. An entry missing
    /// acodec is normalised to "none" and so qualifies as video-only.
    /// </summary>
    private static bool IsDashVideoWithinHeight(FormatEntry f, int maxHeight) =>
        !string.IsNullOrEmpty(f.Url)
        && f.Protocol == HttpsProtocol
        && f.VCodec != CodecNone
        && f.ACodec == CodecNone
        && f.Height is { } h && h <= maxHeight;

    /// <summary>
    /// No height check: audio-only entries usually carry no height, and the cap applies to video
    /// only.
    /// </summary>
    private static bool IsDashAudio(FormatEntry f) =>
        !string.IsNullOrEmpty(f.Url) && f.Protocol == HttpsProtocol && f.VCodec == CodecNone && f.ACodec != CodecNone;

    /// <summary>
    /// Same predicate as the DASH video one except acodec must be present; it runs last so separate
    /// video and audio streams are preferred over a progressive stream.
    /// </summary>
    private static bool IsProgressiveMuxedWithinHeight(FormatEntry f, int maxHeight) =>
        !string.IsNullOrEmpty(f.Url)
        && f.Protocol == HttpsProtocol
        && f.VCodec != CodecNone
        && f.ACodec != CodecNone
        && f.Height is { } h && h <= maxHeight;

    private static List<FormatEntry> ParseFormats(JsonElement formats)
    {
        var result = new List<FormatEntry>();
        // Any non-array input (null, object, undefined) gives an empty list, which makes Select
        // return null.
        if (formats.ValueKind != JsonValueKind.Array) return result;
        foreach (var f in formats.EnumerateArray())
        {
            result.Add(new FormatEntry(
                Url: YtdlpJsonHelper.ReadString(f, "url") ?? "",
                Protocol: YtdlpJsonHelper.ReadString(f, "protocol") ?? "",
                Ext: YtdlpJsonHelper.ReadString(f, "ext") ?? "",
                VCodec: YtdlpJsonHelper.ReadString(f, "vcodec") ?? CodecNone,
                ACodec: YtdlpJsonHelper.ReadString(f, "acodec") ?? CodecNone,
                Height: YtdlpJsonHelper.ReadInt(f, "height"),
                Tbr: YtdlpJsonHelper.ReadDouble(f, "tbr"),
                Language: YtdlpJsonHelper.ReadString(f, "language")));
        }
        return result;
    }
}
