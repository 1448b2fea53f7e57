namespace GuitarVideoBuilder2.Playback;

/// <summary>
/// The numbers are explicit so stored or logged values keep their meaning if members are reordered.
/// </summary>
public enum PlaybackState
{
    Idle = 0,
    Loading = 1,
    Ready = 2,
    Playing = 3,
    Paused = 4,
    Stopped = 5,
    Error = 6,
    Ended = 7,
}

/// <summary>
/// Player abstraction shared by the audio and video player hosts.
/// </summary>
public interface IMediaPlayer : IDisposable
{
    /// <summary>
    /// Every change of this value is also raised through StateChanged.
    /// </summary>
    PlaybackState State { get; }
    TimeSpan Position { get; }
    TimeSpan Duration { get; }
    double Volume { get; set; }
    string CurrentPath { get; }
    /// <summary>Chapter markers in the opened file. Empty when the source
    /// carries none.</summary>
    IReadOnlyList<VideoChapter> Chapters { get; }

    event EventHandler<PlaybackState> StateChanged;
    event EventHandler MediaOpened;
    event EventHandler MediaEnded;
    event EventHandler<Exception> ErrorOccurred;

    /// <summary>
    /// The player goes through Loading before it reaches Ready or Error, and MediaOpened fires once
    /// the file is open.
    /// </summary>
    Task OpenAsync(string path, CancellationToken cancellationToken = default);
    void Play();
    void Pause();
    void Stop();
    void Seek(TimeSpan position);
    void Close();
}

/// <summary>
/// Explicit values keep saved key bindings pointing at the same action if members are added or
/// reordered.
/// </summary>
public enum PlaybackAction
{
    PlayPause = 0,
    Stop = 1,
    SeekBack10s = 2,
    SeekForward10s = 3,
    SeekBack1s = 4,
    SeekForward1s = 5,
    VolumeUp = 6,
    VolumeDown = 7,
    MuteToggle = 8,
    FullScreenToggle = 9,
    SeekToStart = 10,
    NextTrack = 11,
    PreviousTrack = 12,
    /// <summary>Jump the playhead to the next chapter's start.</summary>
    ChapterNext = 13,
    /// <summary>
    /// Moves the playhead to the previous chapter's start, mirroring ChapterNext.
    /// </summary>
    ChapterPrev = 14,
    /// <summary>Close the file and return the player to its empty state.</summary>
    Close = 15,
}
