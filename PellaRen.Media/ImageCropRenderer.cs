using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.Versioning;

namespace PellaRen.Media;

/// <summary>
/// Renders a source image with a square <see cref="CropRect"/> applied into a
/// square output image of <c>outputSize</c> pixels (see the convention on
/// <see cref="CropGeometry"/>). Circle masking, when requested, clips the
/// output to the circle inscribed in the output square.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ImageCropRenderer
{
    /// <summary>
    /// Renders <paramref name="sourcePath"/> (any format <c>System.Drawing</c>
    /// can decode) through <paramref name="rect"/> into a
    /// <paramref name="outputSize"/>-square image and writes it as a JPEG at
    /// <paramref name="outputJpegPath"/> (parent directories are created).
    /// </summary>
    public static void RenderSquareJpeg(
        string sourcePath,
        CropRect rect,
        int outputSize,
        string outputJpegPath,
        long jpegQuality = 92,
        bool circleMask = true)
    {
        using Bitmap source = new(sourcePath);
        // The decoded source is disposed once this call returns.
        RenderSquareJpeg(source, rect, outputSize, outputJpegPath, jpegQuality, circleMask);
    }

    /// <summary>
    /// Same as the <c>string</c> overload, but renders from an already-loaded
    /// <see cref="Image"/> instead of reading the source file from disk.
    /// </summary>
    public static void RenderSquareJpeg(
        Image source,
        CropRect rect,
        int outputSize,
        string outputJpegPath,
        long jpegQuality = 92,
        bool circleMask = true)
    {
        // Checked before rendering, so a bad quality fails without the cost of a render.
        if (jpegQuality is < 1 or > 100)
            throw new ArgumentOutOfRangeException(nameof(jpegQuality));
        using Bitmap rendered = RenderToBitmap(source, rect, outputSize, circleMask);
        string path = EnsureDir(outputJpegPath);
        // First throws InvalidOperationException if no JPEG encoder is registered.
        ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders()
            .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using EncoderParameters encoderParameters = new(1);
        // The JPEG quality parameter is read as a long, which is why jpegQuality is typed long.
        encoderParameters.Param[0] = new EncoderParameter(
            System.Drawing.Imaging.Encoder.Quality, jpegQuality);
        rendered.Save(path, jpeg, encoderParameters);
    }

    /// <summary>
    /// Renders the crop through <see cref="RenderToBitmap(Image,CropRect,int,bool)"/>
    /// (no circle mask), snapshots the bitmap into a tightly-packed, row-major
    /// BGR <c>byte[]</c> of <c>canvasSize * canvasSize * 3</c>, and disposes
    /// the intermediate bitmap.
    /// </summary>
    public static byte[] RenderCanvasBgr(Image source, CropRect rect, int canvasSize)
    {
        using Bitmap rendered = RenderToBitmap(source, rect, canvasSize, circleMask: false);
        // No mask here, so every canvas pixel keeps image content for sampling.
        return PellaRen.Media.Pov.CanvasBuilder.ToBgr(rendered);
    }

    /// <summary>
    /// Variant of <see cref="RenderSquareJpeg(string,CropRect,int,string,long,bool)"/>
    /// that writes a PNG instead of a JPEG.
    /// </summary>
    public static void RenderSquarePng(
        string sourcePath,
        CropRect rect,
        int outputSize,
        string outputPngPath,
        bool circleMask = true)
    {
        using Bitmap source = new(sourcePath);
        using Bitmap rendered = RenderToBitmap(source, rect, outputSize, circleMask);
        rendered.Save(EnsureDir(outputPngPath), ImageFormat.Png);
    }

    /// <summary>
    /// Draws <paramref name="source"/> through <paramref name="rect"/> into a
    /// new <paramref name="outputSize"/>-square 24bpp RGB bitmap over a black
    /// background, scaling by <c>outputSize / rect.Side</c> with bicubic
    /// resampling. With <paramref name="circleMask"/>, drawing is clipped to
    /// the circle inscribed in the output square.
    /// </summary>
    public static Bitmap RenderToBitmap(
        Image source,
        CropRect rect,
        int outputSize,
        bool circleMask = false)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (outputSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputSize));
        if (rect.Side <= 0)
            throw new ArgumentOutOfRangeException(nameof(rect), "Side must be > 0");

        // The bitmap is 24bpp so ToBgr can lock it in its own format.
        Bitmap output = new(outputSize, outputSize, PixelFormat.Format24bppRgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(output);
            // Anything the source doesn't cover stays black, as does anything outside the circle.
            // This includes the bands a Contain rect leaves.
            graphics.Clear(Color.Black);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Half offsets pixel centres by half a pixel. Without it the scaled image is shifted
            // against the crop edge.
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.CompositingQuality = CompositingQuality.HighQuality;

            if (circleMask)
            {
                using GraphicsPath path = new();
                // The ellipse is bounded by the output square, so it is the inscribed circle that
                // InscribedCircle describes.
                path.AddEllipse(0, 0, outputSize, outputSize);
                graphics.SetClip(path);
            }

            // The whole source is drawn scaled and shifted so the rect fills the output, and the
            // rest is clipped. Side 2000 at output 500 gives scale 0.25, and X = 400 gives tx
            // -100.
            float scale = (float)(outputSize / rect.Side);
            float tx = (float)(-rect.X * scale);
            float ty = (float)(-rect.Y * scale);
            graphics.DrawImage(source, new RectangleF(
                tx, ty, source.Width * scale, source.Height * scale));

            return output;
        }
        catch
        {
            // The caller owns the bitmap only on success, so it is disposed on any failure.
            output.Dispose();
            throw;
        }
    }

    private static string EnsureDir(string path)
    {
        // Relative paths resolve against the current directory. A root path has no directory, so
        // nothing is created for it.
        string full = Path.GetFullPath(path);
        string? dir = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        return full;
    }
}
