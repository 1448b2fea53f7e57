using System.IO;
using System.Runtime.Versioning;

namespace GuitarVideoBuilder2.Tests;

/// <summary>
/// WarmPreflightPool keeps one static worker, so its tests share this one class (xunit runs a
/// class's tests one at a time) and each ends with Shutdown. Bash scripts stand in for
/// ExclusivePreflight.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class WarmPreflightPoolTests : IDisposable
{
    /// <summary>Numbers its answers, so a test can tell whether the same process answered.</summary>
    private const string EchoWorker =
        "n=0; while read -r line; do [ \"$line\" = EXIT ] && exit 0; n=$((n+1)); echo \"OK $n $line\"; done";

    private readonly List<string> _scripts = new();

    public void Dispose()
    {
        WarmPreflightPool.Shutdown();
        foreach (string script in _scripts)
            File.Delete(script);
    }

    [Fact]
    public void RunRequest_SendsOneLinePerRequestToTheSameWorker()
    {
        string worker = Script(EchoWorker);

        Assert.Equal("OK 1 48000 2 32 -", WarmPreflightPool.RunRequest(48000, 2, 32, null, worker, 5000));
        Assert.Equal("OK 2 96000 1 24 {0.0.0.00000000}.{a}",
            WarmPreflightPool.RunRequest(96000, 1, 24, "{0.0.0.00000000}.{a}", worker, 5000));
    }

    [Fact]
    public void RunRequest_KillsAWorkerThatDoesNotAnswerInTime_AndTheNextCallStartsAFreshOne()
    {
        string silent = Script("while read -r line; do :; done");

        Assert.Throws<TimeoutException>(() => WarmPreflightPool.RunRequest(48000, 2, 32, null, silent, 300));
        Assert.Equal("OK 1 48000 2 32 -", WarmPreflightPool.RunRequest(48000, 2, 32, null, Script(EchoWorker), 5000));
    }

    [Fact]
    public void RunRequest_ThrowsWhenTheWorkerExitsWithoutAnswering()
    {
        string dying = Script("read -r line; exit 3");

        Assert.Throws<IOException>(() => WarmPreflightPool.RunRequest(48000, 2, 32, null, dying, 5000));
    }

    private string Script(string body)
    {
        string path = Path.Combine(Path.GetTempPath(), $"preflight-worker-{Guid.NewGuid():N}.sh");
        File.WriteAllText(path, "#!/bin/bash\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _scripts.Add(path);
        return path;
    }
}
