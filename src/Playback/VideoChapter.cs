namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// A single named chapter marker inside a video timeline.
/// </summary>
/// <param name="Start">The offset from the start of the video at which this chapter begins.</param>
/// <param name="Title">A human-readable title for the chapter.</param>
public sealed record VideoChapter(TimeSpan Start, string Title);
