using GuitarVideoBuilder2.Playback.Output;

// WarmPreflightPool starts this with --warm and keeps it running. Each request line
// "sampleRate channels bitsPerSample deviceId" ('-' for the default endpoint) gets one answer
// line, "OK" or "REFUSED <reason>"; "EXIT" or the end of input ends it.
if (!args.Contains("--warm"))
{
    Console.Error.WriteLine("usage: ExclusivePreflight --warm");
    return 2;
}

while (Console.ReadLine() is { } line && line != "EXIT")
{
    string[] fields = line.Split(' ', 4);
    Console.WriteLine(
        fields.Length == 4
        && int.TryParse(fields[0], out int sampleRate)
        && int.TryParse(fields[1], out int channels)
        && int.TryParse(fields[2], out int bitsPerSample)
            ? ExclusiveFormatCheck.Answer(sampleRate, channels, bitsPerSample, fields[3] == "-" ? null : fields[3])
            : $"{ExclusiveFormatCheck.Refused} malformed request '{line}'");
}
return 0;
