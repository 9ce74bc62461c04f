namespace PellaRen.Media;

/// <summary>
/// Pure geometry for the source-image crop window. No bitmaps, no UI types.
///
/// Output images are squares of <c>outputSize</c> pixels. Output coordinate
/// (px, py) maps to source (R.X + px*R.Side/outputSize, R.Y + py*R.Side/outputSize).
/// </summary>
public static class CropGeometry
{
    /// <summary>
    /// The source point that output coordinate (<paramref name="px"/>,
    /// <paramref name="py"/>) maps to. Both are in output pixels, not in
    /// source pixels.
    /// </summary>
    public static (double X, double Y) OutputToSource(CropRect rect, int outputSize, double px, double py)
    {
        if (outputSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        // Source pixels per output pixel. Side 1200 at outputSize 600 gives 2.0, so output (10,
        // 10) maps to (X + 20, Y + 20).
        double scale = rect.Side / outputSize;
        return (rect.X + px * scale, rect.Y + py * scale);
    }

    /// <summary>
    /// Affine transform mapping source coordinates to viewport coordinates,
    /// for drawing the crop rect as an overlay. <paramref name="viewportPx"/>
    /// is the viewport's side length; the viewport shows exactly
    /// <paramref name="rect"/>.
    /// </summary>
    public static PreviewTransform Preview(CropRect rect, double viewportPx)
    {
        if (viewportPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewportPx));
        if (rect.Side <= 0)
            throw new ArgumentOutOfRangeException(nameof(rect), "Side must be > 0");
        double scale = viewportPx / rect.Side;
        // The offset puts the rect's top-left corner at view (0, 0). X = 100, Side 800 and
        // viewport 400 give scale 0.5 and OffsetX -50.
        return new PreviewTransform(scale, -rect.X * scale, -rect.Y * scale);
    }

    /// <summary>
    /// Center and radius of the circle inscribed in an output square of
    /// <paramref name="outputSize"/> pixels, in output pixels (all three are
    /// <c>outputSize / 2</c>).
    /// </summary>
    public static (int CenterX, int CenterY, int Radius) InscribedCircle(int outputSize)
    {
        if (outputSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        // Integer division, so an odd size rounds down: 101 gives centre and radius 50.
        int center = outputSize / 2;
        return (center, center, center);
    }
}
