/*
 * Estimates the time offset between two 16-bit PCM WAV recordings in four passes, each narrowing
 * the search. ComputeOffset reads both files with ReadWavSamples and turns them into per-sample
 * RMS envelopes. It slides the shorter envelope along the longer one with a subsampled normalized
 * correlation to pick up to ten well-separated candidate offsets. Each candidate is refined sample
 * by sample, then rescored by combining full-length correlation with how well detected onsets line
 * up. The winner is finally adjusted on zero-phase 300–8000 Hz bandpassed waveforms and returned
 * in milliseconds, together with that last correlation.
 */
using System.IO;

namespace GuitarVideoBuilder2.Media;

public static class AudioSyncAnalyzer
{
    /// <summary>
    /// All window, step and tolerance lengths below, and the final millisecond conversion, assume
    /// this rate.
    /// </summary>
    public const int SampleRate = 44100;

    /// <summary>
    /// 441 samples. The envelope keeps one value per input sample, so envelope indices are still
    /// sample positions and the other sample-based constants apply to it unchanged.
    /// </summary>
    private static readonly int EnvelopeWindowSamples = SampleRate / 100; // 10 ms
    private static readonly int CoarseStepSamples = Math.Max(1, SampleRate / 100); // 10 ms
    /// <summary>
    /// Reference overlap of 220500 samples for scaling the coarse subsample step; longer overlaps
    /// get a proportionally larger step.
    /// </summary>
    private static readonly int CoarseSubsampleBaseLen = SampleRate * 5; // 5秒
    /// <summary>
    /// Two coarse candidates closer than 44100 samples (100 coarse steps) count as the same peak.
    /// </summary>
    private static readonly int CandidateMinSeparationSamples = SampleRate * 1; // 1秒
    /// <summary>
    /// Limits the fine and refine correlations to the first 441000 samples of the shorter signal,
    /// which bounds the cost per offset.
    /// </summary>
    private static readonly int FineCorrelationMaxLen = SampleRate * 10;
    /// <summary>
    /// 4410 samples.
    /// </summary>
    private static readonly int OnsetToleranceSamples = SampleRate / 10; // 100 ms
    private static readonly int OnsetHopSamples = Math.Max(1, SampleRate / 100); // 10 ms
    /// <summary>
    /// 5512 samples after integer division; this is the minimum gap between two onsets.
    /// </summary>
    private static readonly int OnsetMinIntervalSamples = SampleRate / 8; // 125 ms
    private const int CoarseSubsampleBaseStep = 8;
    private const int TopCandidateCount = 10;
    /// <summary>
    /// An onset needs a rise over 10 ms of more than 3% of the envelope's peak.
    /// </summary>
    private const double OnsetRiseThresholdRatio = 0.03;
    private const double OnsetNeutralScore = 0.5;
    /// <summary>
    /// The score factor is 0.7 + 0.3 × onset match, so it ranges from 0.7 to 1.0, and a neutral 0.5
    /// gives 0.85.
    /// </summary>
    private const double OnsetScoreBaseWeight = 0.7;
    private const double OnsetScoreVarWeight = 0.3;
    private const double BandpassLowHz = 300.0;
    private const double BandpassHighHz = 8000.0;
    /// <summary>
    /// About 23 ms either side of the onset-scored offset.
    /// </summary>
    private const int RefineRadiusSamples = 1024;
    /// <summary>
    /// The RIFF id, size and WAVE tag take 12 bytes; each chunk header is a 4-character id plus a
    /// 32-bit size.
    /// </summary>
    private const int RiffHeaderBytes = 12;
    private const int ChunkHeaderBytes = 8;
    private const int MinFmtChunkBytes = 16;
    private const short PcmAudioFormat = 1;
    private const short SupportedBitsPerSample = 16;
    private const int BytesPerSample = 2;

