using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// Derives the player status bar's CONTAINER field from what libavformat actually
/// demuxed, rather than the bare file extension. An unrecognized demuxer returns
/// null so the caller keeps its extension-derived fallback.
/// </summary>
public static class ContainerFormat
{
    // The single libavformat demuxer for every ISO base-media container
    // (mp4/m4a/mov/3gp/3g2/mj2), so it names the family, not the concrete container.
    private const string DemuxerNameIsoBmff = "mov,mp4,m4a,3gp,3g2,mj2";
    /// <summary>
    /// Compared by reference-equal string in DescribeIsoBmff, so the extension table's "M4A"
    /// entries must keep this exact spelling to get the inner-codec suffix.
    /// </summary>
    private const string DisplayNameM4a = "M4A";

    // The plain MP4 brand name covering every ISO base-media extension with no dedicated display
    // name, resolved through IsoBmffExtensionToName's fallback.
    private const string DisplayNameDefaultIsoBmff = "MP4";

    /// <summary>
    /// Shared with ContainerImpliedCodec so WAV and AIFF compare against the same spelling callers
    /// use for PCM.
    /// </summary>
    internal const string PcmCodecDisplayName = "PCM";

    // libavformat's demuxer id (AVFormatContext.iformat->name) → display name.
    // ISO BMFF containers (mp4, m4a, mov, 3gp) resolve via the ISO BMFF path instead.
    private static readonly Dictionary<string, string> DemuxerToDisplayName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wav"] = "WAV",
        ["flac"] = "FLAC",
        ["mp3"] = "MP3",
        ["ogg"] = "OGG",
        ["opus"] = "Opus",
        ["aiff"] = "AIFF",
        ["dsf"] = "DSF",
        ["dff"] = "DFF",
        ["matroska,webm"] = "MKV",
        ["asf"] = "WMA",
        ["aac"] = "AAC",
        ["ac3"] = "AC3",
        ["wv"] = "WavPack",
        ["tta"] = "TTA",
        ["ape"] = "APE",
    };

    // File extension → display name for the shared ISO BMFF demuxer, where the brand matters.
    private static readonly Dictionary<string, string> IsoBmffExtensionToName = new(StringComparer.OrdinalIgnoreCase)
    {
        [".m4a"] = "M4A",
        [".m4b"] = "M4A",
        [".mp4"] = "MP4",
        [".m4v"] = "MP4",
        [".mov"] = "MOV",
        [".3gp"] = "3GP",
        [".3g2"] = "3G2",
    };

    // Inner codec of an M4A stream; anything not named here leaves the plain container name.
    private static readonly Dictionary<AVCodecID, string> M4aInnerCodecName = new()
    {
        [AVCodecID.AV_CODEC_ID_ALAC] = "ALAC",
        [AVCodecID.AV_CODEC_ID_AAC] = "AAC",
    };

    // The codec each container necessarily carries.
    private static readonly Dictionary<string, string> ContainerImpliedCodec = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WAV"] = PcmCodecDisplayName,
        ["AIFF"] = PcmCodecDisplayName,
        ["FLAC"] = "FLAC",
        ["MP3"] = "MP3",
        ["AAC"] = "AAC",
        ["AC3"] = "AC3",
        ["OGG"] = "VORBIS",
        ["Opus"] = "OPUS",
        ["WavPack"] = "WAVPACK",
        ["TTA"] = "TTA",
        ["APE"] = "APE",
    };

    /// <summary>
    /// True when <paramref name="container"/> bears a fixed codec and that codec is
    /// <paramref name="codecName"/>.
    /// </summary>
    public static bool ContainerImpliesCodec(string? container, string? codecName)
        => !string.IsNullOrEmpty(container) && !string.IsNullOrEmpty(codecName)
           && ContainerImpliedCodec.TryGetValue(container, out var implied)
           && string.Equals(implied, codecName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The CONTAINER display name for the demuxed streams, or null to keep the fallback.</summary>
    public static unsafe string? Describe(AVFormatContext* formatCtx, AVCodecContext* codecCtx)
    {
        // A context without an input format cannot name its demuxer; null keeps the caller's
        // extension-derived fallback.
        if (formatCtx == null || formatCtx->iformat == null) return null;
        var demuxerName = Marshal.PtrToStringAnsi((nint)formatCtx->iformat->name);
        if (string.IsNullOrEmpty(demuxerName)) return null;

        // Every ISO base-media file reports this one combined demuxer name, so only the file
        // extension can tell M4A, MOV or 3GP apart.
        if (string.Equals(demuxerName, DemuxerNameIsoBmff, StringComparison.OrdinalIgnoreCase))
            return DescribeIsoBmff(formatCtx, codecCtx);

        // Demuxers absent from the table return null rather than a guess, leaving the fallback in
        // place.
        return DemuxerToDisplayName.TryGetValue(demuxerName, out var name) ? name : null;
    }

    private static unsafe string? DescribeIsoBmff(AVFormatContext* formatCtx, AVCodecContext* codecCtx)
    {
        // A null url yields an empty extension, which misses the table and lands on the MP4
        // default.
        var ext = Path.GetExtension(Marshal.PtrToStringUTF8((nint)formatCtx->url) ?? string.Empty);
        var container = IsoBmffExtensionToName.TryGetValue(ext, out var name) ? name : DisplayNameDefaultIsoBmff;
        // Only M4A gets an inner codec suffix, e.g. "M4A (ALAC)"; other codecs, or a null codec
        // context, leave plain "M4A".
        if (container == DisplayNameM4a && codecCtx != null && M4aInnerCodecName.TryGetValue(codecCtx->codec_id, out var inner))
            return $"{DisplayNameM4a} ({inner})";
        return container;
    }
}
