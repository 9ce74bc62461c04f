namespace PellaRen.Media;

/// <summary>
/// A square crop window in source-image pixel coordinates.
///
/// Pure geometry: no bitmaps, no UI types. The editor (UI layer) owns this
/// value and mutates it via the small helper methods below; rendering
/// (<see cref="ImageCropRenderer"/>) turns it into a square output image.
/// </summary>
public readonly record struct CropRect(double X, double Y, double Side)
{
    public double CenterX => X + Side / 2.0;
    public double CenterY => Y + Side / 2.0;

    /// <summary>Square of the given side whose center is (centerX, centerY).</summary>
    public static CropRect FromCenter(double centerX, double centerY, double side)
        => new CropRect(centerX - side / 2.0, centerY - side / 2.0, side);

    /// <summary>
    /// Largest square window that fits inside the source, centered on it.
    /// </summary>
    public static CropRect Cover(int width, int height)
    {
        double side = Math.Min(width, height);
        // A 4000×3000 source gives side 3000 at (500, 0).
        return new CropRect((width - side) / 2.0, (height - side) / 2.0, side);
    }

    /// <summary>
    /// Smallest square window that contains the whole source, centered on it.
    /// </summary>
    public static CropRect Contain(int width, int height)
    {
        double side = Math.Max(width, height);
        // On the shorter axis the offset is negative: 4000×3000 gives (0, -500, 4000). The
        // renderer leaves that band black.
        return new CropRect((width - side) / 2.0, (height - side) / 2.0, side);
    }

    /// <summary>
    /// Offsets are in source pixels and are not clamped. ClampToCover brings the result back inside
    /// the source.
    /// </summary>
    public CropRect Pan(double dxSource, double dySource)
        => this with { X = X + dxSource, Y = Y + dySource };

    /// <summary>
    /// Clamps the rect so it stays inside a <paramref name="width"/> ×
    /// <paramref name="height"/> source: the side is clamped to
    /// [1, min(width, height)], then the position so the rect lies within
    /// the source.
    /// </summary>
    public CropRect ClampToCover(int width, int height)
    {
        // Math.Clamp throws when min > max, so a width or height below 1 throws here.
        double side = Math.Clamp(Side, 1.0, Math.Min(width, height));
        // The side is clamped first, so width - side and height - side are never negative and
        // these ranges stay valid.
        double x = Math.Clamp(X, 0.0, width - side);
        double y = Math.Clamp(Y, 0.0, height - side);
        return new CropRect(x, y, side);
    }

    /// <summary>
    /// Side becomes Side/factor and the rect is re-positioned so the anchor
    /// point (ax, ay) — fractions of the rect's width/height, e.g. the
    /// cursor position — stays put. factor > 1 zooms in, < 1 zooms out.
    /// <paramref name="factor"/> must be > 0.
    /// </summary>
    public CropRect ZoomAt(double factor, double ax = 0.5, double ay = 0.5)
    {
        if (factor <= 0)
            throw new ArgumentOutOfRangeException(nameof(factor), "factor must be > 0");
        double side = Side / factor;
        // The anchor point stays fixed. Side 1000, factor 2 and ax 0.5 give side 500 with X moved
        // by +250, so the centre does not move.
        return new CropRect(X + ax * (Side - side), Y + ay * (Side - side), side);
    }
}
