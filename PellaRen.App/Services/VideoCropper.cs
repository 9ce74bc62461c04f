using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PellaRen.Media;

namespace PellaRen.App.Services;

/// <summary>Probe result for the first video stream of a file.</summary>
public sealed record VideoInfo(
    string Codec,
    string PixelFormat,
    int    Width,
    int    Height)
{
    /// <summary>
    /// WPF's MediaPlayer only decodes 8-bit 4:2:0 video reliably, so that's the test that
    /// matters — not the codec name alone.
    /// </summary>
    public bool IsEightBit420 => PixelFormat is "yuv420p" or "yuvj420p";
}

/// <summary>
/// FFmpeg-backed video crop.
///
/// The clip is scaled so the selected square fills the output, then overlaid at the crop
/// offset onto a black square canvas of the output size.
/// </summary>
public sealed class VideoCropper
{
    /// <summary>Where the resolved ffmpeg binary lives. Settable so tests can point at a fake.</summary>
    public string? FfmpegPathOverride { get; set; }

    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(10);

    public async Task<bool> CropToSquareAsync(
        string sourceVideo, string outMp4,
        CropRect rect, int size, int srcW, int srcH,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        // A non-positive side would make the ratio below meaningless, so it's rejected before any
        // ffmpeg run.
        if (rect.Side <= 0) throw new ArgumentOutOfRangeException(nameof(rect));

        // One ratio across both axes — the selection is square and so is the output, so
        // anamorphic scaling here would silently skew the result.
        double ratio = size / rect.Side;
        // libx264 with yuv420p needs even dimensions. Max(2, …) keeps a tiny result from
        // collapsing to zero.
        int scaledW = Math.Max(2, RoundEven(srcW * ratio));
        int scaledH = Math.Max(2, RoundEven(srcH * ratio));

        // Overlay offsets are ints.
        int x = (int)Math.Round(-rect.X * ratio, MidpointRounding.AwayFromZero);
        // Negative offsets shift the scaled clip up and left so the selection's corner lands at
        // the canvas origin. A selection at X=100 with ratio 2 gives x=-200.
        int y = (int)Math.Round(-rect.Y * ratio, MidpointRounding.AwayFromZero);

        // The lavfi colour source never ends, so shortest=1 makes the output stop with the source
        // clip.
        string filter =
            $"[0:v]scale={scaledW}:{scaledH}[v0];" +
            $"[1:v][v0]overlay=x={x}:y={y}:shortest=1,format=yuv420p[out]";

        // The canvas is the main overlay input, so the output runs at its 30 fps. -an drops any
        // audio.
        var args = new[]
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-i", sourceVideo,
            "-f", "lavfi", "-i", $"color=c=black:s={size}x{size}:r=30",
            "-filter_complex", filter,
            "-map", "[out]", "-an",
            "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
            outMp4,
        };

