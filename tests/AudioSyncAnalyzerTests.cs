/*
 * Tests AudioSyncAnalyzer.ComputeOffset on WAV files written byte by byte into a temporary folder,
 * which Dispose deletes after each test. One theory checks that unsupported or malformed headers
 * throw InvalidDataException with a matching message. The other builds a noise signal and a copy
 * delayed by half a second, and checks the offset's size and sign in both argument orders. Write
 * lays out the RIFF chunks, with switches for each malformed case.
 */
using GuitarVideoBuilder2.Media;

namespace GuitarVideoBuilder2.Tests;

public sealed class AudioSyncAnalyzerTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so names such as a.wav are reused safely.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gvb-sync-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("float", "audioFormat=3")]
    [InlineData("pcm24", "24bit")]
    [InlineData("shortFmt", "too small")]
    [InlineData("dataFirst", "before fmt")]
    [InlineData("noData", "Failed to read")]
    public void RefusesWavsItCannotRead(string kind, string message)
    {
        // The sample values do not matter here, because each case differs only in its header
        // layout.
        var samples = new short[100];
        var path = kind switch
        {
            "float" => Write("a.wav", samples, format: 3, bits: 32),
            "pcm24" => Write("a.wav", samples, bits: 24),
            "shortFmt" => Write("a.wav", samples, fmtSize: 14),
            "dataFirst" => Write("a.wav", samples, dataFirst: true),
            _ => Write("a.wav", null),
        };
        var ex = Assert.Throws<InvalidDataException>(() => AudioSyncAnalyzer.ComputeOffset(path, path));
        Assert.Contains(message, ex.Message);
    }

    /// <summary>
    /// The shorter file is the one slid along the longer, so when file1 is the longer one the
    /// lag found is file1's and the sign must flip to stay relative to file1.
    /// </summary>
    [Theory]
    [InlineData(false, 500.0)]
    [InlineData(true, -500.0)]
    public void OffsetIsFile2sDelayRelativeToFile1(bool file1Delayed, double expectedMs)
    {
        // Two seconds of silence with six bursts of 1300 random samples at irregular starts. Seed
        // 7 makes every run identical.
        var signal = new short[2 * AudioSyncAnalyzer.SampleRate];
        var random = new Random(7);
        foreach (double start in new[] { 0.1, 0.35, 0.8, 1.0, 1.55, 1.7 })
            for (int i = 0; i < 1300; i++)
                signal[(int)(start * AudioSyncAnalyzer.SampleRate) + i] = (short)random.Next(-12000, 12000);
        // Prepending SampleRate / 2 zero samples delays the copy by exactly 500 ms, whatever the
        // rate.
        var delayed = new short[AudioSyncAnalyzer.SampleRate / 2].Concat(signal).ToArray();

        // An extended 18-byte fmt chunk and an odd-sized extra chunk must be skipped, not refused.
        var plain = Write("plain.wav", signal, fmtSize: 18, oddChunk: true);
        var late = Write("late.wav", delayed);

        var result = file1Delayed
            ? AudioSyncAnalyzer.ComputeOffset(late, plain)
            : AudioSyncAnalyzer.ComputeOffset(plain, late);
        // A precision of 6 decimals requires exactly 500, so the lag must land on a whole number
        // of samples.
        Assert.Equal(expectedMs, result.OffsetMs, 6);
    }

    private string Write(string name, short[]? samples, short format = 1, short bits = 16,
        int fmtSize = 16, bool dataFirst = false, bool oddChunk = false)
    {
        var path = Path.Combine(_dir, name);
        using var w = new BinaryWriter(File.Create(path));
        // The RIFF size is left 0, and the offset test still expects the file to be read.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        void Data()
        {
            if (samples is null) return;
            w.Write("data"u8); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
        }
        // With dataFirst the data chunk comes before fmt; with null samples no data chunk is
        // written at all, which is the noData case.
        if (dataFirst) Data();
        w.Write("fmt "u8); w.Write(fmtSize);
        w.Write(format); w.Write((short)1); w.Write(AudioSyncAnalyzer.SampleRate);
        w.Write(AudioSyncAnalyzer.SampleRate * bits / 8); w.Write((short)(bits / 8)); w.Write(bits);
        // Only bytes past the basic 16 are padded. fmtSize 14 therefore declares 14 bytes while 16
        // follow, which is the malformed short-fmt case.
        w.Write(new byte[Math.Max(0, fmtSize - 16)]);
        // The LIST chunk declares 3 bytes but 4 are written, the pad byte that RIFF adds after an
        // odd-sized chunk, so the reader must skip it to find data.
        if (oddChunk) { w.Write("LIST"u8); w.Write(3); w.Write(new byte[4]); }
        if (!dataFirst) Data();
        return path;
    }
}
