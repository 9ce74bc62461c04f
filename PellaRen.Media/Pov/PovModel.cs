namespace PellaRen.Media.Pov;

/// <summary>
/// Geometry and header constants for one projector model. A model is a set of values, not a type:
/// the encoder, decoder and UI all read the same instance.
/// </summary>
public sealed record PovModel(
    string Name,
    int Leds,            // LEDs per spoke
    int Lines,           // spokes per rev
    int BitDepth,        // bit planes per colour channel
    int Fps,
    int AudioFill,       // bytes per frame that follow the image data
    byte AudioRate = 32,  // header's audio sample-rate code
    byte Direction = 0,  // header's spin-direction byte
    uint Para = 0xD26B9F0F)  // header constant, also drives HeaderAddress
{
    /// <summary>
    /// 96 for A11; the polar map puts its centre at pixel Leds.
    /// </summary>
    public int CanvasSize => Leds * 2;

    /// <summary>Bytes per spoke: <c>Leds</c> LEDs x 3 color channels x <c>BitDepth</c> planes.</summary>
    public int LineBytes => Leds * 3 * BitDepth / 8;

    /// <summary>Bytes of image data in one frame (excluding <see cref="AudioFill"/>).</summary>
    public int FrameImageBytes => LineBytes * Lines;

    /// <summary>Bytes one frame occupies in the file, including its <see cref="AudioFill"/> slack.</summary>
    public int FrameBytes => FrameImageBytes + AudioFill;

    /// <summary>Size of the zero pad after the last frame.</summary>
    public int TailPadding => 32768;

    /// <summary>Byte offset of frame 0: <c>((para >> 16 ^ 22867) + (para &amp; 65535 ^ 21504 + Leds)) / Fps / BitDepth + 20</c>, every divide truncating, the sum masked to 16 bits first and the result rounded down to a multiple of 4.</summary>
    public int HeaderAddress
    {
        get
        {
            // Example for A11: hi = 35640, lo = 52031, the masked sum is 22135, and 22135 / 20 / 6
            // = 184. Adding 20 gives 204, already a multiple of 4. Fps and BitDepth must be
            // nonzero.
            uint hi = (Para >> 16) ^ 22867;
            int lo = (int)(Para & 0xFFFF) ^ (21504 + Leds);
            // The mask keeps the sum in 16 bits: for A11, 87671 becomes 22135.
            int sum = (int)((hi + (uint)lo) & 0xFFFF);
            return (sum / Fps / BitDepth + 20) & 0xFFFC;
        }
    }

    /// <summary>Expected file size for <paramref name="frames"/> frames.</summary>
    public int FileSize(int frames) => HeaderAddress + FrameBytes * frames + TailPadding;

    /// <summary>The A11: 48 LEDs x 300 spokes, 6 bits, 20 fps.</summary>
    public static readonly PovModel A11 = new(
        Name: "A11",
        Leds: 48,
        Lines: 300,
        BitDepth: 6,
        Fps: 20,
        AudioFill: 1600);

}