    /// <summary>
    /// 2つの音声ファイルのオフセット（遅延）を相互相関で計算する。
    /// 戻り値は file1 を基準とした、file2 の遅延（ミリ秒）。
    /// 正値なら file2 が file1 より遅い、負値なら早い。
    /// ファイル長が異なる場合は短い方を基準としてスライドさせる。
    /// </summary>
    public static SyncResult ComputeOffset(string file1, string file2)
    {
        var samples1 = ReadWavSamples(file1);
        var samples2 = ReadWavSamples(file2);
        // ReadWavSamples also returns an empty array when the file has no data chunk.
        if (samples1.Length == 0 || samples2.Length == 0)
            throw new InvalidDataException("Failed to read audio samples for sync analysis.");

        // エネルギー包絡（短時間 RMS）で粗い相関を取る
        var env1 = ExtractEnvelope(samples1, EnvelopeWindowSamples);
        var env2 = ExtractEnvelope(samples2, EnvelopeWindowSamples);

        // 短い方を基準としてスライドさせる
        bool swapped = env1.Length > env2.Length;
        // From here on, an offset is the position in the longer signal where the shorter signal's
        // first sample lands; swapped records that the longer one is file1, which flips the sign
        // at the end.
        var shortSamples = swapped ? env2 : env1;
        var longSamples = swapped ? env1 : env2;

        // Equal lengths give 0, leaving a single offset to test.
        int maxOffset = Math.Max(0, longSamples.Length - shortSamples.Length);

        // 間引いた粗い相関で候補を抽出する
        int corrLen = shortSamples.Length;
        // Example: a 10 s overlap of 441000 samples gives 8 × 441000 / 220500 = 16; anything up to
        // 5 s keeps the step at 8.
        int innerStep = Math.Max(CoarseSubsampleBaseStep, (int)(CoarseSubsampleBaseStep * (double)corrLen / CoarseSubsampleBaseLen));

        // Energy of the shorter signal at the same subsampled positions, reused for every offset
        // as the fixed half of the normalization.
        double shortEnergyCoarse = 0;
        for (int i = 0; i < corrLen; i += innerStep)
            shortEnergyCoarse += shortSamples[i] * shortSamples[i];

        // Tests offsets 0, 441, 882 and so on up to maxOffset; for example, a maxOffset of 44100
        // gives 101 coarse offsets.
        int count = maxOffset / CoarseStepSamples + 1;

        var results = new double[count];
        // Each index writes only its own slot, so the parallel iterations share nothing mutable.
        Parallel.For(0, count, idx =>
        {
            int o = idx * CoarseStepSamples;
            if (o > maxOffset)
            {
                results[idx] = double.MinValue;
                return;
            }

            double cross = 0, lsq = 0;
            for (int i = 0; i < corrLen; i += innerStep)
            {
                double s = shortSamples[i];
                double l = longSamples[o + i];
                cross += s * l;
                lsq += l * l;
            }

            // The normalized correlation lies between -1 and 1; silence makes the denominator 0,
            // and the score becomes 0 instead of a division by zero.
            double den = Math.Sqrt(shortEnergyCoarse * lsq);
            results[idx] = den > 0 ? cross / den : 0;
        });

        // Greedy pass over the scores from best down: it keeps at most ten indices and skips any
        // within one second of one already kept, so neighbours of the best peak don't crowd out
        // distinct alternatives.
        var ordered = Enumerable.Range(0, count).OrderByDescending(i => results[i]).ToArray();
        var candidates = new List<int>();

        foreach (int idx in ordered)
        {
            if (candidates.Count >= TopCandidateCount) break;

            int offset = idx * CoarseStepSamples;
            if (candidates.Any(c => Math.Abs(offset - c * CoarseStepSamples) < CandidateMinSeparationSamples))
                continue;

            candidates.Add(idx);
        }

        // Unlike the coarse pass, this uses consecutive samples.
        int fineRange = Math.Min(shortSamples.Length, FineCorrelationMaxLen);
        double fineShortEnergy = 0;
        for (int i = 0; i < fineRange; i++)
            fineShortEnergy += shortSamples[i] * shortSamples[i];

        var fineResults = new List<int>();
        foreach (int candidate in candidates)
        {
            int center = candidate * CoarseStepSamples;
            // 粗い探索の1ステップ前後をカバー
            int fineMin = Math.Max(0, center - CoarseStepSamples);
            // Clipping to maxOffset keeps o + i inside the longer array, because i stays below the
            // shorter length; each candidate scans up to 883 offsets.
            int fineMax = Math.Min(maxOffset, center + CoarseStepSamples);
            int fineRangeTotal = fineMax - fineMin + 1;

            double[] fineScores = new double[fineRangeTotal];
            Parallel.For(0, fineRangeTotal, fi =>
            {
                int o = fineMin + fi;
                double cross = 0, lsq = 0;
                for (int i = 0; i < fineRange; i++)
                {
                    double s = shortSamples[i];
                    double l = longSamples[o + i];
                    cross += s * l;
                    lsq += l * l;
                }
                double den = Math.Sqrt(fineShortEnergy * lsq);
                fineScores[fi] = den > 0 ? cross / den : 0;
            });

            // On a tie, the earliest offset wins.
            int bestFi = 0;
            for (int i = 1; i < fineRangeTotal; i++)
                if (fineScores[i] > fineScores[bestFi]) bestFi = i;

            fineResults.Add(fineMin + bestFi);
        }

        // オンセットマッチ. 抽出したオフセットに対してスコアを付与してスコアが高い方を選ぶ。
        var shortOnsets = DetectOnsets(shortSamples);
        var longOnsets = DetectOnsets(longSamples);
        int lenShort = shortSamples.Length;
        double shortEnergy = 0;
        for (int i = 0; i < lenShort; i++)
            shortEnergy += shortSamples[i] * shortSamples[i];

        double bestScore = double.MinValue;
        int bestOffsetFine = 0;
        foreach (int fo in fineResults)
        {
            // Since fo never exceeds maxOffset, the overlap equals lenShort here, and the cached
            // shortEnergy is used.
            int len = Math.Min(lenShort, longSamples.Length - fo);
            double cross = 0, llsq = 0;
            for (int i = 0; i < len; i++)
            {
                double s = shortSamples[i];
                double l = longSamples[fo + i];
                cross += s * l;
                llsq += l * l;
            }
            double lShortEnergy;
            if (len == lenShort)
            {
                lShortEnergy = shortEnergy;
            }
            else
            {
                lShortEnergy = 0;
                for (int i = 0; i < len; i++)
                    lShortEnergy += shortSamples[i] * shortSamples[i];
            }

            double den = Math.Sqrt(lShortEnergy * llsq);
            double corr = den > 0 ? (cross / den) : 0;
            double onsetMatch = ComputeOnsetMatchScore(shortOnsets, longOnsets, fo, OnsetToleranceSamples);

            // Example: corr 0.9 with every onset matched scores 0.9, while corr 0.95 with a 0.2
            // match scores 0.95 × 0.76 = 0.722 and loses.
            double score = corr * (OnsetScoreBaseWeight + OnsetScoreVarWeight * onsetMatch);
            // The strict comparison keeps the earlier entry of fineResults on a tie; that list
            // follows the coarse score order.
            if (score > bestScore)
            {
                bestScore = score;
                bestOffsetFine = fo;
            }
        }

        // バンドパス（300Hz～8000Hz）をかけた波形で最終調整する。
        short[] sortedFile1, sortedFile2;
        // Envelope and sample lengths are equal, so reordering the raw arrays the same way lets
        // the offset found above carry over unchanged.
        if (swapped)
        {
            sortedFile1 = samples2;
            sortedFile2 = samples1;
        }
        else
        {
            sortedFile1 = samples1;
            sortedFile2 = samples2;
        }

        var bpShort = ApplyBandpassFilter(sortedFile1, BandpassLowHz, BandpassHighHz);
        var bpLong = ApplyBandpassFilter(sortedFile2, BandpassLowHz, BandpassHighHz);

        // Clipped at 0 and at the last offset where the shorter bandpassed signal still fits
        // inside the longer one.
        int rMin = Math.Max(0, bestOffsetFine - RefineRadiusSamples);
        int rMax = Math.Min(bpLong.Length - bpShort.Length, bestOffsetFine + RefineRadiusSamples);
        // Keeps rangeTotal at least 1.
        if (rMax < rMin) rMax = rMin;
        int rangeTotal = rMax - rMin + 1;

        int refineRange = Math.Min(bpShort.Length, FineCorrelationMaxLen);
        double bpsShortEnergy = 0;
        for (int i = 0; i < refineRange; i++)
            bpsShortEnergy += bpShort[i] * bpShort[i];

        double[] refineScores = new double[rangeTotal];
        Parallel.For(0, rangeTotal, ri =>
        {
            int o = rMin + ri;
            double cross = 0, llsq = 0;
            for (int i = 0; i < refineRange; i++)
            {
                double s = bpShort[i];
                double l = bpLong[o + i];
                cross += s * l;
                llsq += l * l;
            }
            double den = Math.Sqrt(bpsShortEnergy * llsq);
            refineScores[ri] = den > 0 ? cross / den : 0;
        });

        int refineBest = 0;
        for (int i = 1; i < rangeTotal; i++)
            if (refineScores[i] > refineScores[refineBest]) refineBest = i;

        // finalCorr is the bandpassed correlation at the winning offset, not the blended onset
        // score.
        int finalOffset = rMin + refineBest;
        double finalCorr = refineScores[refineBest];

        // Example: a finalOffset of 22050 gives 500 ms, which becomes -500 ms when file1 was the
        // longer input.
        double offsetMs = swapped
            ? (-finalOffset / (double)SampleRate * 1000.0)
            : (finalOffset / (double)SampleRate * 1000.0);

        return new SyncResult(offsetMs, finalCorr);
    }

