/*
 * Plays an IAudioSource through an ASIO driver using NAudio's AsioOut. The source is wrapped in a
 * nested IWaveProvider that can emit silence or real audio. PrepareAsync and PreSetRateAsync open
 * the driver on STA background threads and set its rate before Initialize wires the provider in.
 * StartAsync plays silence until driver callbacks are stable and any DAC margin has passed; Start
 * then switches the provider to real audio. A hooked asioMessage callback turns driver reset
 * requests into a rebuild on a worker thread, serialized with DisposeOutput and the Play calls
 * through _resetLock. Reflection into AsioOut's private driver object supplies the rate reads, the
 * rate pre-set, the capability dump and the message hook.
 */
using NAudio.Wave;
using NAudio.Wave.Asio;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using GuitarVideoBuilder2.Configuration;
using GuitarVideoBuilder2.Playback;
using System.Threading;
using System.Reflection;

namespace GuitarVideoBuilder2.Playback.Output;

/// <summary>
/// PlaybackMode, ResampleOutputSampleRate and PostResetDacMarginMs are static, so one change
/// affects every instance at its next call. _activeMode and _activeResampleRate record what the
/// current output was built with, which lets RequiresReinitForCurrentSettings detect drift.
/// </summary>
public sealed class AsioAudioSink : IAudioSink, IDisposable
{
    // Fast-path: cache the private `driver` field once.
    private static readonly FieldInfo? AsioOutDriverField =
        typeof(AsioOut)
            .GetField("driver", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// ResolveDriverRate scans these two families when the desired rate is unsupported; a rate
    /// divisible by 11025 selects this 44.1 kHz family.
    /// </summary>
    private static readonly int[] StandardRates441 = { 44100, 88200, 176400, 352800, 705600 };
    private static readonly int[] StandardRates48 = { 48000, 96000, 192000, 384000, 768000 };
    /// <summary>
    /// Total budget, measured from Play, that StartAsync allows for first reaching stability and
    /// also for regaining it after a regression.
    /// </summary>
    private static readonly TimeSpan PreRollTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Minimum wait after stability before the flip time, used whenever no DAC margin applies or
    /// the margin would end sooner.
    /// </summary>
    private static readonly TimeSpan PostStabilityCushion = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Ten consecutive callbacks, each within the provider's stall threshold of the previous one,
    /// count as stable.
    /// </summary>
    private const int PreRollRequiredStableReads = 10;
    private const int PreRollPollIntervalMs = 20;
    /// <summary>
    /// After a reset, if stability took at least this long, ComputeTargetFlipAt treats the DAC as
    /// already warm and uses only the cushion.
    /// </summary>
    private const int DacWarmThresholdMs = 2500;
    /// <summary>
    /// Extra window after stableAt in which StartAsync waits for the provider's interval lock in
    /// the cold-DAC-after-reset case.
    /// </summary>
    private const int LockWaitTimeoutMs = 500;
    /// <summary>
    /// Starting value of PostResetDacMarginMs; PostResetDacMargin clamps whatever is set into 0 to
    /// MaxPostResetDacMarginMs.
    /// </summary>
    private const int DefaultPostResetDacMarginMs = 1200;
    public const int MaxPostResetDacMarginMs = 3000;
    public const int DefaultDacMarginMs = 1200;
    /// <summary>
    /// Multiplier for FramesPerBuffer in the seek-silence guard size, covering both ASIO
    /// half-buffers.
    /// </summary>
    private const int AsioDoubleBufferCount = 2;

    /// <summary>
    /// Read through PostResetDacMargin, which clamps it: 5000 becomes 3000 ms and -10 becomes 0.
    /// </summary>
    public static int PostResetDacMarginMs { get; set; } = DefaultPostResetDacMarginMs;

    /// <summary>
    /// Read at each call by PrepareAsync, PreSetRateAsync, ResolvePlaybackRate, Initialize and
    /// Stop; in Resample mode the driver is kept alive across sources.
    /// </summary>
    public static AsioPlaybackMode PlaybackMode { get; set; } = AsioPlaybackMode.Native;

    /// <summary>
    /// Target rate for Resample mode; ResolveDriverRate may substitute another rate if the driver
    /// rejects this one.
    /// </summary>
    public static int ResampleOutputSampleRate { get; set; } = 48000;

    public static readonly int[] ResampleRateOptions = { 44100, 48000, 88200, 96000, 176400, 192000 };

    private readonly string _driverName;
    /// <summary>
    /// Live output that has been through Init; replaced by Initialize and by PerformFullReset,
    /// cleared by DisposeOutput.
    /// </summary>
    private AsioOut? _output;
    /// <summary>
    /// Driver opened ahead of Initialize by PrepareAsync or PreSetRateAsync; Initialize takes
    /// ownership and nulls this field.
    /// </summary>
    private AsioOut? _pendingOutput;
    /// <summary>
    /// Output that already carries the asioMessage hook, so repeated HookAsioMessages calls on it
    /// do nothing.
    /// </summary>
    private AsioOut? _hookInstalledOn;
    private AudioSourceWaveProvider? _provider;
    private IAudioSource? _source;
    private bool _disposed;
    /// <summary>
    /// 0 or 1, swapped with Interlocked.Exchange so only one reset worker runs at a time.
    /// </summary>
    private int _resetInFlight;
    /// <summary>
    /// Written by the message hook on the driver's thread, read by StartAsync and
    /// ComputeTargetFlipAt; cleared at each Initialize.
    /// </summary>
    private volatile bool _resetObservedSinceInit;
    /// <summary>
    /// True when Initialize only swapped the source; StartAsync then skips the whole pre-roll.
    /// </summary>
    private bool _lastInitWasHotSwap;
    private AsioPlaybackMode _activeMode;
    /// <summary>
    /// Static, shared by all sinks in the process; set after the first completed pre-roll. Until
    /// then ComputeTargetFlipAt applies the DAC margin regardless of resets.
    /// </summary>
    private static bool _dacWarmInProcess;
    /// <summary>
    /// Incremented after each full Initialize, not on a hot-swap, so callers can tell when the
    /// output was rebuilt.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Taken by PerformReset, DisposeOutput and both Play calls, so a rebuild and a teardown or
    /// Play never interleave.
    /// </summary>
    private readonly object _resetLock = new object();
    private int _activeResampleRate = ResampleOutputSampleRate;
    private double _volume = 1.0;

    public event EventHandler? PlaybackStopped;
    public event EventHandler<Exception>? ErrorOccurred;

    /// <summary>
    /// Only stores and logs the name; no driver is opened until PrepareAsync or Initialize.
    /// </summary>
    public AsioAudioSink(string driverName)
    {
        ArgumentException.ThrowIfNullOrEmpty(driverName);
        _driverName = driverName;
        AsioDiagnosticLog.Line("[selection] AsioAudioSink ctor driverName='" + driverName + "'");
        AsioDiagnosticLog.LogDefaultEndpoint("AsioAudioSink.ctor");
    }

    public string DriverName => _driverName;

    public AudioFormat? CurrentFormat => _source?.Format;

    public int? RequiredChannels => 2;

    /// <summary>
    /// Reports the source's original rate and bit depth where known, else the converted ones; a
    /// SourceSampleRate of 0 falls back to SampleRate.
    /// </summary>
    public (int, int, bool)? DeviceFormat
    {
        get
        {
            IAudioSource? source = _source;
            if (source == null)
                return null;
            AudioFormat format = source.Format;
            int bits = format.SourceBitsPerSample > 0 ? format.SourceBitsPerSample : format.BitsPerSample;
            int rate = format.SourceSampleRate > 0 ? format.SourceSampleRate : format.SampleRate;
            return (rate, bits, format.SourceIsFloat);
        }
    }

    public bool IsResampleActive => _activeMode == AsioPlaybackMode.Resample && _output != null;

    /// <summary>
    /// Example: the output was built in Resample mode at 48000 and the setting is now 96000, so
    /// this returns true. In Native mode only a mode change matters.
    /// </summary>
    public bool RequiresReinitForCurrentSettings =>
        _output != null
        && (_activeMode != PlaybackMode
            || (PlaybackMode == AsioPlaybackMode.Resample && _activeResampleRate != ResampleOutputSampleRate));

    /// <summary>
    /// Counts only real decoded bytes the provider handed out, so Pause and silent pre-roll do not
    /// advance it.
    /// </summary>
    public TimeSpan OutputPosition => _provider?.OutputPosition ?? TimeSpan.Zero;

    public TimeSpan OutputLatency
    {
        get
        {
            AsioOut? output = _output;
            AudioSourceWaveProvider? provider = _provider;
            if (output == null || provider == null)
                return TimeSpan.Zero;
            return OutputLatencyProbe.GetAsioLatency(output, provider.WaveFormat.SampleRate);
        }
    }

    public int Generation => Volatile.Read(ref _generation);

    /// <summary>
    /// Read live from the driver's capabilities through reflection; null with no output or when
    /// reflection finds nothing.
    /// </summary>
    public int? DriverOutputSampleRate
    {
        get
        {
            AsioOut? output = _output;
            if (output != null)
                return TryReadDriverSampleRate(output);
            return null;
        }
    }

    public int? DeviceOutputSampleRate => DriverOutputSampleRate;

    /// <summary>
    /// The clamped value is kept in _volume so a provider built by a later Initialize starts with
    /// it.
    /// </summary>
    public double Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0.0, 1.0);
            if (_provider != null)
                _provider.Volume = _volume;
        }
    }

    public static string[] GetDriverNames() => AsioOut.GetDriverNames();

    /// <summary>
    /// Opens the driver before Initialize so its cost overlaps with decoding. In Resample mode a
    /// live output is kept as is. Otherwise the old driver is released first.
    /// </summary>
    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (PlaybackMode == AsioPlaybackMode.Resample && _output != null)
        {
            AsioDiagnosticLog.Line("[Resample hot-swap] PrepareAsync: existing AsioOut alive, skipping create");
            return;
        }

        // DisposeOutput releases both the live output and any pending one, under _resetLock.
        DisposeOutput();
        if (_pendingOutput != null)
        {
            AsioDiagnosticLog.Line("PrepareAsync: pending AsioOut already exists, reusing");
            return;
        }

        int tid = Environment.CurrentManagedThreadId;
        AsioDiagnosticLog.Line($"PrepareAsync: creating AsioOut in background (driver='{_driverName}', tid={tid})");
        var sw = Stopwatch.StartNew();
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so _pendingOutput is written
            // there rather than on the worker thread.
            _pendingOutput = await CreateOutputOffThreadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"PrepareAsync: FAILED after {sw.Elapsed.TotalMilliseconds:F1}ms: {ex.Message}");
            _pendingOutput = null;
            throw;
        }

        AsioDiagnosticLog.Line($"PrepareAsync: AsioOut created in {sw.Elapsed.TotalMilliseconds:F1}ms (parallel with decode)");
        // Hooking now means Initialize's own HookAsioMessages call finds _hookInstalledOn already
        // set and skips.
        HookAsioMessages(_pendingOutput);
    }

    /// <summary>
    /// Constructs AsioOut on a dedicated background STA thread and awaits it through a
    /// TaskCompletionSource. Cancellation only completes the task as cancelled; the worker keeps
    /// running, and the output it produces is then disposed.
    /// </summary>
    private async Task<AsioOut> CreateOutputOffThreadAsync(CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the worker
        // thread or inside the cancellation callback.
        var tcs = new TaskCompletionSource<AsioOut>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                var output = new AsioOut(_driverName);
                // Caller may have cancelled meanwhile; don't leak the driver.
                if (!tcs.TrySetResult(output))
                    output.Dispose();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "AsioCreateWorker"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        // The registration is disposed once the await ends, so a cancellation after completion
        // does nothing.
        using (cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken)))
        {
            return await tcs.Task.ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Sets the driver's sample rate on the pending output before Init by invoking the driver
    /// object's SetSampleRate(double) through reflection on an STA worker. When reflection finds
    /// nothing, it returns quietly and leaves the rate to Init. Cancellation ends only the wait;
    /// the worker still finishes the call.
    /// </summary>
    public async Task PreSetRateAsync(int targetSampleRate, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Resample mode with a live driver and nothing pending: the driver is reused unless its
        // rate differs from the target.
        if (PlaybackMode == AsioPlaybackMode.Resample && _output != null && _pendingOutput == null)
        {
            // Example: driver at 44100 and target 48000 leads to a dispose and an off-thread
            // rebuild below. An unreadable rate (null) also never equals the target, so it
            // rebuilds too.
            int? liveRate = TryReadDriverSampleRate(_output);
            if (liveRate == targetSampleRate)
            {
                AsioDiagnosticLog.Line($"[Resample hot-swap] PreSetRateAsync: skipping (driver already at {liveRate}, target {targetSampleRate})");
                return;
            }

            AsioDiagnosticLog.Line(
                $"[Resample hot-swap] PreSetRateAsync: resample rate changed {liveRate?.ToString() ?? "?"}→{targetSampleRate}, " +
                "rebuilding output so the rate is set before Init (avoids different-rate cold-start silence)");
            DisposeOutput();
            var rebuildSw = Stopwatch.StartNew();
            _pendingOutput = await CreateOutputOffThreadAsync(cancellationToken).ConfigureAwait(true);
            HookAsioMessages(_pendingOutput);
            AsioDiagnosticLog.Line($"[Resample hot-swap] PreSetRateAsync: rebuilt AsioOut off-thread in {rebuildSw.Elapsed.TotalMilliseconds:F1}ms");
        }

        // In Native mode this relies on PrepareAsync having left a pending output.
        if (_pendingOutput == null)
            throw new InvalidOperationException("PreSetRateAsync called without PrepareAsync.");

        int tid = Environment.CurrentManagedThreadId;
        int? currentRate = TryReadDriverSampleRate(_pendingOutput);
        AsioDiagnosticLog.Line($"PreSetRateAsync: target={targetSampleRate}, driver current={currentRate?.ToString() ?? "?"} (tid={tid})");
        // A null current rate is not equal to the target, so the call goes ahead.
        if (currentRate == targetSampleRate)
        {
            AsioDiagnosticLog.Line("PreSetRateAsync: rate already matches, skipping");
            return;
        }

        object? driverExt = AsioOutDriverField?.GetValue(_pendingOutput);
        if (driverExt == null)
        {
            AsioDiagnosticLog.Line("PreSetRateAsync: driverExt not found via reflection — falling back to in-Init SetSampleRate");
            return;
        }

        MethodInfo? setRateMethod = driverExt.GetType().GetMethod(
            "SetSampleRate", BindingFlags.Instance | BindingFlags.Public, new[] { typeof(double) });
        if (setRateMethod == null)
        {
            AsioDiagnosticLog.Line("PreSetRateAsync: SetSampleRate(double) not found — falling back");
            return;
        }

        var sw = Stopwatch.StartNew();
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var worker = new Thread(() =>
        {
            try
            {
                // The rate is boxed as double to match the method's signature. A driver error
                // arrives wrapped in TargetInvocationException and is rethrown from the await
                // below.
                setRateMethod.Invoke(driverExt, new object[] { (double)targetSampleRate });
                tcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        })
        {
            IsBackground = true,
            Name = "AsioPreSetRateWorker"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();

        using (cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken)))
        {
            await tcs.Task.ConfigureAwait(true);
        }

        int? newRate = TryReadDriverSampleRate(_pendingOutput);
        AsioDiagnosticLog.Line(
            $"PreSetRateAsync: SetSampleRate({targetSampleRate}) took {sw.Elapsed.TotalMilliseconds:F1}ms, driver rate now={newRate} (CHANGED={currentRate != newRate})");
    }

    /// <summary>
    /// In Resample mode the source rate is ignored and the configured output rate is resolved
    /// instead; Native resolves the source rate itself. Example: Resample at 48000 with a 44100
    /// source returns 48000 if the driver supports it.
    /// </summary>
    public int ResolvePlaybackRate(int sourceRate)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (PlaybackMode == AsioPlaybackMode.Resample)
        {
            int target = ResampleOutputSampleRate;
            int resolved = ResolveDriverRate(target, "Resample");
            AsioDiagnosticLog.Line($"[ResolveRate] mode=Resample sourceRate={sourceRate} → target={target} → resolved={resolved}");
            return resolved;
        }
        return ResolveDriverRate(sourceRate, "Native");
    }

    /// <summary>
    /// Order: the desired rate; then the smallest higher rate in its family; then the largest lower
    /// one; then the highest supported rate of the other family; else the desired rate unchanged.
    /// Example: desired 44100 on a driver accepting only 48000 and 96000 gives no 44.1 kHz match,
    /// and the other family scanned from the top yields 96000.
    /// </summary>
    private int ResolveDriverRate(int desiredRate, string modeTag)
    {
        // The pending output is preferred because it is the one Init will run on next.
        AsioOut? output = _pendingOutput ?? _output;
        if (output == null)
        {
            AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] no output available, returning desired rate {desiredRate} as-is");
            return desiredRate;
        }

        if (TrySupported(output, desiredRate))
        {
            AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] driver supports {desiredRate} — using as-is");
            return desiredRate;
        }

        // 88200 % 11025 is 0, so 88200 is 44.1 kHz family. 96000 leaves 7800, and 32000 leaves
        // 9950, so both fall to the 48 kHz list.
        bool is441Family = desiredRate % 11025 == 0;
        int[] sameFamily = is441Family ? StandardRates441 : StandardRates48;

        // The list is ascending, so the first match is the nearest higher rate.
        foreach (int rate in sameFamily)
        {
            if (rate > desiredRate && TrySupported(output, rate))
            {
                AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] {desiredRate} not supported, upsample to same-family {rate}");
                return rate;
            }
        }

        // Walking backwards makes the first match the nearest lower rate.
        for (int i = sameFamily.Length - 1; i >= 0; i--)
        {
            int rate = sameFamily[i];
            if (rate < desiredRate && TrySupported(output, rate))
            {
                AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] {desiredRate} not supported, downsample to same-family {rate}");
                return rate;
            }
        }

        int[] otherFamily = is441Family ? StandardRates48 : StandardRates441;
        // Highest first, so the cross-family fallback prefers the largest supported rate.
        for (int i = otherFamily.Length - 1; i >= 0; i--)
        {
            int rate = otherFamily[i];
            if (TrySupported(output, rate))
            {
                AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] {desiredRate} not supported in same family, cross-family fallback to {rate}");
                return rate;
            }
        }

        AsioDiagnosticLog.Line($"[ResolveRate/{modeTag}] driver supports NO standard rate, falling through with {desiredRate}");
        return desiredRate;
    }

    /// <summary>
    /// A driver that throws from IsSampleRateSupported is treated as not supporting that rate, so
    /// resolution moves on.
    /// </summary>
    private static bool TrySupported(AsioOut output, int rate)
    {
        try
        {
            return output.IsSampleRateSupported(rate);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[ResolveRate] IsSampleRateSupported({rate}) threw: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Records the active mode and resample rate first, even for a hot-swap or a failed Init. Then
    /// it either swaps the source into the live provider or builds a new provider and initializes a
    /// driver with it. A successful full path publishes output, provider and source and bumps
    /// Generation.
    /// </summary>
    public void Initialize(IAudioSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        ObjectDisposedException.ThrowIf(_disposed, this);
        _resetObservedSinceInit = false;
        _lastInitWasHotSwap = false;
        _activeMode = PlaybackMode;
        _activeResampleRate = ResampleOutputSampleRate;

        int tid = Environment.CurrentManagedThreadId;
        AsioDiagnosticLog.Header(
            $"Initialize: driver='{_driverName}', sourceRate={source.Format.SampleRate}, ch={source.Format.Channels}, tid={tid}");

        // The hot-swap needs Resample mode, a live output and provider, and a source whose sink
        // format matches the existing WaveFormat. Any mismatch falls through to a full Init.
        if (PlaybackMode == AsioPlaybackMode.Resample && _output != null && _provider != null && _provider.TrySwapSource(source))
        {
            _source = source;
            _lastInitWasHotSwap = true;
            AsioDiagnosticLog.Line(
                "[Resample hot-swap] Initialize: source swapped on existing provider " +
                $"(driver kept alive, no Init/reset cycle); waveFmt={_provider.WaveFormat.SampleRate}Hz");
            return;
        }

        // A fresh provider inherits the sink's volume and reports end of source through
        // RaiseEndOfStream.
        var provider = new AudioSourceWaveProvider(source) { Volume = _volume };
        provider.EndOfStreamCallback = RaiseEndOfStream;

        var sw = Stopwatch.StartNew();
        AsioOut output;
        if (_pendingOutput != null)
        {
            // Nulling the pending field hands ownership to this method, so a later DisposeOutput
            // will not dispose this driver before it is stored.
            output = _pendingOutput;
            _pendingOutput = null;
            AsioDiagnosticLog.Line("Initialize: using pre-created AsioOut (parallel prep hit)");
        }
        else
        {
            // Without a prepared driver, the old one is released and the new AsioOut is built
            // synchronously on the calling thread.
            DisposeOutput();
            output = new AsioOut(_driverName);
            AsioDiagnosticLog.Line($"Initialize: new AsioOut() took {sw.Elapsed.TotalMilliseconds:F1}ms (no parallel prep)");
        }

        HookAsioMessages(output);
        int? rateBefore = TryReadDriverSampleRate(output);
        AsioDiagnosticLog.Line("driver rate BEFORE Init: " + (rateBefore?.ToString() ?? "?"));

        output.PlaybackStopped += OnPlaybackStopped;
        sw.Restart();
        try
        {
            output.Init(provider);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("Init() threw: " + ex.GetType().Name + ": " + ex.Message);
            // On Init failure the handler is detached and the driver disposed. _output and
            // _provider are not updated here.
            output.PlaybackStopped -= OnPlaybackStopped;
            output.Dispose();
            throw;
        }
        AsioDiagnosticLog.Line($"Init() returned in {sw.Elapsed.TotalMilliseconds:F1}ms");

        int? rateAfter = TryReadDriverSampleRate(output);
        AsioDiagnosticLog.Line(
            $"driver rate AFTER Init: {rateAfter?.ToString() ?? "?"}  (SetSampleRate {(rateBefore != rateAfter ? "CHANGED" : "not changed")})");
        LogDriverCapabilities(output, "after-Init");

        // Size the seek-silence guard to cover everything the driver already
        // has queued: reported output latency plus both ASIO half-buffers.
        try
        {
            int latency = output.PlaybackLatency;
            int framesPerBuffer = output.FramesPerBuffer;
            if (latency > 0 && framesPerBuffer > 0)
            {
                // Example: latency 512 and 256 frames per buffer give 512 + 2×256 = 1024 frames.
                // At 48 kHz stereo with BlockAlign 8 that is 8192 bytes, about 21.33 ms. The long
                // cast keeps the product from overflowing int.
                long guardFrames = latency + framesPerBuffer * (long)AsioDoubleBufferCount;
                long guardBytes = guardFrames * provider.WaveFormat.BlockAlign;
                provider.SetSeekSilenceBytes(guardBytes);
                double guardMs = guardFrames * 1000.0 / provider.WaveFormat.SampleRate;
                AsioDiagnosticLog.Line(
                    $"[SeekSilenceArm] guard sized to {guardFrames} frames " +
                    $"({guardBytes}B, {guardMs:F2}ms) from PlaybackLatency={latency} + {AsioDoubleBufferCount}*FramesPerBuffer={framesPerBuffer}");
            }
            else
            {
                AsioDiagnosticLog.Line(
                    $"[SeekSilenceArm] driver returned latency={latency} " +
                    $"frames={framesPerBuffer}; guard disabled");
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[SeekSilenceArm] failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        // These fields are assigned only after Init succeeded, so readers never see this output
        // before Init.
        _output = output;
        _provider = provider;
        _source = source;
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// Example: a setting of 4000 gives 3000 ms and -50 gives zero; ComputeTargetFlipAt adds this
    /// to its anchor time.
    /// </summary>
    private static TimeSpan PostResetDacMargin =>
        TimeSpan.FromMilliseconds(Math.Clamp(PostResetDacMarginMs, 0, MaxPostResetDacMarginMs));

    /// <summary>
    /// Plays the driver while the provider outputs silence and waits for stable callbacks, then
    /// waits until ComputeTargetFlipAt's time. If stability drops, it re-waits within the same 5 s
    /// budget and recomputes. It leaves the provider silent; Start performs the switch to real
    /// audio. A disposed sink with no output throws InvalidOperationException, since the null
    /// checks come first.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (_output == null)
            throw new InvalidOperationException("Sink is not initialized.");
        if (_provider == null)
            throw new InvalidOperationException("Provider is not set.");
        ObjectDisposedException.ThrowIf(_disposed, this);

        int tid = Environment.CurrentManagedThreadId;
        // A hot-swapped source rides on an output that is already playing, so there is no Play and
        // no pre-roll.
        if (_lastInitWasHotSwap)
        {
            AsioDiagnosticLog.Line($"[Resample hot-swap] StartAsync: driver already running and settled, skipping pre-roll (tid={tid})");
            return;
        }

        // Silent mode keeps the source untouched during pre-roll. The tracking reset re-anchors
        // the provider's sinceReset clock just before sw starts, so its lock times and stableAt
        // share one timeline.
        _provider.SetOutputMode(false);
        _provider.ResetStabilityTracking();
        var sw = Stopwatch.StartNew();
        // A reset rebuilds _output under this lock, so Play reaches the driver it leaves.
        lock (_resetLock)
            _output.Play();
        AsioDiagnosticLog.Line($"StartAsync: Play() returned in {sw.Elapsed.TotalMilliseconds:F1}ms (tid={tid}, pre-roll silent)");

        TimeSpan stableAt = TimeSpan.Zero;
        bool stabilityReached = false;
        while (sw.Elapsed < PreRollTimeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_disposed)
            {
                AsioDiagnosticLog.Line("StartAsync: aborted (disposed)");
                return;
            }
            if (_provider == null)
            {
                AsioDiagnosticLog.Line("StartAsync: aborted (provider cleared)");
                return;
            }
            if (_provider.StableConsecutiveReads >= PreRollRequiredStableReads)
            {
                stableAt = sw.Elapsed;
                stabilityReached = true;
                AsioDiagnosticLog.Line($"StartAsync: stability at {stableAt.TotalMilliseconds:F1}ms (resetObserved={_resetObservedSinceInit})");
                break;
            }
            // ConfigureAwait(false): from here on the method may continue on a thread-pool thread.
            await Task.Delay(PreRollPollIntervalMs, cancellationToken).ConfigureAwait(false);
        }

        // Running out the 5 s budget without ten steady callbacks is reported to the caller as a
        // driver failure.
        if (!stabilityReached)
        {
            AsioDiagnosticLog.Line($"StartAsync: TIMEOUT waiting for stability at {sw.Elapsed.TotalMilliseconds:F1}ms — treating as driver failure");
            throw new TimeoutException(
                $"ASIO driver '{_driverName}' did not deliver stable callbacks within {PreRollTimeout.TotalSeconds:F0} seconds.");
        }

        bool regressed;
        do
        {
            // After a driver reset with a cold DAC, give the callback interval
            // a short window to lock before computing the flip time.
            if (_resetObservedSinceInit && stableAt.TotalMilliseconds < DacWarmThresholdMs
                && _provider != null && _provider.IntervalLockAtMs < 0)
            {
                // Example: stableAt 300 ms lets this loop run until 800 ms. It leaves early once
                // the lock appears or stability drops, and the flip wait handles a drop.
                TimeSpan lockDeadline = stableAt + TimeSpan.FromMilliseconds(LockWaitTimeoutMs);
                while (sw.Elapsed < lockDeadline)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_disposed)
                    {
                        AsioDiagnosticLog.Line("StartAsync: aborted (disposed)");
                        return;
                    }
                    if (_provider == null)
                    {
                        AsioDiagnosticLog.Line("StartAsync: aborted (provider cleared)");
                        return;
                    }
                    if (_provider.IntervalLockAtMs >= 0 || _provider.StableConsecutiveReads < PreRollRequiredStableReads)
                        break;
                    await Task.Delay(PreRollPollIntervalMs, cancellationToken).ConfigureAwait(false);
                }
            }

            TimeSpan targetFlipAt = ComputeTargetFlipAt(stableAt);
            long lockAt = _provider?.IntervalLockAtMs ?? -1;
            // Only for the log. It mirrors the reset and threshold branches of ComputeTargetFlipAt
            // but ignores _dacWarmInProcess.
            string caseTag = !_resetObservedSinceInit
                ? "clean"
                : stableAt.TotalMilliseconds >= DacWarmThresholdMs ? "A(DAC warm)" : "B(DAC cold)";
            AsioDiagnosticLog.Line(
                $"StartAsync: case={caseTag} stability@+{stableAt.TotalMilliseconds:F1}ms " +
                $"lock@+{(lockAt < 0 ? "n/a" : lockAt + "ms")} " +
                $"dacMargin={PostResetDacMarginMs}ms → targetFlipAt={targetFlipAt.TotalMilliseconds:F1}ms");

            regressed = false;
            while (sw.Elapsed < targetFlipAt)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_disposed)
                {
                    AsioDiagnosticLog.Line("StartAsync: aborted (disposed)");
                    return;
                }
                if (_provider == null)
                {
                    AsioDiagnosticLog.Line("StartAsync: aborted (provider cleared)");
                    return;
                }
                // A drop below ten stable reads restarts the wait. The deadline is still
                // PreRollTimeout from Play, not a fresh 5 s.
                if (_provider.StableConsecutiveReads < PreRollRequiredStableReads)
                {
                    AsioDiagnosticLog.Line($"StartAsync: stability regressed at {sw.Elapsed.TotalMilliseconds:F1}ms — re-waiting");
                    while (sw.Elapsed < PreRollTimeout
                           && _provider != null
                           && _provider.StableConsecutiveReads < PreRollRequiredStableReads)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (_disposed)
                            return;
                        await Task.Delay(PreRollPollIntervalMs, cancellationToken).ConfigureAwait(false);
                    }
                    if (_provider == null)
                    {
                        AsioDiagnosticLog.Line("StartAsync: aborted (provider cleared)");
                        return;
                    }
                    if (_provider.StableConsecutiveReads < PreRollRequiredStableReads)
                    {
                        AsioDiagnosticLog.Line($"StartAsync: TIMEOUT waiting for stability to return at {sw.Elapsed.TotalMilliseconds:F1}ms — treating as driver failure");
                        throw new TimeoutException(
                            $"ASIO driver '{_driverName}' did not deliver stable callbacks within {PreRollTimeout.TotalSeconds:F0} seconds.");
                    }
                    // Moving stableAt and setting regressed repeats the outer loop, including the
                    // lock wait, with a flip time computed from the new point.
                    stableAt = sw.Elapsed;
                    AsioDiagnosticLog.Line($"StartAsync: stability regained at {stableAt.TotalMilliseconds:F1}ms — re-evaluating case");
                    regressed = true;
                    break;
                }
                await Task.Delay(PreRollPollIntervalMs, cancellationToken).ConfigureAwait(false);
            }
        }
        while (regressed);

        // Computed again only for the READY log; the wait itself has already passed.
        TimeSpan finalFlipAt = ComputeTargetFlipAt(stableAt);
        AsioDiagnosticLog.Line(
            $"StartAsync: READY after {sw.Elapsed.TotalMilliseconds:F1}ms (stability@{stableAt.TotalMilliseconds:F1}ms, " +
            $"resetObserved={_resetObservedSinceInit}, targetFlipAt={finalFlipAt.TotalMilliseconds:F1}ms)");
        // Marks the process as warm, so later pre-rolls on any sink skip the margin unless a reset
        // was observed.
        _dacWarmInProcess = true;

        // A local copy, because DisposeOutput on another thread can null _provider between checks.
        AudioSourceWaveProvider? provider = _provider;
        if (provider == null)
        {
            AsioDiagnosticLog.Line("StartAsync: provider cleared before summary");
            return;
        }

        long firstRead = provider.FirstReadSinceResetMs;
        long intervalLock = provider.IntervalLockAtMs;
        AsioDiagnosticLog.Line(
            $"StartAsync: SETTLE-MEASUREMENT resetObserved={_resetObservedSinceInit} " +
            $"firstRead@+{(firstRead < 0 ? "n/a" : firstRead + "ms")} " +
            $"intervalLock@+{(intervalLock < 0 ? "n/a" : intervalLock + "ms")} " +
            $"stability@+{stableAt.TotalMilliseconds:F1}ms " +
            $"dacMargin={PostResetDacMarginMs}ms flip@+{sw.Elapsed.TotalMilliseconds:F1}ms");
    }

    /// <summary>
    /// Picks the flip time relative to the pre-roll stopwatch. Examples with a 1200 ms margin: a
    /// first pre-roll in the process, stable at 200, returns max(1400, 250) = 1400. A warm process
    /// with no reset returns 250. A reset with stability at 3000 returns 3050. A reset stable at
    /// 400 with lock at 600 returns 600 + 1200 = 1800. With the margin at 0 the cushion always
    /// wins.
    /// </summary>
    private TimeSpan ComputeTargetFlipAt(TimeSpan stableAt)
    {
        TimeSpan cushionAt = stableAt + PostStabilityCushion;
        if (!_dacWarmInProcess)
        {
            TimeSpan dacAt = stableAt + PostResetDacMargin;
            return dacAt > cushionAt ? dacAt : cushionAt;
        }
        if (!_resetObservedSinceInit)
            return cushionAt;
        if (stableAt.TotalMilliseconds >= DacWarmThresholdMs)
            return cushionAt;

        long lockAt = _provider?.IntervalLockAtMs ?? -1;
        // The interval lock time, when known, anchors the margin instead of stableAt; both are
        // measured from the same moment just before Play.
        TimeSpan marginAt = (lockAt >= 0 ? TimeSpan.FromMilliseconds(lockAt) : stableAt) + PostResetDacMargin;
        return marginAt > cushionAt ? marginAt : cushionAt;
    }

    /// <summary>
    /// Plays under the reset lock and switches the provider to real audio, so sound begins on the
    /// next driver callback. Exceptions from Play are swallowed and the switch happens anyway. No
    /// disposed check is made here.
    /// </summary>
    public void Start()
    {
        int tid = Environment.CurrentManagedThreadId;
        if (_output == null)
            throw new InvalidOperationException("Sink is not initialized.");
        try
        {
            // A reset rebuilds _output under this lock, so Play reaches the driver it leaves.
            lock (_resetLock)
                _output.Play();
        }
        catch
        {
        }
        _provider?.SetOutputMode(true);
        AsioDiagnosticLog.Line($"Start() -> provider=real (tid={tid})");
        if (_provider != null)
            OutputLatencyProbe.LogAsio(_output, _provider.WaveFormat.SampleRate);
    }

    /// <summary>
    /// Only the provider goes silent. Driver callbacks keep arriving and OutputPosition stops
    /// advancing.
    /// </summary>
    public void Pause()
    {
        int tid = Environment.CurrentManagedThreadId;
        _provider?.SetOutputMode(false);
        AsioDiagnosticLog.Line($"Pause() -> provider=silent (driver kept alive, tid={tid})");
    }

    /// <summary>
    /// Until EndSeek, each Read returns silence without touching the source, so repositioning it is
    /// not heard.
    /// </summary>
    public void BeginSeek()
    {
        _provider?.BeginSeek();
    }

    public void EndSeek()
    {
        _provider?.EndSeek();
    }

    /// <summary>
    /// In Resample mode the driver keeps running silently so a later Initialize can hot-swap into
    /// it. In Native mode AsioOut is stopped but not disposed, and stop errors are only logged.
    /// </summary>
    public void Stop()
    {
        int tid = Environment.CurrentManagedThreadId;
        if (PlaybackMode == AsioPlaybackMode.Resample && _output != null)
        {
            _provider?.SetOutputMode(false);
            AsioDiagnosticLog.Line($"[Resample hot-swap] Stop() -> provider=silent, driver kept alive (tid={tid})");
            return;
        }

        _provider?.SetOutputMode(false);
        AsioDiagnosticLog.LogDefaultEndpoint("AsioAudioSink.Stop pre");
        AsioDiagnosticLog.Line($"Stop() -> AsioOut.Stop() begin (tid={tid})");
        var sw = Stopwatch.StartNew();
        try
        {
            _output?.Stop();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("Stop() exception: " + ex.Message);
        }
        AsioDiagnosticLog.Line($"Stop() -> AsioOut.Stop() returned in {sw.Elapsed.TotalMilliseconds:F1}ms");
        AsioDiagnosticLog.LogDefaultEndpoint("AsioAudioSink.Stop post");
    }

    /// <summary>
    /// Raised on whatever thread NAudio reports the stop from. ErrorOccurred runs before
    /// PlaybackStopped when a stop carries an exception.
    /// </summary>
    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        AsioDiagnosticLog.Line("PlaybackStopped event (exception: " + (e.Exception?.Message ?? "<none>") + ")");
        if (e.Exception != null)
            ErrorOccurred?.Invoke(this, e.Exception);
        PlaybackStopped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The provider calls this once per end of source: its _eofSignaled flag blocks repeats until
    /// SetOutputMode(true) clears it.
    /// </summary>
    private void RaiseEndOfStream()
    {
        // Called from the driver callback thread; raise off-thread so
        // subscribers never run inside the ASIO callback.
        Task.Run(() =>
        {
            AsioDiagnosticLog.Line("[AsioSink] source EOF detected -> raising PlaybackStopped (off-thread)");
            PlaybackStopped?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Disposes the pending driver, then detaches, stops and disposes the live one. Errors are
    /// logged and the fields are nulled anyway. _source is kept, so CurrentFormat and DeviceFormat
    /// still report it.
    /// </summary>
    private void DisposeOutput()
    {
        // Taken so a reset in flight finishes first: the driver it builds is then the one disposed
        // here, not stored and played after this returns.
        lock (_resetLock)
        {
            if (_pendingOutput != null)
            {
                AsioDiagnosticLog.Line("DisposeOutput: disposing pending AsioOut");
                if (_hookInstalledOn == _pendingOutput)
                    _hookInstalledOn = null;
                try
                {
                    _pendingOutput.Dispose();
                }
                catch (Exception ex)
                {
                    AsioDiagnosticLog.Line("DisposeOutput: pending dispose exception " + ex.Message);
                }
                _pendingOutput = null;
            }

            if (_output == null)
                return;

            AsioDiagnosticLog.Line("DisposeOutput: begin");
            try
            {
                _output.PlaybackStopped -= OnPlaybackStopped;
                _output.Stop();
                _output.Dispose();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line("DisposeOutput: exception " + ex.Message);
            }
            _output = null;
            _provider = null;
            AsioDiagnosticLog.Line("DisposeOutput: end");
            AsioDiagnosticLog.LogDefaultEndpoint("AsioAudioSink.DisposeOutput post");
        }
    }

    /// <summary>
    /// The flag is set before teardown, so StartAsync's loops and a queued PerformReset see it and
    /// stop; repeat calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        DisposeOutput();
        _source = null;
    }

    /// <summary>
    /// Runs on the driver's message thread. A request that arrives while a reset is running is
    /// dropped, not queued. The work moves to an STA worker so the callback returns immediately.
    /// </summary>
    private void OnResetRequested()
    {
        if (Interlocked.Exchange(ref _resetInFlight, 1) != 0)
        {
            AsioDiagnosticLog.Line("[RESET] already in flight, skipping");
            return;
        }

        var worker = new Thread(PerformReset)
        {
            IsBackground = true,
            Name = "AsioResetWorker"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// A reset found after Dispose or before Initialize is abandoned under the lock. Any exception
    /// from the rebuild is logged, and the finally clears the in-flight flag so later requests are
    /// accepted.
    /// </summary>
    private void PerformReset()
    {
        try
        {
            lock (_resetLock)
            {
                if (_disposed)
                {
                    AsioDiagnosticLog.Line("[RESET] sink disposed, aborting");
                    return;
                }
                if (_output == null || _provider == null || _source == null)
                {
                    AsioDiagnosticLog.Line("[RESET] state missing, aborting");
                    return;
                }
                int tid = Environment.CurrentManagedThreadId;
                AsioDiagnosticLog.Header($"RESET triggered by kAsioResetRequest (workerTid={tid})");
                PerformFullReset();
            }
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[RESET] FAILED: {ex}");
        }
        finally
        {
            Interlocked.Exchange(ref _resetInFlight, 0);
        }
    }

    /// <summary>
    /// Rebuilds the driver around the same provider, so position, volume and mode carry over. The
    /// old output is unhooked first so its stop does not raise PlaybackStopped. It runs on the
    /// reset worker under _resetLock, which DisposeOutput and the Play calls also take.
    /// </summary>
    private void PerformFullReset()
    {
        if (_output == null || _provider == null)
            return;

        AsioOut oldOutput = _output;
        AudioSourceWaveProvider provider = _provider;
        oldOutput.PlaybackStopped -= OnPlaybackStopped;

        var sw = Stopwatch.StartNew();
        try
        {
            oldOutput.Stop();
            AsioDiagnosticLog.Line($"[RESET] old Stop() took {sw.Elapsed.TotalMilliseconds:F1}ms");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[RESET] old Stop() exception: " + ex.Message);
        }

        sw.Restart();
        try
        {
            oldOutput.Dispose();
            AsioDiagnosticLog.Line($"[RESET] old Dispose() took {sw.Elapsed.TotalMilliseconds:F1}ms");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[RESET] old Dispose() exception: " + ex.Message);
        }

        // Clears the marker pointing at the disposed driver; the new output gets its own hook
        // below.
        if (_hookInstalledOn == oldOutput)
            _hookInstalledOn = null;
        // Nulled before the rebuild so that, if construction or Init throws, no disposed driver
        // stays published.
        _output = null;

        sw.Restart();
        var newOutput = new AsioOut(_driverName);
        AsioDiagnosticLog.Line($"[RESET] new AsioOut() took {sw.Elapsed.TotalMilliseconds:F1}ms");

        sw.Restart();
        HookAsioMessages(newOutput);
        AsioDiagnosticLog.Line($"[RESET] HookAsioMessages took {sw.Elapsed.TotalMilliseconds:F1}ms");

        // The handler attaches before Init so the failure path below can detach it again.
        newOutput.PlaybackStopped += OnPlaybackStopped;
        int? rateBefore = TryReadDriverSampleRate(newOutput);
        AsioDiagnosticLog.Line($"[RESET] driver rate BEFORE re-Init: {rateBefore}");

        sw.Restart();
        // If Init or construction throws here, _output stays null and the exception reaches
        // PerformReset's log. A driver that failed Init is released, so it can be opened again.
        try
        {
            newOutput.Init(provider);
        }
        catch
        {
            newOutput.PlaybackStopped -= OnPlaybackStopped;
            newOutput.Dispose();
            throw;
        }
        AsioDiagnosticLog.Line($"[RESET] Init() took {sw.Elapsed.TotalMilliseconds:F1}ms");

        int? rateAfter = TryReadDriverSampleRate(newOutput);
        AsioDiagnosticLog.Line(
            $"[RESET] driver rate AFTER re-Init: {rateAfter} (SetSampleRate {(rateBefore != rateAfter ? "CHANGED" : "not changed")})");
        LogDriverCapabilities(newOutput, "after-reInit");

        // Published before Play, so if Play throws the new output stays reachable for
        // DisposeOutput.
        _output = newOutput;
        sw.Restart();
        // Play is called directly because PerformReset already holds _resetLock around this
        // method.
        newOutput.Play();
        AsioDiagnosticLog.Line($"[RESET] Play() took {sw.Elapsed.TotalMilliseconds:F1}ms, playback resumed");
    }

    // Replaces the driver's asioMessage callback so kAsioResetRequest is
    // handled by rebuilding the output; other selectors go to NAudio's handler.
    private void HookAsioMessages(AsioOut output)
    {
        if (_hookInstalledOn == output)
        {
            AsioDiagnosticLog.Line("HookAsioMessages: already installed on this output, skipping");
            return;
        }

        try
        {
            object? driverExt = AsioOutDriverField?.GetValue(output);
            if (driverExt == null)
            {
                AsioDiagnosticLog.Line("HookAsioMessages: driverExt not found");
                return;
            }

            FieldInfo? callbacksField = driverExt.GetType().GetField("callbacks", BindingFlags.Instance | BindingFlags.NonPublic);
            if (callbacksField == null)
            {
                AsioDiagnosticLog.Line("HookAsioMessages: callbacks field not found");
                return;
            }

            object? callbacks = callbacksField.GetValue(driverExt);
            if (callbacks == null)
            {
                AsioDiagnosticLog.Line("HookAsioMessages: callbacks is null");
                return;
            }

            FieldInfo? messageField = callbacks.GetType().GetField("pasioMessage", BindingFlags.Instance | BindingFlags.Public);
            if (messageField == null)
            {
                AsioDiagnosticLog.Line("HookAsioMessages: pasioMessage field not found");
                return;
            }

            // The previous delegate is captured so every selector other than the reset request is
            // still answered by it; with none, such selectors get 0.
            var original = messageField.GetValue(callbacks) as AsioCallbacks.AsioAsioMessageCallBack;
            AsioCallbacks.AsioAsioMessageCallBack hook = (AsioMessageSelector selector, int value, IntPtr message, IntPtr opt) =>
            {
                int tid = Environment.CurrentManagedThreadId;
                int selectorValue = (int)selector;
                string selectorName = selector.ToString();
                int result;
                string outcome;
                try
                {
                    if (selector == AsioMessageSelector.kAsioResetRequest)
                    {
                        // Set before OnResetRequested, so StartAsync counts this as a reset even
                        // when the worker is skipped because one is already running.
                        _resetObservedSinceInit = true;
                        OnResetRequested();
                        // Returning 1 reports the reset request as handled to the driver.
                        result = 1;
                        outcome = "HANDLED:reset->1";
                    }
                    else
                    {
                        result = original?.Invoke(selector, value, message, opt) ?? 0;
                        outcome = $"origRet={result}";
                    }
                }
                catch (Exception ex)
                {
                    // An exception in the hook is turned into a 0 result rather than escaping into
                    // the driver's callback.
                    result = 0;
                    outcome = "EXCEPTION:" + ex.GetType().Name + ":" + ex.Message;
                }
                AsioDiagnosticLog.Line(
                    $"[asioMessage tid={tid}] selector={selectorValue}/{selectorName} value={value} message={message} opt={opt} -> {outcome}");
                return result;
            };

            messageField.SetValue(callbacks, hook);
            // callbacks is a boxed struct; write the modified copy back.
            callbacksField.SetValue(driverExt, callbacks);
            // Marked only after both writes succeed.
            _hookInstalledOn = output;
            AsioDiagnosticLog.Line("HookAsioMessages: installed");
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("HookAsioMessages: failed " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a SampleRate field or property on the driver's Capabilities. A double is truncated, so
    /// 48000.0 gives 48000. Any other type, a missing member or an exception gives null.
    /// </summary>
    private static int? TryReadDriverSampleRate(AsioOut output)
    {
        try
        {
            object? driverExt = AsioOutDriverField?.GetValue(output);
            if (driverExt == null)
                return null;

            object? capabilities = driverExt.GetType()
                .GetProperty("Capabilities", BindingFlags.Instance | BindingFlags.Public)?.GetValue(driverExt);
            if (capabilities == null)
                return null;

            FieldInfo? rateField = capabilities.GetType().GetField("SampleRate", BindingFlags.Instance | BindingFlags.Public);
            object? raw = rateField != null
                ? rateField.GetValue(capabilities)
                : capabilities.GetType().GetProperty("SampleRate", BindingFlags.Instance | BindingFlags.Public)?.GetValue(capabilities);

            return raw switch
            {
                double d => (int)d,
                int i => i,
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs each public instance field and non-indexed property of the driver's Capabilities on one
    /// line. A member that throws shows as &lt;err&gt;; a failure of the whole walk is logged.
    /// </summary>
    private static void LogDriverCapabilities(AsioOut output, string label)
    {
        try
        {
            object? driverExt = AsioOutDriverField?.GetValue(output);
            if (driverExt == null)
            {
                AsioDiagnosticLog.Line("[caps " + label + "] driverExt null");
                return;
            }

            object? capabilities = driverExt.GetType()
                .GetProperty("Capabilities", BindingFlags.Instance | BindingFlags.Public)?.GetValue(driverExt);
            if (capabilities == null)
            {
                AsioDiagnosticLog.Line("[caps " + label + "] capabilities null");
                return;
            }

            var sb = new StringBuilder();
            sb.Append($"[caps {label}]");
            foreach (FieldInfo field in capabilities.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                object? value;
                try
                {
                    value = field.GetValue(capabilities);
                }
                catch
                {
                    value = "<err>";
                }
                sb.Append(' ').Append(field.Name).Append('=').Append(FormatCapValue(value));
            }
            foreach (PropertyInfo property in capabilities.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.GetIndexParameters().Length != 0)
                    continue;
                object? value;
                try
                {
                    value = property.GetValue(capabilities);
                }
                catch
                {
                    value = "<err>";
                }
                sb.Append(' ').Append(property.Name).Append('=').Append(FormatCapValue(value));
            }
            AsioDiagnosticLog.Line(sb.ToString());
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[caps " + label + "] exception: " + ex.Message);
        }
    }

    /// <summary>
    /// Enumerables other than strings print as a bracketed list, so an array of 1 and 2 becomes
    /// [1,2]; null items print as null.
    /// </summary>
    private static string FormatCapValue(object? v)
    {
        if (v == null)
            return "null";
        if (v is IEnumerable items && v is not string)
        {
            var parts = new List<string>();
            foreach (object? item in items)
                parts.Add(item?.ToString() ?? "null");
            return "[" + string.Join(",", parts) + "]";
        }
        return v.ToString() ?? "null";
    }

    /// <summary>
    /// Pulled by AsioOut on the driver callback thread. Each Read chooses, in order: pre-seek
    /// silence, real source audio when output is real and no guard remains, guard silence, or plain
    /// silence. Along the way it tracks callback stability, interval lock, source position jumps
    /// and per-phase timings for the stall logs.
    /// </summary>
    private sealed class AudioSourceWaveProvider : IWaveProvider
    {
        /// <summary>
        /// The first 20 reads are always logged, and after that every 100th.
        /// </summary>
        private const int AlwaysLogFirstN = 20;
        private const int PeriodicLogInterval = 100;
        /// <summary>
        /// The lock check compares the last 20 callback gaps. Their spread may be at most the
        /// larger of 2 ms or 30% of the smallest gap.
        /// </summary>
        private const int IntervalLockWindow = 20;
        private const long IntervalLockAbsoluteToleranceMs = 2;
        private const double IntervalLockRelativeTolerance = 0.3;

        private IAudioSource _source;
        private int _readCount;
        private long _lastReadDurationMs;
        // Per-phase timings of last Read. Used to localize where time goes
        // during a stall: prep before the source read, the source read
        // itself, and the post-read phases (volume, jump check, byte
        // accounting, logging, snapshot).
        private long _lastReadPreSrcMs;
        private long _lastReadSrcReadMs;
        private long _lastReadPostSrcMs;
        private long _lastReadPostP1Ms;
        private long _lastReadPostP2Ms;
        private long _lastReadPostP3Ms;
        private long _lastReadPostP4Ms;
        private long _lastReadPostP5Ms;
        /// <summary>
        /// GC counts taken at the end of the previous Read; the stall log diffs them against the
        /// current counts.
        /// </summary>
        private int _prevGcGen0;
        private int _prevGcGen1;
        private int _prevGcGen2;
        /// <summary>
        /// -1 until the first Read ends, making gapAfterPrev 0 on the first read.
        /// </summary>
        private long _lastReadEndMs = -1;

        // GC + CPU snapshot at end of each Read. The next Read diffs these
        // against its entry values so the gap log can show exactly which
        // GCs fired and how much CPU was burned during the inter-Read gap
        // - the window where any host-side block hides.
        private long _prevProcCpuTicks = -1;
        /// <summary>
        /// Refreshed twice per Read so TotalProcessorTime reflects the current process CPU time.
        /// </summary>
        private readonly Process _diagProcess = Process.GetCurrentProcess();

        public double Volume
        {
            get => _volumeFloat;
            set => _volumeFloat = (float)Math.Clamp(value, 0.0, 1.0);
        }

        // Applied inside Read() to whatever the source delivered: multiplied
        // as float for IEEE-float formats, as int32 otherwise.
        private volatile float _volumeFloat = 1.0f;
        /// <summary>
        /// Goes from 0 to 1 once, so the raw sample dump happens only on the first volume-scaled
        /// read of this provider.
        /// </summary>
        private int _volumeApplyDiagLogged;
        private const int VolumeApplyDiagSampleCount = 4;

        // Signals end-of-source from inside Read() once we've actually
        // pulled the last byte. Set by Read() on empty-read; cleared when
        // output flips back to real.
        private bool _eofSignaled;

        public Action? EndOfStreamCallback { get; set; }

        // Set by SetOutputMode (UI thread). Read by Read on the driver's
        // callback thread. Volatile gives cross-thread visibility.
        //
        // false = silent: Read zeros the buffer.
        // The driver still gets its callbacks - we just don't drive the
        // source decoder.
        //
        // true = real audio: Read pulls source into buffer for output.
        private volatile bool _outputReal;

        // Stability detection. Counts consecutive callbacks where
        // the gap since the previous Read is below the threshold.
        // Driver recovery from an internal glitch shows up as a
        // gap > threshold (callback didn't fire on schedule); reset
        // the counter to zero on that event. Stability is declared
        // when the counter reaches a target (e.g. 10 sequential
        // sub-threshold reads).
        private const int StallThresholdMs = 100;
        /// <summary>
        /// Incremented and zeroed on the callback thread and read by StartAsync through
        /// StableConsecutiveReads.
        /// </summary>
        private int _stableConsecutive;

        // Interval lock: the last IntervalLockWindow callback gaps are kept;
        // once they all fall within tolerance of each other the callback
        // cadence is considered locked.
        private readonly long[] _intervalHistory = new long[IntervalLockWindow];
        /// <summary>
        /// Circular write position into _intervalHistory; wraps at IntervalLockWindow.
        /// </summary>
        private int _intervalHistoryWriteIndex;
        private int _intervalHistoryFilled;
        /// <summary>
        /// Both are -1 until set; they are measured from the anchor set by ResetStabilityTracking.
        /// </summary>
        private long _firstReadSinceResetMs = -1;
        private long _intervalLockAtMs = -1;

        /// <summary>
        /// Number of consecutive callbacks that arrived within
        /// StallThresholdMs of the previous one.
        /// </summary>
        public int StableConsecutiveReads => Volatile.Read(ref _stableConsecutive);

        /// <summary>
        /// The user-audible position of the sink: total real (non-silence,
        /// decoded) PCM bytes handed to the driver, converted to time via the
        /// active WaveFormat. Advances ONLY during real audio — silent
        /// Reads do not count.
        /// </summary>
        public TimeSpan OutputPosition
        {
            get
            {
                // Example: 1,920,000 real bytes at 384,000 bytes per second (48 kHz stereo 32-bit)
                // is 5 s. A format reporting zero bytes per second gives zero.
                long bytes = Interlocked.Read(ref _realBytesDelivered);
                int bytesPerSec = WaveFormat.AverageBytesPerSecond;
                if (bytesPerSec <= 0)
                    return TimeSpan.Zero;
                return TimeSpan.FromSeconds((double)bytes / bytesPerSec);
            }
        }

        public long FirstReadSinceResetMs => Volatile.Read(ref _firstReadSinceResetMs);

        public long IntervalLockAtMs => Volatile.Read(ref _intervalLockAtMs);

        public AudioSourceWaveProvider(IAudioSource source)
        {
            _source = source;
            // Fixed for the provider's lifetime; TrySwapSource only accepts sources that map to
            // the same format.
            WaveFormat = SinkWaveFormat.ForSource(source.Format);
            AsioDiagnosticLog.Line(
                $"[AsioSink] WaveFormat built: {WaveFormat.SampleRate}Hz, {WaveFormat.BitsPerSample}bit, {WaveFormat.Channels}ch, encoding={WaveFormat.Encoding} (source SampleType={source.Format.SampleType})");
        }

        /// <summary>
        /// Re-points the provider at a replacement source WITHOUT tearing
        /// down the driver.
        ///
        /// Callers gate on format equality; a mismatch declines rather than
        /// corrupts.
        /// </summary>
        public bool TrySwapSource(IAudioSource newSource)
        {
            // Example: an existing 48000 Hz format and an incoming 44100 Hz source return false,
            // and Initialize then builds a new provider and driver.
            WaveFormat incoming = SinkWaveFormat.ForSource(newSource.Format);
            if (incoming.SampleRate != WaveFormat.SampleRate
                || incoming.Channels != WaveFormat.Channels
                || incoming.BitsPerSample != WaveFormat.BitsPerSample
                || incoming.Encoding != WaveFormat.Encoding)
            {
                AsioDiagnosticLog.Line(
                    $"[AsioSink] TrySwapSource rejected: existing={WaveFormat.SampleRate}Hz/{WaveFormat.BitsPerSample}bit/{WaveFormat.Channels}ch/{WaveFormat.Encoding} " +
                    $"vs new={incoming.SampleRate}Hz/{incoming.BitsPerSample}bit/{incoming.Channels}ch/{incoming.Encoding}");
                return false;
            }

            // Written volatile because Read fetches _source on the driver thread.
            // _realBytesDelivered is not reset, so OutputPosition keeps counting from the previous
            // total.
            Volatile.Write(ref _source, newSource);
            // Drop the jump baseline so the first read from the new source is
            // not compared against the previous source's position.
            Volatile.Write(ref _lastReadEndPosTicks, long.MinValue);
            return true;
        }
        /// <summary>
        /// Includes silent bytes and is used only in the read logs.
        /// </summary>
        private long _totalBytesRead;

        /// <summary>
        /// Total real (non-silence, decoded) PCM bytes handed to the driver.
        /// Drives <see cref="OutputPosition"/>.
        /// </summary>
        private long _realBytesDelivered;

        // Provider clock, started at construction; the providerT+ values
        // in the read logs come from it.
        private readonly Stopwatch _sw = Stopwatch.StartNew();
        /// <summary>
        /// -1 until the first Read, whose interval is then taken as 0 and never counts as a stall.
        /// </summary>
        private long _lastReadMs = -1;
        public WaveFormat WaveFormat { get; }

        // Seek-silence guard. SetSeekSilenceBytes sizes it; a detected
        // position jump during real output arms _seekSilenceBytesRemaining
        // with that size, and subsequent Reads emit silence until it drains.
        private long _seekSilenceBytesRemaining;
        /// <summary>
        /// Guard size set by Initialize. At 0, a detected jump is logged but arms no silence.
        /// </summary>
        private long _seekSilenceTotalBytes;

        // Set between BeginSeek and EndSeek: every Read returns silence
        // without touching the source.
        private int _preSeekSilence;
        /// <summary>
        /// Reads absorbed during the current seek; reported by EndSeek.
        /// </summary>
        private int _preSeekSilenceReadCount;

        // Source position at the end of the last real read; long.MinValue
        // means there is no baseline for the cross-read jump check.
        private long _lastReadEndPosTicks = long.MinValue;

        // Anchor for the sinceReset timings; set by ResetStabilityTracking.
        private long _trackingStartMs;

        public void SetOutputMode(bool real)
        {
            // Switching to real clears the end flag so a later end of source can be signalled
            // again.
            if (real)
                _eofSignaled = false;
            _outputReal = real;
        }

        public void SetSeekSilenceBytes(long bytes)
        {
            Volatile.Write(ref _seekSilenceTotalBytes, Math.Max(0L, bytes));
        }

        public void BeginSeek()
        {
            // The counter is zeroed before the flag goes up, so the count EndSeek reports covers
            // only this seek.
            Volatile.Write(ref _preSeekSilenceReadCount, 0);
            Volatile.Write(ref _preSeekSilence, 1);
            AsioDiagnosticLog.Line($"[DiagSeek-PreSeekSilenceBegin #{_readCount}]");
        }

        public void EndSeek()
        {
            // After the flag drops, the next real read compares the moved position with the old
            // baseline and arms the guard if the seek jumped.
            Volatile.Write(ref _preSeekSilence, 0);
            int absorbed = Volatile.Read(ref _preSeekSilenceReadCount);
            AsioDiagnosticLog.Line($"[DiagSeek-PreSeekSilenceEnd #{_readCount}] readsAbsorbed={absorbed}");
        }

        /// <summary>
        /// Called by StartAsync before Play. It clears the counter, lock time and gap history and
        /// moves the sinceReset anchor to now.
        /// </summary>
        public void ResetStabilityTracking()
        {
            Volatile.Write(ref _stableConsecutive, 0);
            Volatile.Write(ref _firstReadSinceResetMs, -1L);
            Volatile.Write(ref _intervalLockAtMs, -1L);
            _intervalHistoryWriteIndex = 0;
            _intervalHistoryFilled = 0;
            _trackingStartMs = _sw.ElapsedMilliseconds;
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Pre-seek silence bypasses stability and lock tracking but updates _lastReadMs, so
            // the next read's interval is measured from this one.
            if (Volatile.Read(ref _preSeekSilence) != 0)
            {
                long nowMs = _sw.ElapsedMilliseconds;
                _lastReadMs = nowMs;
                Array.Clear(buffer, offset, count);
                Interlocked.Increment(ref _preSeekSilenceReadCount);
                _totalBytesRead += count;
                // Zero phase timings still refresh the GC and CPU baselines for the next stall
                // log.
                CaptureReadEndSnapshot(nowMs, 0, 0, 0, 0, 0, 0, 0, 0);
                _readCount++;
                return count;
            }

            long readStartMs = _sw.ElapsedMilliseconds;
            long interval = _lastReadMs < 0 ? 0 : readStartMs - _lastReadMs;
            _lastReadMs = readStartMs;
            var phase = Stopwatch.StartNew();

            int gen0 = GC.CollectionCount(0);
            int gen1 = GC.CollectionCount(1);
            int gen2 = GC.CollectionCount(2);
            _diagProcess.Refresh();
            long procCpuTicks = _diagProcess.TotalProcessorTime.Ticks;
            long gapAfterPrev = _lastReadEndMs < 0 ? 0 : readStartMs - _lastReadEndMs;
            long sinceReset = readStartMs - _trackingStartMs;

            // Recorded only on the first read after a tracking reset.
            if (Volatile.Read(ref _firstReadSinceResetMs) < 0)
                Volatile.Write(ref _firstReadSinceResetMs, sinceReset);

            // Example: gaps of 10, 10 and 150 ms; the third read exceeds the 100 ms threshold and
            // zeroes both the counter and the gap history.
            bool stalled = _readCount > 0 && interval > StallThresholdMs;
            if (stalled)
            {
                Volatile.Write(ref _stableConsecutive, 0);
                _intervalHistoryWriteIndex = 0;
                _intervalHistoryFilled = 0;
            }
            else
            {
                Interlocked.Increment(ref _stableConsecutive);
                // A zero gap (two reads in the same millisecond) still counts as stable but is
                // kept out of the history.
                if (_readCount > 0 && interval > 0)
                {
                    _intervalHistory[_intervalHistoryWriteIndex] = interval;
                    _intervalHistoryWriteIndex = (_intervalHistoryWriteIndex + 1) % IntervalLockWindow;
                    if (_intervalHistoryFilled < IntervalLockWindow)
                        _intervalHistoryFilled++;

                    // Evaluated only once all 20 slots are filled and no lock has been recorded. A
                    // later stall refills the history but leaves the recorded lock time as it is.
                    if (_intervalHistoryFilled >= IntervalLockWindow && Volatile.Read(ref _intervalLockAtMs) < 0)
                    {
                        long minInterval = long.MaxValue;
                        long maxInterval = long.MinValue;
                        for (int i = 0; i < IntervalLockWindow; i++)
                        {
                            long sample = _intervalHistory[i];
                            if (sample < minInterval)
                                minInterval = sample;
                            if (sample > maxInterval)
                                maxInterval = sample;
                        }

                        // Example: min 10 and max 13 give tolerance max(2, ceil(3.0)) = 3, so the
                        // spread of 3 locks. Min 5 and max 8 give tolerance 2, so no lock.
                        long tolerance = Math.Max(
                            IntervalLockAbsoluteToleranceMs,
                            (long)Math.Ceiling(minInterval * IntervalLockRelativeTolerance));
                        if (maxInterval - minInterval <= tolerance)
                        {
                            Volatile.Write(ref _intervalLockAtMs, sinceReset);
                            AsioDiagnosticLog.Line(
                                $"[Read-LOCK] providerT+{readStartMs}ms sinceReset+{sinceReset}ms: " +
                                $"last {IntervalLockWindow} intervals min={minInterval}ms max={maxInterval}ms " +
                                $"(tolerance {tolerance}ms)");
                        }
                    }
                }
            }

            long preSrcMs = 0;
            long srcReadMs = 0;
            long afterVolumeMs = 0;
            long afterJumpCheckMs = 0;
            long afterBytesMs = 0;
            long afterLogMs = 0;

            TimeSpan posBefore = default;
            int sourceBytesPerSecond = 0;
            // If the source throws here, posBefore stays zero and the rate stays 0, which turns
            // off the intra-read jump check for this read.
            try
            {
                IAudioSource current = Volatile.Read(ref _source);
                posBefore = current.Position;
                sourceBytesPerSecond = current.Format.BytesPerSecond;
            }
            catch
            {
            }

            // A remaining guard takes precedence over real output, so a jump is followed by
            // silence even while the mode is real.
            long silenceRemaining = Interlocked.Read(ref _seekSilenceBytesRemaining);
            int got;
            if (_outputReal && silenceRemaining <= 0)
            {
                IAudioSource source = Volatile.Read(ref _source);
                TimeSpan jumpTolerance = TimeSpan.FromMilliseconds(5);

                // Cross-read jump: the source no longer continues where the
                // previous real read ended.
                long lastEndTicks = Volatile.Read(ref _lastReadEndPosTicks);
                bool crossJump = false;
                TimeSpan crossDelta = TimeSpan.Zero;
                if (lastEndTicks != long.MinValue)
                {
                    // Example: the last real read ended at 10.000 s and the source now reports
                    // 12.500 s. The 2500 ms delta exceeds 5 ms, so it counts as a jump.
                    crossDelta = posBefore - TimeSpan.FromTicks(lastEndTicks);
                    if (crossDelta > jumpTolerance || crossDelta < -jumpTolerance)
                        crossJump = true;
                }

                preSrcMs = phase.ElapsedMilliseconds;
                var srcSw = Stopwatch.StartNew();
                got = source.Read(buffer.AsSpan(offset, count));
                srcSw.Stop();
                srcReadMs = srcSw.ElapsedMilliseconds;

                // On the first empty read, the driver gets a full buffer of silence, the provider
                // goes silent and the end callback fires once.
                if (got == 0 && !_eofSignaled)
                {
                    _eofSignaled = true;
                    _outputReal = false;
                    Array.Clear(buffer, offset, count);
                    got = count;
                    EndOfStreamCallback?.Invoke();
                }
                else if (got > 0 && _volumeFloat < 1f)
                {
                    WaveFormat format = WaveFormat;
                    bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;

                    if (Interlocked.CompareExchange(ref _volumeApplyDiagLogged, 1, 0) == 0)
                    {
                        // Dumps up to four 4-byte values read both as int and as float, to show
                        // which interpretation matches the data.
                        int headBytes = Math.Min(VolumeApplyDiagSampleCount * sizeof(float), got);
                        Span<byte> head = buffer.AsSpan(offset, headBytes);
                        int[] asInt = MemoryMarshal.Cast<byte, int>(head).ToArray();
                        float[] asFloat = MemoryMarshal.Cast<byte, float>(head).ToArray();
                        string intText = string.Join(",", asInt);
                        string floatText = string.Join(",",
                            Array.ConvertAll(asFloat, f => f.ToString("G4", CultureInfo.InvariantCulture)));
                        AsioDiagnosticLog.Line(
                            $"[DiagVolumeApply] WF={format.SampleRate}Hz/{format.BitsPerSample}bit/{format.Channels}ch enc={format.Encoding} volume={_volumeFloat:F4} " +
                            $"branch={(isFloat ? "float" : "int32")} " +
                            $"asInt32=[{intText}] asFloat=[{floatText}]");
                    }

                    float volume = _volumeFloat;
                    if (isFloat)
                    {
                        // MemoryMarshal.Cast ignores a trailing partial sample, so bytes past the
                        // last whole 4-byte value stay unscaled.
                        Span<float> samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, got));
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] *= volume;
                    }
                    else
                    {
                        // Every non-float format is scaled as 32-bit integers and truncated toward
                        // zero: 1000 at 0.5 gives 500, and -3 gives -1.
                        Span<int> samples = MemoryMarshal.Cast<byte, int>(buffer.AsSpan(offset, got));
                        double gain = volume;
                        for (int i = 0; i < samples.Length; i++)
                            samples[i] = (int)(samples[i] * gain);
                    }
                }
                afterVolumeMs = phase.ElapsedMilliseconds;

                // Intra-read jump: the source advanced by a different amount
                // than the bytes it delivered.
                bool intraJump = false;
                TimeSpan posAfter = posBefore;
                TimeSpan intraDelta = TimeSpan.Zero;
                // Example: a source at 192,000 bytes per second delivering 1920 bytes should
                // advance 10 ms. Advancing 1 s instead differs by far more than 5 ms and counts as
                // an intra jump.
                if (sourceBytesPerSecond > 0 && got > 0)
                {
                    posAfter = Volatile.Read(ref _source).Position;
                    TimeSpan advanced = posAfter - posBefore;
                    TimeSpan expected = TimeSpan.FromSeconds((double)got / sourceBytesPerSecond);
                    intraDelta = advanced - expected;
                    if (intraDelta > jumpTolerance || intraDelta < -jumpTolerance)
                        intraJump = true;
                }

                bool armSilence = false;
                long armBytes = 0;
                if (crossJump || intraJump)
                {
                    string kind = crossJump && intraJump ? "cross+intra" : crossJump ? "cross" : "intra";
                    AsioDiagnosticLog.Line(
                        $"[DiagSeek-AudioReadJump #{_readCount}] kind={kind} " +
                        $"posBefore={posBefore.TotalSeconds:F3}s posAfter={posAfter.TotalSeconds:F3}s " +
                        $"crossDelta={crossDelta.TotalMilliseconds:F2}ms " +
                        $"intraDelta={intraDelta.TotalMilliseconds:F2}ms " +
                        $"got={got} count={count}");
                    // The guard size comes from SetSeekSilenceBytes; it arms only when that size
                    // is positive.
                    armBytes = Volatile.Read(ref _seekSilenceTotalBytes);
                    if (armBytes > 0)
                        armSilence = true;
                }
                afterJumpCheckMs = phase.ElapsedMilliseconds;

                // The baseline is stored even when silence is armed, so the next real read is
                // checked against the post-jump position.
                if (got > 0)
                    Volatile.Write(ref _lastReadEndPosTicks, posAfter.Ticks);

                if (armSilence)
                {
                    // The jump read's own audio is replaced by silence and is not added to the
                    // delivered byte count.
                    Array.Clear(buffer, offset, got);
                    Interlocked.Exchange(ref _seekSilenceBytesRemaining, armBytes);
                    int bytesPerSec = WaveFormat.AverageBytesPerSecond;
                    double guardMs = bytesPerSec > 0 ? armBytes * 1000.0 / bytesPerSec : 0.0;
                    AsioDiagnosticLog.Line($"[DiagSeek-SilenceArm #{_readCount}] armBytes={armBytes} guard={guardMs:F2}ms");
                }
                else if (got > 0)
                {
                    // Bytes added here are what OutputPosition reports.
                    Interlocked.Add(ref _realBytesDelivered, got);
                }
            }
            else if (silenceRemaining > 0)
            {
                // The source is not read while the guard drains, so its position waits and no
                // audio is skipped. Example: an 8192-byte guard with 4096-byte reads gives two
                // silent reads.
                Array.Clear(buffer, offset, count);
                got = count;
                // An overshoot is clamped: 5000 remaining minus 4096 leaves 904, and the next read
                // goes to -3192, which is reset to 0.
                if (Interlocked.Add(ref _seekSilenceBytesRemaining, -count) <= 0)
                {
                    Interlocked.Exchange(ref _seekSilenceBytesRemaining, 0L);
                    AsioDiagnosticLog.Line($"[DiagSeek-SilenceEnd #{_readCount}] guard drained, real audio resumes");
                }
            }
            else
            {
                // Silent mode: neither pre-roll nor Pause reads the source.
                Array.Clear(buffer, offset, count);
                got = count;
            }

            _totalBytesRead += got;
            afterBytesMs = phase.ElapsedMilliseconds;

            bool shortRead = got < count;
            bool earlyRead = _readCount < AlwaysLogFirstN;
            bool periodic = _readCount > 0 && _readCount % PeriodicLogInterval == 0;
            if (stalled || shortRead || earlyRead || periodic)
            {
                string tag = stalled ? "Read-STALL" : shortRead ? "Read-SHORT" : "Read";
                string mode = _outputReal ? "real" : "silent";
                int tid = Environment.CurrentManagedThreadId;
                AsioDiagnosticLog.Line(
                    $"[{tag} #{_readCount} tid={tid} mode={mode}] providerT+{readStartMs}ms deltaFromPrev={interval}ms count={count} got={got} totalBytes={_totalBytesRead} stable={Volatile.Read(ref _stableConsecutive)}");
            }

            // Needs a snapshot from a previous Read, so no stall detail is logged before one
            // exists.
            if (stalled && _prevProcCpuTicks >= 0)
            {
                int deltaGen0 = gen0 - _prevGcGen0;
                int deltaGen1 = gen1 - _prevGcGen1;
                int deltaGen2 = gen2 - _prevGcGen2;
                double gapCpuMs = TimeSpan.FromTicks(procCpuTicks - _prevProcCpuTicks).TotalMilliseconds;
                AsioDiagnosticLog.Line(
                    $"[DiagReadStall #{_readCount}] interval={interval}ms " +
                    $"prevDuration={_lastReadDurationMs}ms gapAfterPrev={gapAfterPrev}ms " +
                    $"gc=g0+{deltaGen0}/g1+{deltaGen1}/g2+{deltaGen2} procCpu(gap)={gapCpuMs:F1}ms");
            }

            // These are the previous Read's timings; a stall is the gap after that read, so its
            // own phases show whether it ran long.
            if (stalled)
            {
                AsioDiagnosticLog.Line(
                    $"[DiagReadBody #{_readCount}] prevDuration={_lastReadDurationMs}ms " +
                    $"preSrc={_lastReadPreSrcMs}ms srcRead={_lastReadSrcReadMs}ms postSrc={_lastReadPostSrcMs}ms");
                AsioDiagnosticLog.Line(
                    $"[DiagReadPost #{_readCount}] postSrc={_lastReadPostSrcMs}ms " +
                    $"p1(vol)={_lastReadPostP1Ms}ms p2(jumpChk)={_lastReadPostP2Ms}ms " +
                    $"p3(bytes)={_lastReadPostP3Ms}ms p4(log)={_lastReadPostP4Ms}ms " +
                    $"p5(snap)={_lastReadPostP5Ms}ms");
            }
            afterLogMs = phase.ElapsedMilliseconds;

            // Millisecond truncation can make the differences negative, so each phase is clamped
            // at zero. In silent branches the unset checkpoints stay 0 and the time lands in the
            // later phases.
            long postSrcMs = phase.ElapsedMilliseconds - preSrcMs - srcReadMs;
            if (postSrcMs < 0)
                postSrcMs = 0;
            long srcEndMs = preSrcMs + srcReadMs;
            long postP1Ms = Math.Max(0L, afterVolumeMs - srcEndMs);
            long postP2Ms = Math.Max(0L, afterJumpCheckMs - afterVolumeMs);
            long postP3Ms = Math.Max(0L, afterBytesMs - afterJumpCheckMs);
            long postP4Ms = Math.Max(0L, afterLogMs - afterBytesMs);
            // P5 is whatever part of postSrc falls after the logging checkpoint.
            long postP5Ms = Math.Max(0L, postSrcMs - (afterLogMs - srcEndMs));

            CaptureReadEndSnapshot(readStartMs, preSrcMs, srcReadMs, postSrcMs, postP1Ms, postP2Ms, postP3Ms, postP4Ms, postP5Ms);
            _readCount++;
            return got;
        }

        /// <summary>
        /// Stores this read's end time, duration and phase split for the next Read's stall logs,
        /// then refreshes the process and captures GC and CPU baselines.
        /// </summary>
        private void CaptureReadEndSnapshot(
            long readStartMs, long preSrcMs, long srcReadMs, long postSrcMs,
            long postP1Ms, long postP2Ms, long postP3Ms, long postP4Ms, long postP5Ms)
        {
            long nowMs = _sw.ElapsedMilliseconds;
            _lastReadDurationMs = nowMs - readStartMs;
            _lastReadEndMs = nowMs;
            _lastReadPreSrcMs = preSrcMs;
            _lastReadSrcReadMs = srcReadMs;
            _lastReadPostSrcMs = postSrcMs;
            _lastReadPostP1Ms = postP1Ms;
            _lastReadPostP2Ms = postP2Ms;
            _lastReadPostP3Ms = postP3Ms;
            _lastReadPostP4Ms = postP4Ms;
            _lastReadPostP5Ms = postP5Ms;
            _diagProcess.Refresh();
            _prevGcGen0 = GC.CollectionCount(0);
            _prevGcGen1 = GC.CollectionCount(1);
            _prevGcGen2 = GC.CollectionCount(2);
            _prevProcCpuTicks = _diagProcess.TotalProcessorTime.Ticks;
        }
    }
}
