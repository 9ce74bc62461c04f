namespace PellaRen.Media.Pov;

/// <summary>
/// Progress checkpoint from a video transcode, reported once per decoded frame.
/// <para>
/// <see cref="Frames"/> is the number of frames written so far and <see cref="Bytes"/>
/// the size the output file would have with those frames.
/// </para>
/// </summary>
public readonly record struct TranscodeProgress(int Frames, long Bytes);