    /// <summary>
    /// Centered sliding RMS: the sum of squares is seeded with the first windowSize samples. For
    /// each i, the sample at i + windowSize/2 is added once it lies past that seeded block, and the
    /// one at i - windowSize/2 - 1 is removed. Dividing by windowSize even where the tail has fewer
    /// samples makes the last values taper.
    /// </summary>
    private static double[] ExtractEnvelope(short[] samples, int windowSize)
    {
        var energy = new double[samples.Length];
        double sum = 0;
        int first = Math.Min(windowSize, samples.Length);
        for (int i = 0; i < first; i++)
        {
            double v = samples[i];
            sum += v * v;
        }

        for (int i = 0; i < samples.Length; i++)
        {
            int add = i + windowSize / 2;
            if (add < samples.Length && add >= first)
            {
                double v = samples[add];
                sum += v * v;
            }
            int sub = i - windowSize / 2 - 1;
            if (sub >= 0)
            {
                double v = samples[sub];
                sum -= v * v;
            }
            // Clamps tiny negative sums caused by rounding in repeated additions and subtractions,
            // which keeps the square root valid.
            if (sum < 0) sum = 0;
            energy[i] = Math.Sqrt(sum / windowSize);
        }

        return energy;
    }

    /// <summary>
    /// Checks every 441st index and marks i when its rise over i - 441 exceeds 3% of the maximum
    /// and at least 5512 indices have passed since the last onset. The result is ascending, which
    /// ComputeOnsetMatchScore relies on; empty or silent input yields no onsets.
    /// </summary>
    private static int[] DetectOnsets(double[] envelope)
    {
        if (envelope.Length == 0)
            return Array.Empty<int>();

        double maxEnergy = 0;
        for (int i = 0; i < envelope.Length; i++)
        {
            if (envelope[i] > maxEnergy) maxEnergy = envelope[i];
        }
        if (maxEnergy <= 0)
            return Array.Empty<int>();

        double risingThreshold = maxEnergy * OnsetRiseThresholdRatio;
        var onsets = new List<int>();
        // Starting one minimum interval before 0 lets the first checked index, 441, qualify.
        int lastOnsetIdx = -OnsetMinIntervalSamples;

        for (int i = OnsetHopSamples; i < envelope.Length; i += OnsetHopSamples)
        {
            double rise = envelope[i] - envelope[i - OnsetHopSamples];
            if (rise > risingThreshold && i - lastOnsetIdx >= OnsetMinIntervalSamples)
            {
                onsets.Add(i);
                lastOnsetIdx = i;
            }
        }

        return onsets.ToArray();
    }

