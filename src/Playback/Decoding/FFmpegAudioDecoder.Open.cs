using System;
using System.Diagnostics.CodeAnalysis;
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback.Output;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Opening half of the audio decoder: everything the decode, seek and read paths take as given
/// is set up here, once, before the producer threads start.
/// </summary>
public sealed partial class FFmpegAudioDecoder
{
    /// <summary>
    /// Opens <paramref name="path"/>, sets up decoder and resampler and starts the producers.
    /// Every native object is stored in its field as soon as it exists, so when a later step
    /// throws, the constructor's Dispose frees it.
    /// </summary>
    /// <param name="rateResolver">Maps the source rate to the rate the output device will run
    /// at; null keeps the source rate.</param>
    /// <param name="requiredChannels">Channel count the output device needs; null keeps the
    /// source's.</param>
    [MemberNotNull(nameof(Format))]
    private unsafe void Open(string path, Func<int, int>? rateResolver, int? requiredChannels)
    {
        _isNetworkSource = FFmpegInitializer.IsNetworkSource(path);

        _formatCtx = FFmpegInitializer.OpenInput(path, _ioWatchdog);

        AVCodec* codec = null;
        _audioStreamIndex = ffmpeg.av_find_best_stream(
            _formatCtx, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &codec, 0);
        if (_audioStreamIndex < 0)
            throw new InvalidOperationException($"No decodable audio stream in '{path}': {FormatError(_audioStreamIndex)}");
        AVStream* stream = _formatCtx->streams[_audioStreamIndex];

        _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecCtx == null)
            throw new InvalidOperationException("avcodec_alloc_context3 failed.");
        int rc = ffmpeg.avcodec_parameters_to_context(_codecCtx, stream->codecpar);
        if (rc < 0)
            throw new InvalidOperationException($"avcodec_parameters_to_context failed: {FormatError(rc)}");
        // Lets the decoder work out best_effort_timestamp, which the seek drain compares in stream
        // time-base units.
        _codecCtx->pkt_timebase = stream->time_base;
        rc = ffmpeg.avcodec_open2(_codecCtx, codec, null);
        if (rc < 0)
            throw new InvalidOperationException($"avcodec_open2 failed: {FormatError(rc)}");
        _frame = ffmpeg.av_frame_alloc();
        if (_frame == null)
            throw new InvalidOperationException("av_frame_alloc failed.");

        // The decoder's own rate, not the container's: swr is fed decoded frames, and DSD decoders
        // report their byte-paced PCM rate here.
        _sourceRate = _codecCtx->sample_rate;
        _outputRate = rateResolver?.Invoke(_sourceRate) ?? _sourceRate;
        int sourceChannels = _codecCtx->ch_layout.nb_channels;
        int outputChannels = requiredChannels ?? sourceChannels;
        var (outputSampleFormat, outputSampleType) = ChooseOutputSampleFormat(_codecCtx);

        // With an unchanged channel count the source layout is kept, so swr does not remix a
        // layout such as 5.1(side) into the default 5.1; otherwise the default layout for the
        // count is the target.
        AVChannelLayout defaultOutputLayout;
        AVChannelLayout* outputLayout = &_codecCtx->ch_layout;
        if (outputChannels != sourceChannels)
        {
            ffmpeg.av_channel_layout_default(&defaultOutputLayout, outputChannels);
            outputLayout = &defaultOutputLayout;
        }
        SwrContext* swrCtx = null;
        // On failure swr_alloc_set_opts2 frees the context and nulls the local.
        rc = ffmpeg.swr_alloc_set_opts2(&swrCtx,
            outputLayout, outputSampleFormat, _outputRate,
            &_codecCtx->ch_layout, _codecCtx->sample_fmt, _sourceRate,
            0, null);
        if (rc < 0)
            throw new InvalidOperationException($"swr_alloc_set_opts2 failed: {FormatError(rc)}");
        _swrCtx = swrCtx;
        rc = ffmpeg.swr_init(_swrCtx);
        if (rc < 0)
            throw new InvalidOperationException($"swr_init failed: {FormatError(rc)}");

