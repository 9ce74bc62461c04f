using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PellaRen.Media.Pov;

/// <summary>
/// Builds the canvas the POV encoder reads: a square region of the source
/// scaled to the canvas size with bicubic resampling, as BGR bytes.
/// </summary>
public static class CanvasBuilder
{
    /// <summary>The center square, scaled to <paramref name="canvasSize"/>.</summary>
    public static byte[] FromImage(Image src, int canvasSize)
    {
        ArgumentNullException.ThrowIfNull(src);
        int square = Math.Min(src.Width, src.Height);
        // The centre square, with odd leftover pixels rounded down: 1001×800 starts at x = 100.
        return FromImage(src, new Rectangle((src.Width - square) / 2, (src.Height - square) / 2, square, square), canvasSize);
    }

    /// <summary>
    /// An explicit source crop, scaled to <paramref name="canvasSize"/> in a
    /// single resampling step.
    /// </summary>
    public static byte[] FromImage(Image src, Rectangle sourceSquare, int canvasSize)
    {
        ArgumentNullException.ThrowIfNull(src);
        // The crop's shape is not checked, so a non-square crop is stretched to the square canvas.
        if (sourceSquare.Width <= 0 || sourceSquare.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(sourceSquare), "crop square must be positive");
        // The canvas is filled in one DrawImage from the source, with no intermediate resize.
        using var filled = new Bitmap(canvasSize, canvasSize, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(filled))
        {
            g.Clear(Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, canvasSize, canvasSize), sourceSquare, GraphicsUnit.Pixel);
        }
        return ToBgr(filled);
    }

    /// <summary>
    /// Returns <paramref name="bmp"/>'s pixels as a padding-free BGR
    /// row-major byte[] (width*height*3).
    /// </summary>
    public static byte[] ToBgr(Bitmap bmp)
    {
        ArgumentNullException.ThrowIfNull(bmp);
        int w = bmp.Width, h = bmp.Height;
        int rowBytes = w * 3;
        byte[] bgr = new byte[rowBytes * h];
        // Locking as 24bpp converts other source formats. Rows are copied one at a time because
        // the stride can include padding: width 767 has rowBytes 2301 but stride 2304.
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            for (int y = 0; y < h; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, bgr, y * rowBytes, rowBytes);
        }
        finally { bmp.UnlockBits(data); }
        return bgr;
    }

    /// <summary>Inverse of <see cref="ToBgr"/>: a BGR canvas back to a Bitmap.</summary>
    public static Bitmap ToBitmap(ReadOnlySpan<byte> canvasBgr, int canvasSize)
    {
        // canvasBgr needs canvasSize² × 3 bytes, or Slice throws. The returned bitmap belongs to
        // the caller.
        var bmp = new Bitmap(canvasSize, canvasSize, PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, canvasSize, canvasSize), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            // Marshal.Copy takes an array rather than a span, so each row goes through this
            // buffer.
            byte[] row = new byte[canvasSize * 3];
            for (int y = 0; y < canvasSize; y++)
            {
                canvasBgr.Slice(y * canvasSize * 3, canvasSize * 3).CopyTo(row);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