    /// <summary>
    /// 短い側の全立ち上がり位置に対し、長い側の立ち上がり位置が tolerance サンプル以内にあるかを数える。
    /// スコアは 0.0～1.0（一致した立ち上がりの割合）。どちらかに立ち上がりが無ければ 0.5。
    /// </summary>
    private static double ComputeOnsetMatchScore(int[] shortOnsets, int[] longOnsets, int offset, int tolerance)
    {
        if (shortOnsets.Length == 0 || longOnsets.Length == 0)
            return OnsetNeutralScore;

        int matched = 0;
        // j only moves forward: short onsets ascend, so a long onset already below an earlier
        // target minus the tolerance can't match any later target.
        int j = 0;

        foreach (int s in shortOnsets)
        {
            // Maps a short onset to the longer signal with the same offset the correlations use.
            int target = s + offset;
            while (j < longOnsets.Length && longOnsets[j] < target - tolerance)
                j++;

            // Each short onset counts at most once; for example, 8 of 10 matched gives 0.8.
            for (int k = j; k < longOnsets.Length && longOnsets[k] <= target + tolerance; k++)
            {
                if (Math.Abs(longOnsets[k] - target) <= tolerance)
                {
                    matched++;
                    break;
                }
            }
        }

        return (double)matched / shortOnsets.Length;
    }

