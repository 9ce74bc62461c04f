using System.Diagnostics;

namespace PellaRen.Tests;

internal static class TestSupport
{
    /// <summary>The checkout's root, found by walking up to PellaRen.sln.</summary>
    public static string RepoRoot { get; } = FindRoot();

    /// <summary>ffmpeg's full path from PATH, as PovTranscoder wants it.</summary>
    public static string Ffmpeg { get; } =
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "ffmpeg"))
            .First(File.Exists);

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pellaren-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Makes a clip from ffmpeg's lavfi test source; the arguments after the input.</summary>
    public static string MakeClip(string dir, string fileName, string size, string outputArgs)
    {
        var path = Path.Combine(dir, fileName);
        var psi = new ProcessStartInfo(Ffmpeg,
            $"-hide_banner -loglevel error -y -f lavfi -i testsrc=size={size}:rate=25:duration=1 {outputArgs} \"{path}\"");
        using var process = Process.Start(psi)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return path;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "PellaRen.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>Records reports as they are made (Progress&lt;T&gt; would post them later).</summary>
internal sealed class RecordingProgress<T> : IProgress<T>
{
    public List<T> Reports { get; } = [];
    public void Report(T value) { lock (Reports) Reports.Add(value); }
}
