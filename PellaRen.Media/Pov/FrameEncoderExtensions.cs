namespace PellaRen.Media.Pov;

/// <summary>
/// Whole-file conveniences around any <see cref="IFrameEncoder"/> — the pieces a caller needs to
/// turn one or many frames into a complete YST3D bin, not to encode a single spoke.
/// </summary>
public static class FrameEncoderExtensions
{
    /// <summary>
    /// Encodes one frame into a complete, single-frame YST3D file (header + one frame + zero
    /// padding).
    /// </summary>
    public static byte[] EncodeStill(this IFrameEncoder encoder, ReadOnlySpan<byte> canvasBgr, int stride)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        var model = encoder.Model;
        // A new array is all zeros, so the AudioFill bytes and the tail pad need no writes. For
        // A11 the file is 204 + 34000 + 32768 = 66972 bytes.
        var file = new byte[model.FileSize(1)];
        WriteHeader(model, file);
        encoder.EncodeFrameInto(canvasBgr, stride,
            file.AsSpan(model.HeaderAddress, model.FrameImageBytes));
        return file;
    }

    /// <summary>
    /// Encodes every frame in <paramref name="frameCanvases"/> (each one canvas <c>stride</c>-wide, all
    /// rows the same length) into one complete YST3D file with the right header. A single-element
    /// list is exactly <see cref="EncodeStill"/>'s output.
    /// </summary>
    public static byte[] EncodeSequence(this IFrameEncoder encoder,
                                        IReadOnlyList<byte[]> frameCanvases, int stride)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(frameCanvases);
        if (frameCanvases.Count == 0) throw new ArgumentException("no frames", nameof(frameCanvases));

        var model = encoder.Model;
        var file = new byte[model.FileSize(frameCanvases.Count)];
        WriteHeader(model, file);
        for (int i = 0; i < frameCanvases.Count; i++)
        {
            // Frames are FrameBytes apart, but only FrameImageBytes of each is written; for A11,
            // frame 1 starts at 204 + 34000 = 34204.
            int frameAddr = model.HeaderAddress + i * model.FrameBytes;
            encoder.EncodeFrameInto(frameCanvases[i], stride,
                file.AsSpan(frameAddr, model.FrameImageBytes));
        }
        return file;
    }

    /// <summary>
    /// Writes the 14-byte YST3D header into <paramref name="file"/>'s first 14 bytes; the rest of
    /// the region up to <c>HeaderAddress</c> is left as-is.
    /// </summary>
    public static void WriteHeader(PovModel model, Span<byte> file)
    {
        ArgumentNullException.ThrowIfNull(model);
        "YST3D"u8.CopyTo(file);
        // Each value is truncated to one byte.
        file[5] = (byte)model.Leds;
        file[6] = (byte)model.Fps;
        file[7] = (byte)model.BitDepth;
        file[8] = model.Direction;
        file[9] = model.AudioRate;
        // BitConverter writes in the machine's byte order.
        BitConverter.TryWriteBytes(file.Slice(10, 4), model.Para);
    }

    /// <summary>
    /// Packs one channel of one LED's value into its plane bits for a single spoke.
    /// MSB plane first: bit <c>planes - 1</c> of <c>value</c> goes into plane 0; a 0 value writes nothing.
    /// </summary>
    internal static void PackValue(Span<byte> line, int leds, int planes, int led, int channel, int value)
    {
        // Skipping zero relies on the line having been cleared beforehand, since bits are only
        // ever ORed in.
        if (value == 0) return;
        for (int p = 0; p < planes; p++)
        {
            if ((value & (1 << (planes - 1 - p))) == 0) continue;
            // Layout is plane, then LED, then channel, with the most significant bit of each byte
            // first. Only the low planes bits of value are written. With 48 LEDs, plane 1, LED 2,
            // channel 1 is bit 144 + 6 + 1 = 151: byte 18, mask 0x01.
            int bit = p * leds * 3 + led * 3 + channel;
            line[bit >> 3] |= (byte)(0x80 >> (bit & 7));
        }
    }
}