    /// <summary>
    /// Runs a high-pass then a low-pass biquad forward, then the same pair over the reversed
    /// signal. Filtering in both directions cancels the phase shift, so peaks aren't moved in time
    /// and the refined offset isn't biased. It also squares each edge's attenuation.
    /// </summary>
    private static double[] ApplyBandpassFilter(short[] samples, double lowFreq, double highFreq)
    {
        var filtered = new double[samples.Length];
        for (int i = 0; i < samples.Length; i++)
            filtered[i] = samples[i];

        var hpB = ButterworthHighPass(lowFreq);
        var lpB = ButterworthLowPass(highFreq);

        // 1) 正方向
        ApplyBiquadForward(filtered, hpB);
        ApplyBiquadForward(filtered, lpB);

        // 2) 逆順にして、逆方向にもフィルタをかける。
        Array.Reverse(filtered);

        // 3) 再度、正方向（もとの後ろ方向）
        ApplyBiquadForward(filtered, hpB);
        ApplyBiquadForward(filtered, lpB);

        // 4) もと通りにする。
        Array.Reverse(filtered);

        return filtered;
    }

    /// <summary>
    /// Second-order Butterworth section from the bilinear transform: omega = tan(π·fc/fs) prewarps
    /// the cutoff, and k = √2 sets the damping. Everything is divided by a0, and the gain at
    /// Nyquist is 1; for 300 Hz, omega ≈ 0.0214.
    /// </summary>
    private static Biquad ButterworthHighPass(double cutoffFreq)
    {
        double omega = Math.Tan(Math.PI * cutoffFreq / SampleRate);
        double omega2 = omega * omega;
        double k = Math.Sqrt(2.0);
        double norm = 1.0 / (1.0 + k * omega + omega2);
        double b0 = norm, b1 = -2 * norm, b2 = norm;
        double a1 = 2 * (omega2 - 1) * norm;
        double a2 = (1 - k * omega + omega2) * norm;
        return new Biquad(b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// Same denominator as the high-pass, but the numerator is omega² × (1, 2, 1), giving a gain of
    /// 1 at DC; for 8000 Hz, omega ≈ 0.64.
    /// </summary>
    private static Biquad ButterworthLowPass(double cutoffFreq)
    {
        double omega = Math.Tan(Math.PI * cutoffFreq / SampleRate);
        double omega2 = omega * omega;
        double k = Math.Sqrt(2.0);
        double norm = 1.0 / (1.0 + k * omega + omega2);
        double b0 = omega2 * norm, b1 = 2 * omega2 * norm, b2 = omega2 * norm;
        double a1 = 2 * (omega2 - 1) * norm;
        double a2 = (1 - k * omega + omega2) * norm;
        return new Biquad(b0, b1, b2, a1, a2);
    }

    /// <summary>
    /// Direct form I, in place: x1/x2 hold the last two inputs and y1/y2 the last two outputs. All
    /// start at zero, so each pass begins from silence, and the feedback terms are subtracted
    /// because a0 is normalized to 1.
    /// </summary>
    private static void ApplyBiquadForward(double[] data, Biquad c)
    {
        double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double x = data[i];
            double y = c.B0 * x + c.B1 * x1 + c.B2 * x2 - c.A1 * y1 - c.A2 * y2;
            data[i] = y;
            x2 = x1;
            x1 = x;
            y2 = y1;
            y1 = y;
        }
    }

    /// <summary>
    /// Walks the RIFF chunks that follow the 12-byte header without checking that header, and
    /// requires a 16-bit PCM fmt chunk before data. It returns the first data chunk as raw 16-bit
    /// values, with no use made of channel count or rate.
    /// </summary>
    private static short[] ReadWavSamples(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
        using var br = new BinaryReader(fs);

        br.ReadBytes(RiffHeaderBytes);

        bool fmtFound = false;
        // Stops once eight or fewer bytes remain, which is too few for another chunk header.
        while (fs.Position < fs.Length - ChunkHeaderBytes)
        {
            // Chunk ids are ASCII, so four chars consume four bytes.
            string chunkId = new string(br.ReadChars(4));
            int chunkSize = br.ReadInt32();
            if (chunkId == "fmt ")
            {
                if (chunkSize < MinFmtChunkBytes)
                    throw new InvalidDataException($"WAV fmt chunk too small: {chunkSize} bytes.");
                short audioFormat = br.ReadInt16();
                short numChannels = br.ReadInt16();
                int sampleRate = br.ReadInt32();
                int byteRate = br.ReadInt32();
                short blockAlign = br.ReadInt16();
                short bitsPerSample = br.ReadInt16();
                int extraBytes = chunkSize - MinFmtChunkBytes;
                if (extraBytes > 0) br.ReadBytes(extraBytes); // 拡張部分を読み飛ばす
                if ((chunkSize & 1) != 0) br.ReadByte(); // RIFF chunk alignment
                _ = numChannels; _ = sampleRate; _ = byteRate; _ = blockAlign;

                if (audioFormat != PcmAudioFormat)
                    throw new InvalidDataException($"Unsupported WAV format: audioFormat={audioFormat}. Only PCM ({PcmAudioFormat}) is supported.");
                if (bitsPerSample != SupportedBitsPerSample)
                    throw new InvalidDataException($"Unsupported WAV bit depth: {bitsPerSample}bit. Only {SupportedBitsPerSample}bit is supported.");
                fmtFound = true;
                continue;
            }
            if (chunkId == "data")
            {
                if (!fmtFound)
                    throw new InvalidDataException("WAV data chunk found before fmt chunk.");

                // An odd size drops the final byte; if the file ends early, the loop stops and the
                // remaining entries stay zero.
                int sampleCount = chunkSize / BytesPerSample;
                var samples = new short[sampleCount];
                for (int i = 0; i < sampleCount; i++)
                {
                    if (fs.Position + BytesPerSample > fs.Length) break;
                    samples[i] = br.ReadInt16();
                }
                return samples;
            }

            // Skips other chunks, including the pad byte that follows an odd size.
            br.ReadBytes(chunkSize + (chunkSize & 1)); // その他のチャンクは読み飛ばす
        }

        // No data chunk was found; the empty result makes ComputeOffset throw.
        return Array.Empty<short>();
    }

    /// <summary>
    /// Correlation is the normalized correlation from the bandpassed pass, between -1 and 1.
    /// </summary>
    public readonly record struct SyncResult(double OffsetMs, double Correlation);
    /// <summary>
    /// Coefficients of one second-order section whose a0 is 1.
    /// </summary>
    private readonly record struct Biquad(double B0, double B1, double B2, double A1, double A2);
}
