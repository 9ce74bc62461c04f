using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PellaRen.Media.Pov;

/// <summary>
/// Reads YST3D bins back for preview. The tone curve is inverted per LED: each 6-bit value maps
/// back to the midpoint of the run of 8-bit inputs that the tone table turns into it, so a decode
/// is only ever approximate.
/// </summary>
public sealed class PovDecoder
{
    private readonly PovModel _model;
    private readonly byte[,] _inverse;

    public PovDecoder(PovModel model, ToneTable tone)
    {
        // The tone table is read only here; after construction only the inverse table is used.
        _model = model;
        _inverse = new byte[model.Leds, 1 << model.BitDepth];
        for (int led = 0; led < model.Leds; led++)
            for (int v = 0; v < 1 << model.BitDepth; v++)
            {
                // first and last 8-bit input that the tone table maps to v
                int first = -1, last = -1;
                // Example: if inputs 40 to 47 all map to v, v decodes to (40 + 47) / 2 = 43.
                for (int input = 0; input < 256; input++)
                    if (tone[led, (byte)input] == v) { if (first < 0) first = input; last = input; }

                // 0 always decodes to black, and a value no input produces also decodes to 0.
                _inverse[led, v] = v == 0 || first < 0 ? (byte)0 : (byte)((first + last) / 2);
            }
    }

    public static PovDecoder ForA11() => new(PovModel.A11, ToneTable.A11);

    /// <summary>Number of whole frames between the header and the 32 KiB zero pad.</summary>
    public int FrameCount(ReadOnlySpan<byte> bin)
    {
        // A trailing partial frame is not counted. For a one-frame A11 file: (66972 - 204 - 32768)
        // / 34000 = 1.
        int frames = bin.Length - _model.HeaderAddress - _model.TailPadding;
        return frames > 0 ? frames / _model.FrameBytes : 0;
    }

    public string Describe(ReadOnlySpan<byte> bin)
    {
        if (bin.Length < 14 || !bin.Slice(0, 5).SequenceEqual("YST3D"u8))
            return "not a YST3D file";
        int count = FrameCount(bin);
        // Header fields come from the file itself, while the frame count uses this decoder's
        // model. Example: 100 frames at 20 fps reads "5.0s".
        string motion = count <= 1 ? "still" : $"{count / (double)bin[6]:0.0}s";
        return $"YST3D  leds={bin[5]} fps={bin[6]} bit={bin[7]} dir={bin[8]}  frames={count}  {bin.Length:n0} bytes  ({motion})";
    }

    /// <summary>
    /// Renders a frame as a square 24-bit bitmap: every pixel inside the ring is mapped back to its
    /// spoke and LED, everything outside stays black.
    /// </summary>
    public Bitmap RenderFrame(ReadOnlySpan<byte> bin, int frameIndex, int size)
    {
        int leds = _model.Leds;
        int lines = _model.Lines;
        int bits = _model.BitDepth;
        int addr = _model.HeaderAddress + frameIndex * _model.FrameBytes;
        // Only the frame's image bytes must lie inside bin; its AudioFill bytes are not read.
        if (frameIndex < 0 || addr + _model.FrameImageBytes > bin.Length)
            throw new ArgumentOutOfRangeException(nameof(frameIndex));

        // All spokes are decoded once up front, so the per-pixel loop below is only lookups.
        var pixels = new byte[lines, leds, 3];  // (spoke, led, channel)
        for (int spoke = 0; spoke < lines; spoke++)
        {
            int spokeAddr = addr + spoke * _model.LineBytes;
            for (int p = 0; p < leds; p++)
            {
                for (int channel = 0; channel < 3; channel++)
                {
                    int got = 0;
                    for (int plane = 0; plane < bits; plane++)
                    {
                        // plane 0 holds the most significant bit.
                        int bit = plane * leds * 3 + p * 3 + channel;  // MSB-first, as packed by the encoder
                        if ((bin[spokeAddr + (bit >> 3)] & (0x80 >> (bit & 7))) != 0)
                            got |= 1 << (bits - 1 - plane);
                    }
                    pixels[spoke, p, channel] = _inverse[p, got];
                }
            }
        }

        var bmp = new Bitmap(size, size, PixelFormat.Format24bppRgb);
        var data = bmp.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try
        {
            double center = size / 2.0;
            // canvas-unit spacing between adjacent LEDs; pixels farther out than the ring stay black.
            double dr = (double)leds / (leds - 1);
            // The row spans the full padded stride and is cleared for every row, so skipped pixels
            // and padding stay black.
            var row = new byte[data.Stride];
            for (int y = 0; y < size; y++)
            {
                Array.Clear(row);
                for (int x = 0; x < size; x++)
                {
                    double ex = x + 0.5 - center, ey = y + 0.5 - center;
                    // Scaled so the bitmap's inscribed circle has radius leds, the encoder's
                    // canvas units.
                    double radius = Math.Sqrt(ex * ex + ey * ey) / (size / 2.0) * leds;
                    if (radius > leds) continue;  // outside the ring: no LED lights here
                    // Inverts the encoder's spacing: the centre gives LED leds - 1 and radius leds
                    // gives LED 0.
                    int p = (int)Math.Round(leds - 1 - radius / dr);
                    if (p < 0 || p >= leds) continue;
                    double angle = Math.Atan2(-ey, ex);  // y flips so angles run counter-clockwise, like the encoder
                    if (angle < 0) angle += 2 * Math.PI;
                    // An angle just under 2π rounds to lines and wraps back to spoke 0.
                    int spoke = (int)Math.Round(angle / (2 * Math.PI) * lines) % lines;
                    // Format24bppRgb stores each pixel as B, G, R in memory, the same order as the
                    // encoded channels.
                    row[x * 3] = pixels[spoke, p, 0];  // B
                    row[x * 3 + 1] = pixels[spoke, p, 1];  // G
                    row[x * 3 + 2] = pixels[spoke, p, 2];  // R
                }
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
        }
        finally { bmp.UnlockBits(data); }
        // The caller owns the returned bitmap and disposes it.
        return bmp;
    }

}
