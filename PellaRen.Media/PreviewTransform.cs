namespace PellaRen.Media;

/// <summary>
/// Affine transform from source-space coordinates to view-space coordinates
/// (pixels within a viewport overlay): view = source * Scale + Offset.
/// </summary>
public readonly record struct PreviewTransform(double Scale, double OffsetX, double OffsetY);
