using System;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback.Output;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;

namespace GuitarVideoBuilder2.Playback.Decoding;

/// <summary>
/// Opening half of the video decoder: input, stream choice, D3D11VA set-up, and the download of
/// GPU frames for renderers that cannot use them directly.
/// </summary>
public sealed unsafe partial class FFmpegVideoDecoder
{
    /// <summary>
    /// Opens the best video stream of <paramref name="path"/> and starts the packet producer.
    /// Anything opened before a failure is freed here, because the caller never gets the instance
    /// to dispose.
    /// </summary>
    /// <param name="sharedDevice">The renderer's device. Decoding on it lets the renderer use the
    /// decoded textures as they are (zero copy); null decodes on a device of our own and copies
    /// each frame to system memory.</param>
    /// <exception cref="NoVideoStreamException">The input has no video stream, or only cover
    /// art.</exception>
    private FFmpegVideoDecoder(string path, ID3D11Device? sharedDevice)
    {
        _ioWatchdog = new FFmpegIoWatchdog();
        _sharedDevice = sharedDevice;
        _isNetworkSource = FFmpegInitializer.IsNetworkSource(path);
        try
        {
            _formatCtx = FFmpegInitializer.OpenInput(path, _ioWatchdog);

            AVCodec* codec = null;
            int streamIndex = ffmpeg.av_find_best_stream(
                _formatCtx, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
            if (streamIndex == ffmpeg.AVERROR_STREAM_NOT_FOUND)
                throw new NoVideoStreamException($"'{path}' has no video stream.");
            if (streamIndex < 0)
                throw new InvalidOperationException($"No decodable video stream in '{path}': {FormatError(streamIndex)}");
            AVStream* stream = _formatCtx->streams[streamIndex];
            // Cover art is shown from the audio decoder's CoverArtBytes; as a one-picture stream it
            // has nothing to play.
            if ((stream->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0)
                throw new NoVideoStreamException($"'{path}' has only cover art, no video stream.");
            _videoStreamIndex = streamIndex;

            _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecCtx == null)
                throw new InvalidOperationException("avcodec_alloc_context3 failed.");
            int rc = ffmpeg.avcodec_parameters_to_context(_codecCtx, stream->codecpar);
            if (rc < 0)
                throw new InvalidOperationException($"avcodec_parameters_to_context failed: {FormatError(rc)}");
            // Lets the decoder work out best_effort_timestamp in stream time-base units.
            _codecCtx->pkt_timebase = stream->time_base;

            // D3D11VA only for codecs whose decoder offers it through a device context; the rest
            // decode in software.
            for (int i = 0; ; i++)
            {
                AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(codec, i);
                if (config == null)
                    break;
                if (config->device_type != AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA
                    || (config->methods & HwConfigMethodHwDeviceCtx) == 0)
                    continue;

                if (sharedDevice != null)
                {
                    _hwDeviceCtx = CreateSharedDeviceCtx(sharedDevice);
                    _zeroCopy = _hwDeviceCtx != null;
                }
                // A device of our own still takes the decode off the CPU, at the price of a copy.
                if (_hwDeviceCtx == null)
                    _hwDeviceCtx = CreateOwnDeviceCtx();
                if (_hwDeviceCtx != null)
                {
                    _hwPixelFormat = config->pix_fmt;
                    // The codec context owns and frees the reference it is given.
                    _codecCtx->hw_device_ctx = ffmpeg.av_buffer_ref(_hwDeviceCtx);
                    // Kept in a field: native code holds only the function pointer.
                    _getFormatCallback = ChooseHwPixelFormat;
                    _codecCtx->get_format = new AVCodecContext_get_format_func
                    {
                        Pointer = Marshal.GetFunctionPointerForDelegate(_getFormatCallback),
                    };
                    _hwEnabled = true;
                }
                break;
            }
            // libavcodec decodes on one thread unless told otherwise; 0 lets it use all cores,
            // which a software-decoded HD stream needs to keep up.
            if (!_hwEnabled)
                _codecCtx->thread_count = 0;

            rc = ffmpeg.avcodec_open2(_codecCtx, codec, null);
            if (rc < 0)
                throw new InvalidOperationException($"avcodec_open2 failed: {FormatError(rc)}");

            _packet = ffmpeg.av_packet_alloc();
            _frame = ffmpeg.av_frame_alloc();
            _swFrame = ffmpeg.av_frame_alloc();
            if (_packet == null || _frame == null || _swFrame == null)
                throw new InvalidOperationException("av_packet_alloc / av_frame_alloc failed.");

            // The average rate is what the frame interval stands for; r_frame_rate only fills in
            // when the container gives no average.
            AVRational frameRate = stream->avg_frame_rate;
            if (frameRate.num <= 0 || frameRate.den <= 0)
                frameRate = stream->r_frame_rate;
            double avgFrameRate = frameRate.num > 0 && frameRate.den > 0 ? ffmpeg.av_q2d(frameRate) : 0;
            // Unknown (0) stays unknown: VideoFormat treats it as square pixels.
            AVRational sar = ffmpeg.av_guess_sample_aspect_ratio(_formatCtx, stream, null);
            Format = new VideoFormat(
                _codecCtx->width,
                _codecCtx->height,
                _codecCtx->pix_fmt,
                avgFrameRate,
                FormatVideoCodecName(ffmpeg.avcodec_get_name(_codecCtx->codec_id)),
                sar.num,
                sar.den,
                ContainerFormat.Describe(_formatCtx, _codecCtx),
                ExtractDisplayRotation(stream->codecpar));
            _frameInterval = Format.FrameInterval > TimeSpan.Zero
                ? Format.FrameInterval
                : VideoFormat.DefaultFrameInterval;

            _streamTimeBase = stream->time_base;
            // Frame times count from the start of the whole file, as the audio decoder's Position,
            // the In/Out marks and ffmpeg's -ss do, so a video stream that starts after the audio
            // stays in step with it.
            if (_formatCtx->start_time != ffmpeg.AV_NOPTS_VALUE)
                _streamStartPts = ffmpeg.av_rescale_q(_formatCtx->start_time,
                    new AVRational { num = 1, den = ffmpeg.AV_TIME_BASE }, _streamTimeBase);
            else
                _streamStartPts = stream->start_time != ffmpeg.AV_NOPTS_VALUE ? stream->start_time : 0;
            if (stream->duration > 0)
                Duration = TimeSpan.FromSeconds(stream->duration * Av2d(_streamTimeBase));
            else if (_formatCtx->duration > 0)
                Duration = TimeSpan.FromSeconds(_formatCtx->duration / (double)ffmpeg.AV_TIME_BASE);
            // A live stream reports no duration and has nothing to seek to.
            CanSeek = Duration > TimeSpan.Zero;
            Chapters = ReadChapters(_formatCtx);

            AsioDiagnosticLog.Line(
                $"[VideoDecode] Opened codec={Format.CodecName} {Format.Width}x{Format.Height} " +
                $"pixfmt={ffmpeg.av_get_pix_fmt_name(Format.PixelFormat)} fps={avgFrameRate:F3} " +
                $"sar={sar.num}:{sar.den} rotation={Format.Rotation} container={Format.SourceContainerName ?? "?"} " +
                $"duration={Duration.TotalSeconds:F3}s stream={_videoStreamIndex} " +
                $"hw={(_hwEnabled ? ffmpeg.av_get_pix_fmt_name(_hwPixelFormat) : "none")} " +
                $"sharedDevice={_sharedDevice != null} zeroCopy={_zeroCopy} network={_isNetworkSource}");

            StartPacketProducer();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// get_format callback. Takes the D3D11 surface format when the decoder offers it; when it
    /// does not (a profile the GPU cannot decode), FFmpeg's default picks a software format so the
    /// stream still plays.
    /// </summary>
    private AVPixelFormat ChooseHwPixelFormat(AVCodecContext* codecCtx, AVPixelFormat* formats)
    {
        for (AVPixelFormat* p = formats; *p != AVPixelFormat.AV_PIX_FMT_NONE; p++)
        {
            if (*p == _hwPixelFormat)
                return *p;
        }
        AsioDiagnosticLog.Line(
            $"[VideoDecode] get_format: {ffmpeg.av_get_pix_fmt_name(_hwPixelFormat)} not offered; SW decode");
        return ffmpeg.avcodec_default_get_format(codecCtx, formats);
    }

    /// <summary>
    /// Brings a GPU frame into system memory for renderers that upload pixels themselves.
    /// The copy lands in <see cref="_swFrame"/>, which stays valid until the next call; callers
    /// clone it before then.
    /// </summary>
    /// <returns><paramref name="frame"/> itself when it is already in system memory, the copy
    /// when it was a GPU frame, or null when the copy failed.</returns>
    private AVFrame* TransferIfHw(AVFrame* frame)
    {
        if (!_hwEnabled || frame->format != (int)_hwPixelFormat)
            return frame;

        // The previous copy is released first; a clone of it keeps its own reference.
        ffmpeg.av_frame_unref(_swFrame);
        int rc = ffmpeg.av_hwframe_transfer_data(_swFrame, frame, 0);
        // The transfer copies pixels only; pts and best_effort_timestamp, which the frame readers
        // and the seek park use, come with the properties.
        if (rc >= 0)
            rc = ffmpeg.av_frame_copy_props(_swFrame, frame);
        if (rc < 0)
        {
            AsioDiagnosticLog.Line($"[VideoDecode] GPU frame download failed: {FormatError(rc)}; frame dropped");
            ffmpeg.av_frame_unref(_swFrame);
            return null;
        }
        return _swFrame;
    }
}
