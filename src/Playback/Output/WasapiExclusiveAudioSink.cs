using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// WASAPI exclusive mode: the device plays the file's own rate with no Windows mixer in between.
/// When exclusive mode can't be had (the preflight refuses the format, or another program holds
/// the device at Initialize) it plays shared instead and says so through
/// <see cref="FellBackToShared"/>, rather than failing the open.
/// </summary>
public sealed class WasapiExclusiveAudioSink : WasapiAudioSink
{
    /// <summary>
    /// Covers a cold worker start (process launch and COM) on a busy machine. A hung worker costs
    /// this once; the pool kills it and the check runs in process.
    /// </summary>
    private const int PreflightTimeoutMs = 3000;

    private AudioFormat? _preflightFormat;
    private string? _preflightRefusal;

    public WasapiExclusiveAudioSink(string? deviceId) : base(deviceId, "WasapiExclusive")
    {
    }

    /// <summary>True while the current file plays shared because exclusive mode was not had.</summary>
    public bool FellBackToShared { get; private set; }

    /// <summary>The file's own rate: playing it unresampled is the point of exclusive mode.</summary>
    public override int ResolvePlaybackRate(int sourceRate) => sourceRate;

    /// <summary>
    /// Asks the ExclusivePreflight worker, which a misbehaving driver can only take down by itself;
    /// in process when the worker is not found or fails. Initialize uses the answer for this format.
    /// </summary>
    public void PreheatPreflight(AudioFormat format)
    {
        string answer = AskWorker(format)
            ?? ExclusiveFormatCheck.Answer(format.SampleRate, format.Channels, format.BitsPerSample, DeviceId);
        _preflightFormat = format;
        _preflightRefusal = answer == ExclusiveFormatCheck.Accepted ? null : answer;
        AsioDiagnosticLog.Line($"[WasapiExclusive] preflight {format.SampleRate}Hz/{format.Channels}ch/{format.BitsPerSample}bit -> {answer}");
    }

    /// <summary>Null when there is no worker or it gave no well-formed answer.</summary>
    private string? AskWorker(AudioFormat format)
    {
        string? exe = WarmPreflightPool.LocateExe();
        if (exe == null)
            return null;
        try
        {
            string answer = WarmPreflightPool.RunRequest(
                format.SampleRate, format.Channels, format.BitsPerSample, DeviceId, exe, PreflightTimeoutMs);
            if (answer == ExclusiveFormatCheck.Accepted || answer.StartsWith(ExclusiveFormatCheck.Refused, StringComparison.Ordinal))
                return answer;
            AsioDiagnosticLog.Line($"[WasapiExclusive] preflight worker answered '{answer}' — checking in process");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[WasapiExclusive] preflight worker failed ({ex.Message}) — checking in process");
        }
        return null;
    }

    /// <summary>
    /// Exclusive unless the preflight refused this very format; a failing exclusive open
    /// (AUDCLNT_E_DEVICE_IN_USE and the like) falls back to shared as well.
    /// </summary>
    private protected override WasapiOut OpenOutput(IWaveProvider feed, AudioFormat format)
    {
        string? refusal = format == _preflightFormat ? _preflightRefusal : null;
        if (refusal == null)
        {
            try
            {
                FellBackToShared = false;
                return Open(feed, AudioClientShareMode.Exclusive);
            }
            catch (Exception ex)
            {
                refusal = $"{ex.GetType().Name}: {ex.Message}";
            }
        }

        AsioDiagnosticLog.Line($"[WasapiExclusive] exclusive mode unavailable ({refusal}) — playing shared");
        FellBackToShared = true;
        return Open(feed, AudioClientShareMode.Shared);
    }
}
