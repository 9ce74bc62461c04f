using System;
using System.IO;
using System.Reflection;

namespace PellaRen.Media.Pov;

/// <summary>
/// Per-LED luminance shaping.
///
/// <para>
/// The table is a lookup, not a curve to compute: one output byte per
/// (position, sample), indexed <c>led*256+sample</c>, so its length is the LED count
/// times 256.
/// </para>
///
/// <para>
/// Loaded from an embedded resource named after this class's namespace and the file
/// name (e.g. <c>tone-a11.bin</c>).
/// </para>
/// </summary>
public sealed class ToneTable
{
    private const int Levels = 256;
    private readonly byte[] _map;

    private ToneTable(byte[] map, int leds)
    {
        // Rejecting any other length keeps every led*256+sample index in range for led below Leds.
        // With 2 LEDs the table is 512 bytes, and led 1, sample 10 reads byte 266.
        if (map.Length != leds * Levels)
            throw new InvalidDataException($"tone table is {map.Length} bytes, expected {leds * Levels}");
        _map = map;
        Leds = leds;
    }

    public int Leds { get; }

    /// Tone-scaled byte for 0-255 sample <paramref name="sample"/> on position <paramref name="led"/>.
    public byte this[int led, byte sample] => _map[led * Levels + sample];

    /// <summary>
    /// Load a tone table from its embedded resource file, read from the executing
    /// assembly by name, so nothing depends on the working directory.
    /// <paramref name="leds"/> is the ring's LED count, which must match the table's
    /// length over 256 levels.
    /// </summary>
    public static ToneTable FromResource(string fileName, int leds)
    {
        var asm = Assembly.GetExecutingAssembly();
        var name = $"{typeof(ToneTable).Namespace}.{fileName}";
        // A missing resource yields null, and the message names the full namespace-qualified name
        // that was looked up.
        using var stream = asm.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"embedded tone table '{name}' not found");
        var buf = new byte[stream.Length];
        // ReadExactly throws if the stream ends before the buffer is full.
        stream.ReadExactly(buf);
        return new ToneTable(buf, leds);
    }

    /// Build a table from a raw byte array (copied), without a resource file.
    public static ToneTable FromBytes(byte[] map, int leds)
        => new((byte[])map.Clone(), leds);

    /// Tone table for the A11, sized by <see cref="PovModel.A11"/>'s LED count.
    public static ToneTable A11 { get; } = FromResource("tone-a11.bin", PovModel.A11.Leds);
}
