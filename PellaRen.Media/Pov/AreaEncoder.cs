using System.Collections.Concurrent;

namespace PellaRen.Media.Pov;

/// <summary>
/// Area-sampling frame encoder.
///
/// For each LED cell (device line × LED) the canvas pixels its footprint covers,
/// and their weights, depend only on the model and the canvas size, so they are
/// computed once and the per-frame work is a weighted gather.
/// </summary>
public sealed class AreaEncoder : IFrameEncoder
{
    /// <summary>Default canvas side in pixels.</summary>
    public const int DefaultCanvasSize = 768;

    /// <summary>Sub-samples per axis of each cell's footprint.</summary>
    public const int SubSamples = 6;

    private readonly PovModel _model;
    private readonly int _canvas;
    private readonly double[] _light;
    private readonly double[] _dimming;
    private readonly Taps _taps;

    public AreaEncoder(PovModel model, ToneTable tone, int canvasSize = DefaultCanvasSize)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(tone);
        if (tone.Leds != model.Leds)
            throw new ArgumentException($"tone table is for {tone.Leds} LEDs, model {model.Name} has {model.Leds}");
        if (model.BitDepth != 6)
            throw new NotSupportedException($"only 6-bit models are supported (model {model.Name} is {model.BitDepth}-bit)");
        if (canvasSize < model.CanvasSize)
            throw new ArgumentOutOfRangeException(nameof(canvasSize), $"canvas must be at least {model.CanvasSize}px");

