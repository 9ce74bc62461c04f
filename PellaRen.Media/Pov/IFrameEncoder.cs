using System;

namespace PellaRen.Media.Pov;

/// <summary>
/// What <see cref="PovTranscoder"/> needs to run — a model to describe itself in
/// <b>and</b> something that can encode one canvas.
/// </summary>
public interface IFrameEncoder
{
    /// <summary>
    /// The transcoder takes its frame rate, frame and audio sizes, and header layout from here.
    /// </summary>
    PovModel Model { get; }

    /// The canvas side this encoder reads each frame at.
    int CanvasSize { get; }

    /// <summary>
    /// Encode one frame into an already-allocated buffer — used by
    /// <see cref="PovTranscoder"/>'s per-frame loop so a video encode does not allocate
    /// a new array per frame.
    /// </summary>
    void EncodeFrameInto(ReadOnlySpan<byte> canvasBgr, int stride, Span<byte> dest);
}