        return await RunAsync(args, log, ct);
    }

    /// <summary>
    /// Reads codec, pixel format and size of the first video stream from the stream table
    /// ffmpeg writes to stderr when given only an input.
    /// </summary>
    public async Task<VideoInfo?> ProbeAsync(string path, CancellationToken ct = default)
    {
        // With only an input ffmpeg has nothing to write, so the exit code is ignored and only
        // stderr is parsed.
        var (_, stderr) = await RunCoreAsync(
            new[] { "-hide_banner", "-i", path }, null, TimeSpan.FromSeconds(20), ct);

        // First match only. ffmpeg prints one line per stream; further streams would
        // otherwise overwrite these with something we don't want (e.g. cover art).
        foreach (var line in stderr.Split('\n'))
        {
            var streamMatch = VideoStreamRx.Match(line);
            if (!streamMatch.Success) continue;

            var sizeMatch = SizeRx.Match(line);
            var pixMatch  = PixFmtRx.Match(line);

            return new VideoInfo(
                Codec:       streamMatch.Groups["codec"].Value.ToLowerInvariant(),
                PixelFormat: pixMatch.Success ? pixMatch.Value.ToLowerInvariant() : "",
                Width:       sizeMatch.Success ? int.Parse(sizeMatch.Groups["w"].Value) : 0,
                Height:      sizeMatch.Success ? int.Parse(sizeMatch.Groups["h"].Value) : 0);
        }
        return null;
    }

    // ─── Preview / playability ───────
    //
    // WPF's MediaPlayer can't decode GIF or anything that isn't 8-bit 4:2:0 — preview
    // silently fails. Every non-playable source gets transcoded into a playable MP4 first.
    private static readonly string[] AlwaysConvertExts = { ".gif" };

    /// <summary>
    /// True when the source can be shown directly: h264 with 8-bit 4:2:0 pixels.
    /// GIF files are always converted, whatever the probe says.
    /// </summary>
    public static bool IsPreviewPlayable(string path, VideoInfo? info)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // The extension is checked before the probe result, so a GIF is converted even when
        // probing succeeded.
        if (AlwaysConvertExts.Contains(ext)) return false;
        if (info is null) return false;
        return info.Codec == "h264" && info.IsEightBit420;
    }

    public async Task<bool> ConvertToPlayableAsync(
        string source, string outMp4, VideoInfo? info,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        // Never upscale; cap the longest edge at PreviewMaxEdge and keep dimensions even.
        var scale = "trunc(iw/2)*2:trunc(ih/2)*2";
        if (info is { Width: > 0, Height: > 0 })
        {
            // 3840x2160 gives f = 0.5 and therefore 1920:1080. 1280x720 gives f capped at 1, so it
            // stays 1280:720.
            double f = Math.Min(1.0, PreviewMaxEdge / (double)Math.Max(info.Width, info.Height));
            scale = $"{RoundEven(info.Width * f)}:{RoundEven(info.Height * f)}";
        }

        var args = new[]
        {
            "-hide_banner", "-loglevel", "error", "-y",
            "-i", source,
            "-vf", $"scale={scale},setsar=1,format=yuv420p",
            "-c:v", "libx264", "-preset", "veryfast", "-crf", "20", "-pix_fmt", "yuv420p",
            "-an",
            "-movflags", "+faststart",
            outMp4,
        };
        return await RunAsync(args, log, ct);
    }

    private const int PreviewMaxEdge = 1920;

    private static int RoundEven(double v)
    {
        var n = (int)Math.Round(v, MidpointRounding.AwayFromZero);
        // Odd values round up to the next even: 2.5 → 3 → 4, and 719.4 → 719 → 720.
        return n % 2 == 0 ? n : n + 1;
    }

    // ------------------------------------------------------------------

    private async Task<bool> RunAsync(string[] args, IProgress<string>? log, CancellationToken ct)
    {
        var (code, _) = await RunCoreAsync(args, log, Timeout, ct);
        // A timeout or cancellation comes back as -1, so it reads as failure.
        return code == 0;
    }

    /// <summary>Runs ffmpeg and returns its exit code AND everything it wrote to stderr.</summary>
    private async Task<(int Code, string Stderr)> RunCoreAsync(
        string[] args, IProgress<string>? log, TimeSpan timeout, CancellationToken ct)
    {
        var exe = ResolveFfmpeg();

        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        // Both pipes are drained while ffmpeg runs, so a full pipe buffer can't stall it.
        var stderr = new StringBuilder();
        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };

        // Only stderr is kept for parsing. Stdout is only forwarded to the log.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) { stderr.AppendLine(e.Data); log?.Report(e.Data); } };
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) log?.Report(e.Data); };

        proc.Start();
        proc.BeginErrorReadLine();
        proc.BeginOutputReadLine();

        // Bound the run so a stuck ffmpeg can't hang the caller.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            // Cancellation by the caller also lands in the catch below, so the process is killed
            // and -1 is returned instead of throwing.
            await proc.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Kill can throw if ffmpeg exited in the meantime, and that is ignored.
            try { proc.Kill(entireProcessTree: true); } catch { }
            log?.Report($"ffmpeg timed out after {timeout.TotalSeconds:0}s");
            return (-1, stderr.ToString());
        }

        return (proc.ExitCode, stderr.ToString());
    }

    // ------------------------------------------------------------------
    // Probe parsing

    // A video stream entry. Anchored on the full stream header rather than a bare "Video:" so a
    // stream title that happens to contain that word can't match.
    private static readonly Regex VideoStreamRx = new(
        @"Stream #\d+:\d+.*?: Video: (?<codec>[A-Za-z0-9_]+)",
        RegexOptions.Compiled);
    /// <summary>
    /// This requires ", " before the size so other NxM-looking text on the line isn't taken. The
    /// first match wins.
    /// </summary>
    private static readonly Regex SizeRx = new(
        @",\s(?<w>\d{2,5})x(?<h>\d{2,5})\b", RegexOptions.Compiled);
    private static readonly Regex PixFmtRx = new(
        @"\b(yuvj?\d{3}p[a-z0-9]*|gbrp[a-z0-9]*|bgra|rgba|pal8|gray|nv\d+|p0\d+[lb]e)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Resolution order: explicit override, then env var, then next to the app or the
    /// working directory, then walking up to a tools/ffmpeg folder (so `dotnet run` from the
    /// project dir finds it), then PATH.
    /// </summary>
    public string ResolveFfmpeg()
    {
        if (!string.IsNullOrWhiteSpace(FfmpegPathOverride) && File.Exists(FfmpegPathOverride))
            return FfmpegPathOverride!;

        var env = Environment.GetEnvironmentVariable("PELLAREN_FFMPEG");
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env!;

        var roots = new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() };
        foreach (var root in roots)
        {
            var direct = Path.Combine(root, "ffmpeg.exe");
            if (File.Exists(direct)) return direct;

            var dir = new DirectoryInfo(root);
            // This checks up to 8 levels, starting with root itself.
            for (int i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
            {
                var candidate = Path.Combine(dir.FullName, "tools", "ffmpeg", "ffmpeg.exe");
                if (File.Exists(candidate)) return candidate;
            }
        }

        // A bare name leaves lookup to process start. If ffmpeg isn't on PATH, Start throws.
        return "ffmpeg"; // PATH
    }
}
