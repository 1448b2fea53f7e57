using System.Text.Json;

namespace GuitarVideoBuilder2.Playback.Decoding;

// Small helpers for reading typed values out of a yt-dlp `formats[]` element. yt-dlp emits
// fields inconsistently (some key always present, some omitted when null) so each pull needs
// a defensive default — these wrappers keep the call sites readable.
internal static class YtdlpJsonHelper
{
    public static string? ReadString(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var v)) return null;
        // A present key holding null or a non-string value is treated the same as a missing key.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public static int? ReadInt(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var v)) return null;
        // Number values outside Int32, or with a fraction such as 720.5, give null rather than
        // throwing or rounding.
        return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    }

    public static double? ReadDouble(JsonElement obj, string key)
    {
        if (!obj.TryGetProperty(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
    }
}
