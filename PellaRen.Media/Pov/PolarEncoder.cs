namespace PellaRen.Media.Pov;

/// <summary>
/// Polar-mapping encoder: walks each spoke's <c>Leds</c> LED positions outward from the canvas
/// centre, samples the canvas there, pushes it through the calibrated <see cref="ToneTable"/>,
/// and packs the result into the YST3D plane layout.
/// One instance per model; the per-spoke geometry is computed once at construction and reused for
/// every frame, so encoding a frame is just table lookups and bit writes.
/// </summary>
public sealed class PolarEncoder : IFrameEncoder
{
    private readonly PovModel _model;
    private readonly ToneTable _tone;
    private readonly short[] _sampleX;
    private readonly short[] _sampleY;

    public PolarEncoder(PovModel model, ToneTable tone)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(tone);
        // The tone table is indexed by LED, so its LED count must match the model.
        if (tone.Leds != model.Leds)
            throw new ArgumentException(
                $"tone table is for {tone.Leds} LEDs, model {model.Name} has {model.Leds}");
        if (model.BitDepth != 6)
            throw new NotSupportedException(
                $"only 6-bit models are supported (model {model.Name} is {model.BitDepth}-bit)");

        _model = model;
        _tone = tone;
        (_sampleX, _sampleY) = BuildSampleMap(model);
    }

    public static PolarEncoder ForA11() => new(PovModel.A11, ToneTable.A11);

    public PovModel Model => _model;
    public int CanvasSize => _model.CanvasSize;

    private static (short[] X, short[] Y) BuildSampleMap(PovModel m)
    {
        int total = m.Lines * m.Leds;
        int canvasSize = m.CanvasSize;
        // The canvas is 2 * Leds wide, so the centre pixel index is Leds, which is 48 on the 96px
        // A11 canvas.
        int centre = m.Leds;
        var sampleX = new short[total];
        var sampleY = new short[total];

        // LED r sits (Leds - 1 - r) LED spacings from the centre, spacing chosen so the innermost
        // LED reaches radius Leds on the 2 * Leds canvas.
        double pixelsPerLed = (double)m.Leds / (m.Leds - 1);
        double radiusLimitSquared = (double)m.Leds * m.Leds;  // dx*dx + dy*dy <= Leds*Leds

        for (int j = 0; j < m.Lines; j++)
        {
            double angle = j * 2 * Math.PI / m.Lines;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            for (int r = m.Leds - 1; r >= 0; r--)
            {
                // r = 0 gives mapped = Leds (outermost) and r = Leds - 1 gives 0 (the centre). On
                // A11 the step is 48 / 47, about 1.02 px.
                double mapped = (m.Leds - 1 - r) * pixelsPerLed;

                // Clamp into the canvas.
                int x = (int)Math.Floor(centre + mapped * cos + 0.5);
                // y is subtracted because canvas rows grow downward, so spoke angles run
                // counter-clockwise on the image.
                int y = (int)Math.Floor(centre - mapped * sin + 0.5);
                // On A11, LED 0 at angle 0 lands on x = 96, one past the last column, and is
                // pulled back to 95.
                x = Math.Clamp(x, 0, canvasSize - 1);
                y = Math.Clamp(y, 0, canvasSize - 1);

                // Spoke-major: all Leds entries of spoke j are contiguous.
                int i = j * m.Leds + r;
                // Outside the circle: marked -1 and not driven.
                double dx = x - centre;
                double dy = y - centre;
                // Rounding can push a diagonal point outside the circle. On A11, LED 0 at 45°
                // lands at (82, 14), where dx² + dy² = 2312 > 2304, so it is marked -1. X and Y
                // are always marked together.
                sampleX[i] = dx * dx + dy * dy <= radiusLimitSquared ? (short)x : (short)-1;
                sampleY[i] = dx * dx + dy * dy <= radiusLimitSquared ? (short)y : (short)-1;
            }
        }
        return (sampleX, sampleY);
    }

    public void EncodeFrameInto(ReadOnlySpan<byte> canvasBgr, int stride, Span<byte> dest)
    {
        int leds = _model.Leds;
        int lines = _model.Lines;
        int lineBytes = _model.LineBytes;
        int planes = _model.BitDepth;

        if (stride < CanvasSize * 3)
            throw new ArgumentOutOfRangeException(nameof(stride),
                $"stride {stride} is too small for a {CanvasSize}px BGR canvas");
        // The last row needs only CanvasSize * 3 bytes, not a full stride; for 96px at stride 288
        // that is 27648 bytes.
        if (canvasBgr.Length < stride * (CanvasSize - 1) + CanvasSize * 3)
            throw new ArgumentException(
                $"canvas is {canvasBgr.Length} bytes, too small for {CanvasSize}x{CanvasSize} at stride {stride}",
                nameof(canvasBgr));
        if (dest.Length != _model.FrameImageBytes)
            throw new ArgumentException(
                $"destination is {dest.Length} bytes, expected {_model.FrameImageBytes}", nameof(dest));

        dest.Clear();  // bits that stay 0 are how black LEDs stay black

        for (int line = 0; line < lines; line++)
        {
            int lineOut = line * lineBytes;
            for (int led = 0; led < leds; led++)
            {
                int si = line * leds + led;
                int cx = _sampleX[si];
                // X and Y are set to -1 together, so checking X is enough.
                if (cx < 0) continue;  // outside the circle: this LED is simply not driven
                int px = _sampleY[si] * stride + cx * 3;  // BGR order

                var lineOutSlice = dest.Slice(lineOut, lineBytes);
                // Canvas bytes are B, G, R, so channel 0 in the packed bits is blue. Each LED goes
                // through its own tone curve.
                FrameEncoderExtensions.PackValue(lineOutSlice, leds, planes, led, 0, _tone[led, canvasBgr[px]]);
                FrameEncoderExtensions.PackValue(lineOutSlice, leds, planes, led, 1, _tone[led, canvasBgr[px + 1]]);
                FrameEncoderExtensions.PackValue(lineOutSlice, leds, planes, led, 2, _tone[led, canvasBgr[px + 2]]);
            }
        }
    }

}
