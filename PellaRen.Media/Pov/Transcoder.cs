using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;

namespace PellaRen.Media.Pov;

/// <summary>
/// Source file → finished <c>.bin</c>.  Image or video, any size, always lands on the
/// encoder's <see cref="PovModel"/>.
///
/// <para>This is the only class a UI needs.  The square canvas and its byte order are
/// internal: the rest of PellaRen thinks in normal images.</para>
/// </summary>
public sealed class PovTranscoder
{
    private readonly IFrameEncoder _encoder;

    /// <summary>
    /// A null encoder fails here rather than on the first encode.
    /// </summary>
    public PovTranscoder(IFrameEncoder encoder)
        => _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));

    /// <summary>
    /// Transcoder for the A11.
    /// <para>
    /// <paramref name="sampling"/> picks how each LED's colour is chosen from the frame —
    /// <see cref="PovSampling.Area"/> by default,
    /// <see cref="PovSampling.Vendor"/> to use the vendor's sampling instead.
    /// </para>
    /// </summary>
    public static PovTranscoder ForA11(PovSampling sampling = PovSampling.Area)
        => new(sampling == PovSampling.Vendor
            ? PolarEncoder.ForA11()
            : AreaEncoder.ForA11(AreaEncoder.DefaultCanvasSize));

    /// The model the output file is written for.
    public PovModel Model => _encoder.Model;

    /// Side, in pixels, of the square BGR canvas a source is scaled onto before the encoder
    /// sees it.
    public int CanvasSize => _encoder.CanvasSize;

    // Still image → one encoded still.
    public byte[] EncodeImageFile(string path)
    {
        // The image is disposed when the method returns, after the canvas has been built from it.
        using var img = Image.FromFile(path);
        var canvas = CanvasBuilder.FromImage(img, _encoder.CanvasSize);
        // Packed BGR uses three bytes per pixel with no row padding, so a 100-pixel side gives a
        // 300-byte stride.
        var canvasStride = _encoder.CanvasSize * 3;
        return _encoder.EncodeStill(canvas, canvasStride);
    }

    public byte[] EncodeCanvas(ReadOnlySpan<byte> canvasBgr)        // CanvasSize²×3 BGR
        => _encoder.EncodeStill(canvasBgr, _encoder.CanvasSize * 3);

    /// <summary>
    /// Video → animation at the model's frame rate.  Needs ffmpeg (pass its path).
    /// <para>
    /// Audio is a zero fill here.
    /// </para>
    /// </summary>
    public byte[] EncodeVideoFile(string path, string ffmpegPath,
                                  double maxSeconds = 0, IProgress<TranscodeProgress>? progress = null,
                                  CancellationToken ct = default)
    {
        var source = new FfmpegFrameSource(ffmpegPath);
        var canvases = source.ReadCanvases(path, _encoder.CanvasSize, Model.Fps, maxSeconds, ct);
        return EncodeFrames(canvases, progress);
    }

    /// <summary>
    /// Video → animation, with an explicit crop in source-pixel space.
    /// <para>
    /// Only what falls inside the crop is used.  Caller gives the source's true
    /// dimensions since the crop is specified against them, then the
    /// <paramref name="maxSeconds"/> time cap and an optional <paramref name="progress"/>
    /// callback reporting frames written so far plus the running file size.
    /// </para>
    /// </summary>
    public byte[] EncodeVideoFile(string path, string ffmpegPath, double maxSeconds, CropRect crop,
                                  int sourceWidth, int sourceHeight,
                                  IProgress<TranscodeProgress>? progress = null, CancellationToken ct = default)
    {
        var source = new FfmpegFrameSource(ffmpegPath);
        var canvases = source.ReadCanvases(path, _encoder.CanvasSize, Model.Fps, maxSeconds,
                                           crop, sourceWidth, sourceHeight, ct);
        return EncodeFrames(canvases, progress);
    }

    /// <summary>
    /// Pulls canvases off a prepared frame stream, encodes each one followed by a zero
    /// audio fill, and packs them into a ready <c>.bin</c> with the header written at the
    /// start and the frames at <see cref="Pov.PovModel.HeaderAddress"/>.
    /// </summary>
    private byte[] EncodeFrames(IEnumerable<byte[]> canvases,
                                IProgress<TranscodeProgress>? progress)
    {
        // MemoryStream just to learn the final frame count — the header needs the count,
        // and video length is only known once ffmpeg hands over the last canvas.
        var framesMs = new MemoryStream();
        // One frame's worth of bytes, reused for every canvas rather than allocated per frame.
        var frameBuf = new byte[Model.FrameImageBytes];
        // Audio fill is constant zero, so allocate it once and reuse it for every frame.
        var audioFill = new byte[Model.AudioFill];
        int frames = 0;

        foreach (var canvas in canvases)
        {
            // frameBuf is overwritten on every pass, and MemoryStream.Write copies it out before
            // the next frame reuses it. The stride is CanvasSize×3 because canvases are packed BGR
            // rows, three bytes per pixel.
            _encoder.EncodeFrameInto(canvas, _encoder.CanvasSize * 3, frameBuf);
            framesMs.Write(frameBuf);
            framesMs.Write(audioFill);
            frames++;

            // Size of the file as it would be with the frames written so far, header and
            // tail padding included.  Only reported when a caller asked.
            progress?.Report(new TranscodeProgress(frames,
                Model.HeaderAddress + framesMs.Length + Model.TailPadding));
        }

        // An input that yields no canvases would otherwise become a header-only file, so it is
        // rejected.
        if (frames == 0)
            throw new InvalidDataException("no frames decoded — is this a video file?");

        // The file is sized only now because FileSize needs the frame count, which is known once
        // the loop has drained every canvas.
        var file = new byte[Model.FileSize(frames)];
        FrameEncoderExtensions.WriteHeader(Model, file);
        // GetBuffer exposes the stream's whole backing array, which can be longer than what was
        // written, so only Length bytes are copied, starting at HeaderAddress after the header.
        framesMs.GetBuffer().AsSpan(0, (int)framesMs.Length)
                .CopyTo(file.AsSpan(Model.HeaderAddress));
        return file;
    }
}

/// <summary>
/// How an encoder picks each emitter's colour out of the source canvas.
/// </summary>
public enum PovSampling
{
    /// <summary>
    /// Default: area sampling (<see cref="AreaEncoder"/>).
    /// </summary>
    Area,

    /// <summary>
    /// The vendor's sampling (<see cref="PolarEncoder"/>).
    /// </summary>
    Vendor,
}
