using System.Text.Json;
using FFmpeg.AutoGen;
using GuitarVideoBuilder2.Playback;
using GuitarVideoBuilder2.Playback.Decoding;

namespace GuitarVideoBuilder2.Tests;

public class FormatRulesTests
{
    private static readonly Dictionary<string, string> _formats = new()
    {
        ["hls"] = """{"url":"hls","protocol":"m3u8_native","vcodec":"avc1","acodec":"mp4a","height":720,"tbr":1000}""",
        ["hlsLang"] = """{"url":"hlsLang","protocol":"m3u8","vcodec":"avc1","acodec":"mp4a","height":720,"tbr":3000,"language":"en"}""",
        ["hlsTall"] = """{"url":"hlsTall","protocol":"m3u8","vcodec":"avc1","acodec":"mp4a","height":1440,"tbr":9000}""",
        ["hlsNoHeight"] = """{"url":"hlsNoHeight","protocol":"m3u8","vcodec":"avc1","acodec":"mp4a","tbr":9000}""",
        // No acodec key: read as "none", so this is video-only.
        ["mp4v"] = """{"url":"mp4v","protocol":"https","ext":"mp4","vcodec":"avc1","height":1080,"tbr":2000}""",
        ["webmv"] = """{"url":"webmv","protocol":"https","ext":"webm","vcodec":"vp9","acodec":"none","height":1080,"tbr":2500}""",
        ["m4a"] = """{"url":"m4a","protocol":"https","ext":"m4a","vcodec":"none","acodec":"mp4a","tbr":128}""",
        ["opus"] = """{"url":"opus","protocol":"https","ext":"webm","vcodec":"none","acodec":"opus","tbr":160}""",
        ["prog"] = """{"url":"prog","protocol":"https","ext":"mp4","vcodec":"avc1","acodec":"mp4a","height":720,"tbr":5000}""",
    };

    [Theory]
    // Rule 1: a muxed HLS stream without language wins over a higher-tbr one with language,
    // and over taller or height-less ones.
    [InlineData("hlsLang,hls,hlsTall,hlsNoHeight,mp4v,m4a,prog", "hls", null)]
    // Rule 2: a language-tagged HLS stream still beats DASH.
    [InlineData("hlsLang,hlsTall,mp4v,m4a", "hlsLang", null)]
    // Rule 3: mp4 + m4a win over higher-tbr webm halves and over progressive.
    [InlineData("hlsTall,webmv,mp4v,opus,m4a,prog", "mp4v", "m4a")]
    // Rule 4: without m4a audio, the highest-tbr video of any ext pairs with any audio.
    [InlineData("mp4v,webmv,opus,prog", "webmv", "opus")]
    // Rule 5: video-only with no audio-only entry falls through to progressive.
    [InlineData("mp4v,webmv,prog", "prog", null)]
    public void HlsSelectorAppliesRulesInOrder(string names, string video, string? audio)
    {
        var json = "[" + string.Join(",", names.Split(',').Select(n => _formats[n])) + "]";
        var result = HlsFormatSelector.Select(JsonDocument.Parse(json).RootElement);
        Assert.Equal(new HlsFormatSelector.SelectionResult(video, audio), result);
    }

    [Theory]
    [InlineData("""[{"url":"a","protocol":"https","vcodec":"avc1","acodec":"mp4a","height":1080}]""", 720)]
    [InlineData("""{"formats":[]}""", 1080)]
    public void HlsSelectorReturnsNullWhenEveryRuleMisses(string json, int maxHeight) =>
        Assert.Null(HlsFormatSelector.Select(JsonDocument.Parse(json).RootElement, maxHeight));

    [Theory]
    [InlineData(16, 15, 0, 768, 576)]
    [InlineData(16, 15, 180, 768, 576)]
    // SAR is applied to the stored width before the swap.
    [InlineData(16, 15, 90, 576, 768)]
    [InlineData(16, 15, 270, 576, 768)]
    // A zero SAR part means unknown: square pixels.
    [InlineData(16, 0, 0, 720, 576)]
    public void VideoDisplaySizeAppliesSarThenRotation(int sarNum, int sarDen, int rotation, int width, int height)
    {
        var format = new VideoFormat(720, 576, AVPixelFormat.AV_PIX_FMT_YUV420P, 25,
            SarNum: sarNum, SarDen: sarDen, Rotation: rotation);
        Assert.Equal((width, height), (format.DisplayWidth, format.DisplayHeight));
    }
}