        var (sourceBits, sourceIsFloat) = DescribeSourceBitDepth(_codecCtx);
        int sourceRateForFormat = _sourceRate;
        int dsdMultiplier = DsdSourceFormat.DetectMultiplier(_codecCtx->codec_id, _sourceRate);
        if (dsdMultiplier > 0)
        {
            // The decoder turns DSD into float PCM at an eighth of the bit rate; the file itself
            // is 1-bit at the full DSD rate, and that is what the status bar should show.
            sourceRateForFormat = DsdSourceFormat.RawBitRate(dsdMultiplier);
            sourceBits = 1;
            sourceIsFloat = false;
        }
        Format = new AudioFormat(_outputRate, outputChannels, outputSampleType,
                                 sourceRateForFormat, sourceBits, sourceIsFloat);

        _streamTimeBase = stream->time_base;
        _streamStartPts = stream->start_time != ffmpeg.AV_NOPTS_VALUE ? stream->start_time : 0;
        // Position 0 is the start of the whole file (the earliest stream), so seek targets are
        // offset by the format start, not by this stream's start.
        _formatStartPtsInStreamTb = _formatCtx->start_time != ffmpeg.AV_NOPTS_VALUE
            ? ffmpeg.av_rescale_q(_formatCtx->start_time,
                                  new AVRational { num = 1, den = ffmpeg.AV_TIME_BASE },
                                  _streamTimeBase)
            : _streamStartPts;

        // Audio that starts after the file's start (after the video, say) is preceded by that
        // much silence, in whole frames, so Position stays on the file's timeline.
        long leadingSilenceFrames = ffmpeg.av_rescale_q(
            _streamStartPts - _formatStartPtsInStreamTb, _streamTimeBase,
            new AVRational { num = 1, den = _outputRate });
        _leadingSilenceTotalBytes = Math.Max(0L, leadingSilenceFrames) * Format.BlockAlign;
        _leadingSilenceBytes = _leadingSilenceTotalBytes;

        // In a file with video, seeking on the video stream uses its keyframe index (Matroska
        // cues, for instance, often index only video); Seek then drains audio up to the target.
        // Cover art is a still picture, not a stream to seek on.
        int videoIndex = ffmpeg.av_find_best_stream(
            _formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, _audioStreamIndex, null, 0);
        if (videoIndex >= 0
            && (_formatCtx->streams[videoIndex]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
        {
            _seekAnchorStreamIndex = videoIndex;
            _seekAnchorTimeBase = _formatCtx->streams[videoIndex]->time_base;
        }

        // The format duration spans from the format start, the same origin as Position.
        if (_formatCtx->duration > 0)
            Duration = TimeSpan.FromSeconds(_formatCtx->duration / (double)ffmpeg.AV_TIME_BASE);
        else if (stream->duration > 0)
            Duration = TimeSpan.FromSeconds(stream->duration * ffmpeg.av_q2d(_streamTimeBase));
        // A live stream reports no duration and has nothing to seek to.
        CanSeek = Duration > TimeSpan.Zero;

        for (uint i = 0; i < _formatCtx->nb_streams; i++)
        {
            AVStream* candidate = _formatCtx->streams[i];
            if ((candidate->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0
                || candidate->attached_pic.size <= 0)
                continue;
            CoverArtBytes = new ReadOnlySpan<byte>(candidate->attached_pic.data,
                                                   candidate->attached_pic.size).ToArray();
            break;
        }

        // Enough whole chunks to cover the prefetch time budget at the output byte rate, with a
        // floor for low-rate sources. Computed in long: DSD rates overflow int here.
        long budgetBytes = (long)Format.BytesPerSecond * PrefetchBudgetMs / 1000;
        _prefetchCapacityChunks = (int)Math.Max(PrefetchMinCapacityChunks,
            (budgetBytes + PrefetchChunkBytes - 1) / PrefetchChunkBytes);

        AsioDiagnosticLog.Line(
            $"[AudioDecode] Opened codec={DescribeSourceCodecName(_codecCtx) ?? "?"} lossy={IsLossyCodec(_codecCtx)} " +
            $"source={_sourceRate}Hz/{sourceChannels}ch/{ffmpeg.av_get_sample_fmt_name(_codecCtx->sample_fmt)} dsd={dsdMultiplier} " +
            $"output={_outputRate}Hz/{outputChannels}ch/{outputSampleType} duration={Duration.TotalSeconds:F3}s " +
            $"stream={_audioStreamIndex} anchor={_seekAnchorStreamIndex} leadingSilence={_leadingSilenceTotalBytes}B " +
            $"prefetch={_prefetchCapacityChunks} chunks network={_isNetworkSource}");

        StartPacketProducer();
        StartProducer();
    }
}