        _model = model;
        _canvas = canvasSize;
        // Turns each byte into a fractional level on tone row 0, so area averages are taken before
        // any rounding.
        _light = ContinuousCurve(tone);
        int max = (1 << model.BitDepth) - 1;
        _dimming = new double[model.Leds];
        for (int b = 0; b < model.Leds; b++)
            _dimming[b] = (double)tone[b, 255] / max;
        // Taps are shared by every encoder with the same model and canvas size. GetOrAdd may run
        // Build more than once under contention, but only one result is kept.
        _taps = TapCache.GetOrAdd((model, canvasSize), static key => Taps.Build(key.model, key.canvasSize));
    }

    public static AreaEncoder ForA11(int canvasSize = DefaultCanvasSize)
        => new AreaEncoder(PovModel.A11, ToneTable.A11, canvasSize);

    public PovModel Model => _model;
    public int CanvasSize => _canvas;

    public void EncodeFrameInto(ReadOnlySpan<byte> canvasBgr, int stride, Span<byte> dest)
    {
        int leds = _model.Leds;
        int lines = _model.Lines;
        int lineBytes = _model.LineBytes;
        int bits = _model.BitDepth;
        int max = (1 << bits) - 1;
        if (stride < _canvas * 3)
            throw new ArgumentOutOfRangeException(nameof(stride), $"stride {stride} is too small for a {_canvas}px BGR canvas");
        // The last row needs only _canvas * 3 bytes and not a full stride. For canvas 768 at
        // stride 2304 the minimum is 2304 × 767 + 2304.
        if (canvasBgr.Length < stride * (_canvas - 1) + _canvas * 3)
            throw new ArgumentException($"canvas is {canvasBgr.Length} bytes, too small for {_canvas}x{_canvas} at stride {stride}", nameof(canvasBgr));
        if (dest.Length != _model.FrameImageBytes)
            throw new ArgumentException($"destination is {dest.Length} bytes, expected {_model.FrameImageBytes}", nameof(dest));

        dest.Clear();

        int[] cellStart = _taps.CellStart;
        short[] xs = _taps.X;
        short[] ys = _taps.Y;
        double[] fractions = _taps.Weight;
        double[] light = _light;
        for (int line = 0; line < lines; line++)
        {
            Span<byte> lineSlot = dest.Slice(line * lineBytes, lineBytes);
            for (int led = 0; led < leds; led++)
            {
                // Cells are line-major, matching the order Taps.Build fills CellStart.
                int cell = line * leds + led;
                double sumB = 0, sumG = 0, sumR = 0;
                for (int i = cellStart[cell], end = cellStart[cell + 1]; i < end; i++)
                {
                    int offset = ys[i] * stride + xs[i] * 3;
                    double fraction = fractions[i];
                    // Each cell's fractions sum to 1, so every sum is a weighted mean on the row-0
                    // level scale.
                    sumB += fraction * light[canvasBgr[offset]];
                    sumG += fraction * light[canvasBgr[offset + 1]];
                    sumR += fraction * light[canvasBgr[offset + 2]];
                }
                // Scales the row-0 level down to this LED's own full-scale range.
                double dim = _dimming[led];
                // Channels 0, 1 and 2 are B, G and R, in the canvas byte order.
                FrameEncoderExtensions.PackValue(lineSlot, leds, bits, led, 0, Quantize(sumB * dim, max));
                FrameEncoderExtensions.PackValue(lineSlot, leds, bits, led, 1, Quantize(sumG * dim, max));
                FrameEncoderExtensions.PackValue(lineSlot, leds, bits, led, 2, Quantize(sumR * dim, max));
            }
        }
    }

    /// <summary>
    /// Rounds half up and clamps, so 31.5 becomes 32 and negatives become 0.
    /// </summary>
    private static int Quantize(double v, int max) => (int)Math.Clamp(Math.Floor(v + 0.5), 0, max);

    /// <summary>
    /// The tone table's first row in continuous form: one breakpoint per run of
    /// equal value (the end of the zero run, the start of the maximum run, and
    /// the midpoint of every other run), linearly interpolated between
    /// consecutive breakpoints and held flat beyond the first and last.
    /// </summary>
    internal static double[] ContinuousCurve(ToneTable tone)
    {
        // The top level is taken at input 255. The zero run is anchored at its last index and the
        // max run at its first, so the curve leaves 0 late and reaches max early.
        int max = tone[0, 255];
        var breakpoint = new List<double>();
        var value = new List<double>();
        // The inner loop always advances at least once, so breakpoints strictly increase and every
        // slope below has a nonzero denominator.
        for (int i = 0; i < 256; )
        {
            int v = tone[0, (byte)i];
            int first = i;
            while (i < 256 && tone[0, (byte)i] == v) i++;
            int last = i - 1;
            // Zeros on 0..9 followed by 1 on 10..13 give breakpoints 9 and 11.5.
            breakpoint.Add(v == 0 ? last : v == max ? first : (first + last) / 2.0);
            value.Add(v);
        }
        var curve = new double[256];
        for (int b = 0; b < 256; b++)
        {
            // Inputs outside the first and last breakpoints are held flat.
            if (b <= breakpoint[0]) curve[b] = value[0];
            else if (b >= breakpoint[^1]) curve[b] = value[^1];
            else
            {
                int s = 0;
                while (breakpoint[s + 1] <= b) s++;
                double slope = (value[s + 1] - value[s]) / (breakpoint[s + 1] - breakpoint[s]);
                curve[b] = slope * (b - breakpoint[s]) + value[s];
            }
        }
        return curve;
    }

    private static readonly ConcurrentDictionary<(PovModel model, int canvasSize), Taps> TapCache = new();

    private sealed class Taps
    {
        public required int[] CellStart { get; init; }
        public required short[] X { get; init; }
        public required short[] Y { get; init; }
        public required double[] Weight { get; init; }

        /// <summary>
        /// Where each sub-sample of each cell lands on the canvas depends on the
        /// model and the canvas size but not on the image or the frame, so it is
        /// computed once per (model, canvas) and shared by every frame.
        /// </summary>
        public static Taps Build(PovModel m, int canvasSize)
        {
            int leds = m.Leds;
            int lines = m.Lines;
            int sub = SubSamples;
            // The rotation centre sits at model coordinate leds on both axes. Scale turns model
            // units to canvas pixels, so a 768 canvas over the A11's 96 model canvas gives 8.0.
            double center = leds;
            double scale = canvasSize / (double)m.CanvasSize;
            // Sub-sample offsets from the cell centre, in cell units.
            double[] centerOffset = new double[sub];
            for (int i = 0; i < sub; i++)
                centerOffset[i] = (i + 0.5) / sub - 0.5;

            // Per cell, the canvas pixels it lands on and what fraction of its
            // footprint lands there, in first-touched order.
            var cellStart = new int[lines * leds + 1];
            var xs = new List<short>(lines * leds * 64);
            var ys = new List<short>(lines * leds * 64);
            var fraction = new List<double>(lines * leds * 64);
            // These are reused for every cell and cleared at its start.
            var acc = new Dictionary<int, double>(4 * sub * sub);
            var order = new List<int>(4 * sub * sub);
            for (int line = 0; line < lines; line++)
            {
                double angle = line * 2 * Math.PI / lines;
                for (int led = 0; led < leds; led++)
                {
                    acc.Clear();
                    order.Clear();
                    // LED 0 is the outermost, at radius leds - 0.5, and the last LED is at 0.5.
                    double ledRadius = leds - 0.5 - led;
                    double weight = 0;
                    for (int r = 0; r < sub; r++)
                    {
                        // Sub-samples that would cross the centre are clamped to radius 0.
                        double radius = Math.Max(ledRadius + centerOffset[r], 0);
                        // Weighting by radius approximates each polar sub-cell's area. The tiny
                        // bias keeps the total weight above zero, which the division below relies
                        // on.
                        double radial = radius + 1e-9;
                        for (int a = 0; a < sub; a++)
                        {
                            double angular = angle + centerOffset[a] * (2d * Math.PI / lines);
                            double u = (center + radius * Math.Cos(angular)) * scale;
                            // Canvas y grows downward, hence the minus: angle 0 points right and
                            // angles increase counter-clockwise on screen.
                            double v = (center - radius * Math.Sin(angular)) * scale;
                            weight += radial;
                            // The -0.5 moves to pixel-centre coordinates for bilinear sampling.
                            // The clamp keeps samples past the edge on the edge pixel.
                            double x = Math.Clamp(u - 0.5, 0, canvasSize - 1);
                            double y = Math.Clamp(v - 0.5, 0, canvasSize - 1);
                            int x0 = (int)Math.Floor(x);
                            int y0 = (int)Math.Floor(y);
                            // At the right or bottom edge x1 equals x0, and Add folds both weights
                            // onto the same pixel.
                            int x1 = Math.Min(x0 + 1, canvasSize - 1);
                            int y1 = Math.Min(y0 + 1, canvasSize - 1);
                            double bx = x - x0;
                            double by = y - y0;
                            Add(acc, order, y0 * canvasSize + x0, radial * (1 - bx) * (1 - by));
                            Add(acc, order, y0 * canvasSize + x1, radial * bx * (1 - by));
                            Add(acc, order, y1 * canvasSize + x0, radial * (1 - bx) * by);
                            Add(acc, order, y1 * canvasSize + x1, radial * bx * by);
                        }
                    }
                    foreach (int pixel in order)
                    {
                        // Coordinates are stored as short, so the canvas side must not exceed
                        // 32767.
                        xs.Add((short)(pixel % canvasSize));
                        ys.Add((short)(pixel / canvasSize));
                        // Dividing by the total weight makes each cell's fractions sum to 1.
                        fraction.Add(acc[pixel] / weight);
                    }
                    // CellStart[0] stays 0, and each cell's taps span CellStart[cell] up to
                    // CellStart[cell + 1].
                    cellStart[line * leds + led + 1] = xs.Count;
                }
            }
            return new Taps { CellStart = cellStart, X = xs.ToArray(), Y = ys.ToArray(), Weight = fraction.ToArray() };
        }

        private static void Add(Dictionary<int, double> acc, List<int> order, int pixel, double w)
        {
            // Zero-weight taps are skipped so they never appear in a cell's pixel list.
            if (w == 0) return;
            if (acc.TryGetValue(pixel, out var have)) acc[pixel] = have + w;
            else { acc[pixel] = w; order.Add(pixel); }
        }
    }
}
