using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PellaRen.Media.Pov;

/// <summary>
/// Decodes a video with ffmpeg into square BGR24 canvases, one per output frame, ready for
/// <see cref="PolarEncoder.EncodeFrameInto"/>. The part of the source that becomes the square is
/// either the centred square of the whole frame or a caller-supplied crop window.
/// </summary>
public sealed class FfmpegFrameSource
{
    private readonly string _ffmpeg;

    public FfmpegFrameSource(string ffmpegPath)
    {
        // Null or whitespace paths fail here with the same FileNotFoundException as a missing
        // file, so every later Process.Start gets a path that exists.
        if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            throw new FileNotFoundException("ffmpeg.exe not found", ffmpegPath);
        _ffmpeg = ffmpegPath;
    }

    /// <summary>
    /// Yields one frame of the video at a time, each a freshly allocated
    /// <c>canvasSize * canvasSize * 3</c>-byte BGR24 canvas.
    /// </summary>
    public IEnumerable<byte[]> ReadCanvases(string videoPath, int canvasSize, int fps, double maxSeconds = 0,
                                            CancellationToken ct = default)
        => ReadCanvasesCore(videoPath, canvasSize, fps, maxSeconds, null, 0, 0, ct);

    /// <summary>
    /// Same decode/yield contract as <see cref="ReadCanvases(string,int,int,double,CancellationToken)"/>, but every
    /// yielded canvas is black with the square <paramref name="crop"/> window laid on top, instead
    /// of the fitted square of the whole frame. <paramref name="sourceWidth"/> and
    /// <paramref name="sourceHeight"/> are the source frame's dimensions, used to scale the whole
    /// frame so that the crop window fills the canvas.
    /// </summary>
    public IEnumerable<byte[]> ReadCanvases(
        string videoPath, int canvasSize, int fps, double maxSeconds, CropRect crop,
        int sourceWidth, int sourceHeight, CancellationToken ct = default)
    {
        // Side is the divisor of the canvas size below, so it must be positive. These checks run
        // as soon as the method is called, unlike the iterator it hands off to.
        if (crop.Side <= 0) throw new ArgumentOutOfRangeException(nameof(crop), "Side must be > 0");
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), "source size must be positive");

        return ReadCanvasesCore(videoPath, canvasSize, fps, maxSeconds, crop, sourceWidth, sourceHeight, ct);
    }

    /// <summary>
    /// This is an iterator, so the video check and the ffmpeg start happen only on the first
    /// MoveNext. Its finally block runs when enumeration ends or the enumerator is disposed.
    /// </summary>
    private IEnumerable<byte[]> ReadCanvasesCore(
        string videoPath, int canvasSize, int fps, double maxSeconds, CropRect? crop,
        int sourceWidth, int sourceHeight, CancellationToken ct)
    {
        if (!File.Exists(videoPath)) throw new FileNotFoundException("video not found", videoPath);

        var psi = new ProcessStartInfo(_ffmpeg)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-hide_banner");
        psi.ArgumentList.Add("-loglevel");
        psi.ArgumentList.Add("error");
        // Placed before -i, -t limits how much of the input is read; 0 or less reads the whole
        // video. Invariant culture keeps the decimal point a '.' in every locale.
        if (maxSeconds > 0) { psi.ArgumentList.Add("-t"); psi.ArgumentList.Add(maxSeconds.ToString("0.###", CultureInfo.InvariantCulture)); }
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(videoPath);

        if (crop is { } c)
        {
            // Scale the whole source so the crop window's side becomes the canvas size, then lay it
            // over a black canvas shifted so the window lands on the canvas; overlay clips whatever
            // falls outside.
            double scale = canvasSize / c.Side;
            // Example: a 96px canvas with a 48px crop side gives scale 2. A 1920x1080 source then
            // becomes 3840x2160, and a crop at (100, 50) becomes overlay offset (-200, -100).
            int scaledW = Math.Max(2, RoundEven(sourceWidth  * scale));
            int scaledH = Math.Max(2, RoundEven(sourceHeight * scale));
            // Negative of the crop's top-left, so it lands at (0,0) in the canvas.
            int overlayX = (int)Math.Round(-c.X * scale, MidpointRounding.AwayFromZero);
            int overlayY = (int)Math.Round(-c.Y * scale, MidpointRounding.AwayFromZero);
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add("lavfi");
            psi.ArgumentList.Add("-i");
            // The black colour source never ends by itself; shortest=1 on the overlay stops output
            // when the video input runs out.
            psi.ArgumentList.Add($"color=c=black:s={canvasSize}x{canvasSize}:r={fps}");
            psi.ArgumentList.Add("-filter_complex");
            psi.ArgumentList.Add($"[0:v]fps={fps},scale={scaledW}:{scaledH}:flags=bicubic[v0];" +
                                 $"[1:v][v0]overlay=x={overlayX}:y={overlayY}:shortest=1[out]");
            psi.ArgumentList.Add("-map");
            psi.ArgumentList.Add("[out]");
        }
        else
        {
            psi.ArgumentList.Add("-vf");
            // With only a width and height given, ffmpeg centres the crop. The commas inside min()
            // are escaped so they are not read as filter separators.
            psi.ArgumentList.Add($"fps={fps},crop='min(iw\\,ih)':'min(iw\\,ih)',scale={canvasSize}:{canvasSize}:flags=bicubic");
        }
        psi.ArgumentList.Add("-an");          // video only
        psi.ArgumentList.Add("-f");
        psi.ArgumentList.Add("rawvideo");
        psi.ArgumentList.Add("-pix_fmt");
        psi.ArgumentList.Add("bgr24");
        psi.ArgumentList.Add("-");

        var process = Process.Start(psi) ?? throw new InvalidOperationException("could not start ffmpeg");
        try
        {
            // drain stderr in the background so a long stream can't fill a 4 KB pipe and stall
            // ffmpeg mid-write while we're blocked reading stdout
            Task<string> stderrTask = process.StandardError.ReadToEndAsync();
            // For a 96px canvas this is 96 * 96 * 3 = 27648 bytes per frame.
            int frameBytes = canvasSize * canvasSize * 3;
            Stream stdout = process.StandardOutput.BaseStream;

            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // A new array per frame, so a caller may keep every yielded canvas, as the list
                // passed to EncodeSequence needs.
                byte[] frame = new byte[frameBytes];
                int got = ReadFully(stdout, frame);
                // Zero bytes means the stream ended on a frame boundary; a short count means it
                // ended mid-frame.
                if (got == 0) break;
                if (got < frameBytes) throw new InvalidDataException($"ffmpeg produced a partial frame ({got}/{frameBytes} bytes)");
                yield return frame;
            }

            // The exit code is checked only after stdout is exhausted, so a failed run still
            // yields any whole frames it produced first.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"ffmpeg failed ({process.ExitCode}): {stderrTask.GetAwaiter().GetResult()}");
        }
        finally
        {
            process.Dispose();
        }
    }

    private static int RoundEven(double v)
    {
        // ffmpeg's scaler needs even dimensions for the BGR path; round up to even.
        int r = (int)Math.Round(v, MidpointRounding.AwayFromZero);
        // Example: 107.5 rounds to 108; 107.2 rounds to 107 and then goes up to 108.
        return r % 2 == 0 ? r : r + 1;
    }

    /// <summary>
    /// Fills <paramref name="buf"/> as far as the stream allows and returns the number of bytes
    /// read: 0 at end of stream, less than the buffer's length only if the stream ended mid-frame.
    /// </summary>
    private static int ReadFully(Stream s, byte[] buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int n = s.Read(buf, total, buf.Length - total);
            if (n == 0) break;
            total += n;
        }
        return total;
    }

    /// <summary>Best-effort source probe from ffmpeg's stream summary; zeros for anything it can't read.</summary>
    public (double DurationSeconds, int Width, int Height, double Fps) Probe(string videoPath)
    {
        try
        {
            var psi = new ProcessStartInfo(_ffmpeg)
            {
                RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "-hide_banner", "-i", videoPath },
            };
            // No output is requested, so only the stream summary on stderr is used and the exit
            // code is not checked.
            using var p = Process.Start(psi)!;
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();

            double duration = 0;
            // Example: "Duration: 00:01:30.50" gives 90.5 seconds.
            var dm = Regex.Match(err, @"Duration: (\d+):(\d+):(\d+\.\d+)");
            if (dm.Success)
                duration = int.Parse(dm.Groups[1].Value) * 3600 + int.Parse(dm.Groups[2].Value) * 60
                         + double.Parse(dm.Groups[3].Value, CultureInfo.InvariantCulture);

            // The first WxH of 2 to 5 digits anywhere in the text is taken, e.g. "1920x1080".
            var vm = Regex.Match(err, @"(\d{2,5})x(\d{2,5})");
            var fm = Regex.Match(err, @"([\d.]+) fps");
            return (
                duration,
                vm.Success ? int.Parse(vm.Groups[1].Value) : 0,
                vm.Success ? int.Parse(vm.Groups[2].Value) : 0,
                fm.Success ? double.Parse(fm.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
        }
        catch { return (0, 0, 0, 0); }
    }
}
