using System.Buffers.Binary;
using System.Text;

namespace PellaRen.Protocol;

/// <summary>
/// Builds the 3 outbound upload frame types and recognises their acknowledgements,
/// pure byte construction with no I/O.
///
/// Uploads go to a SEPARATE listener from control commands:
/// <see cref="ProtocolConstants.UploadPort"/>, not <see cref="ProtocolConstants.ControlPort"/>.
/// </summary>
public static class UploadFrame
{
    /// <summary>
    /// The vendor firmware's known 2-character file-info tag for each file-name length it has
    /// been observed sending. An explicit exact-length table (not a formula); any other length
    /// throws rather than guessing a tag.
    /// </summary>
    public static string ComputeFileInfoTag(string fileName)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);

        // Names of 1-4, 13-15 or more than 16 characters throw. Tags come only from this table.
        return fileName.Length switch
        {
            5 => "E0",
            6 => "EP",
            7 => "EQ",
            8 => "ER",
            9 => "FF",
            10 => "FG",
            11 => "FH",
            12 => "FI",
            16 => "FP",
            _ => throw new ArgumentException(
                $"No known vendor file-info tag for a {fileName.Length}-character name ('{fileName}'); " +
                "captured lengths are 5-12 and 16. Pass an explicit tag to experiment.", nameof(fileName)),
        };
    }

    /// <summary>
    /// True if <paramref name="fileName"/> looks safe to use verbatim as a device flash filename:
    /// a <c>.bin</c> extension (case-insensitive), and the basename (everything before the final
    /// <c>.bin</c>) is 1-8 ASCII letters/digits only.
    /// </summary>
    public static bool IsSafeDeviceFileName(string? fileName)
    {
        // Case-insensitive, so "A1.BIN" passes.
        if (fileName is null || !fileName.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var baseName = fileName[..^".bin".Length];
        // The [_, ..] pattern rejects a bare ".bin", and letters/digits only rejects extra dots. A
        // 1-8 character base plus ".bin" gives 5-12 characters, all within ComputeFileInfoTag's
        // table.
        return baseName is [_, ..] &&
            baseName.Length <= 8 &&
            baseName.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>
    /// Builds the first upload frame:
    /// <c>d31d66D</c> + <paramref name="tag"/> (2 chars) + 4-byte big-endian file size +
    /// <paramref name="fileName"/> (ASCII) + <c>a4a8c2e3</c>.
    /// </summary>
    /// <param name="fileSize">Written as 4 big-endian bytes; must fit in a 32-bit unsigned value.</param>
    public static byte[] BuildFileInfo(string fileName, long fileSize, string tag)
    {
        ArgumentException.ThrowIfNullOrEmpty(fileName);
        ArgumentNullException.ThrowIfNull(tag);

        // Only length is checked; a non-ASCII tag character is encoded as '?'.
        if (tag.Length != 2)
        {
            throw new ArgumentException("File-info tag must be exactly 2 characters.", nameof(tag));
        }

        // Must run before the (uint) cast below, which would otherwise wrap out-of-range values
        // silently.
        if (fileSize is < 0 or > uint.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(fileSize), fileSize, "File size must fit in a 32-bit unsigned value.");
        }

        var prefix = Encoding.ASCII.GetBytes(ProtocolConstants.UploadFileInfoPrefix + tag);
        var nameBytes = Encoding.ASCII.GetBytes(fileName);
        var footerBytes = Encoding.ASCII.GetBytes(ProtocolConstants.Footer);

        // The frame is 9 + 4 + name + 8 bytes. For example, a 9-character name gives 30 bytes.
        var frame = new byte[prefix.Length + 4 + nameBytes.Length + footerBytes.Length];
        var offset = 0;

        prefix.CopyTo(frame, offset);
        offset += prefix.Length;

        // For example, a size of 5000 is written as 00 00 13 88.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(offset, 4), (uint)fileSize);
        offset += 4;

        nameBytes.CopyTo(frame, offset);
        offset += nameBytes.Length;

        footerBytes.CopyTo(frame, offset);
        return frame;
    }

    /// <summary>
    /// Builds one data-packet FRAME (not the raw payload):
    /// <c>d31d88JMP</c> + 1440-byte payload slot + <c>000</c> + <c>a4a8c2e3</c>,
    /// 1460 bytes total (9 header + 1440 payload + 3 separator + 8 footer).
    ///
    /// <paramref name="payload"/> may be shorter than 1440; the rest of the payload slot stays
    /// zero-filled, so the frame is ALWAYS a fixed 1460 bytes.
    /// </summary>
    public static byte[] BuildDataPacket(ReadOnlySpan<byte> payload)
    {
        // An empty payload is allowed and yields a frame with an all-zero payload slot.
        if (payload.Length > ProtocolConstants.UploadDataPayloadSize)
        {
            throw new ArgumentException(
                $"Data payload is {payload.Length} bytes; max is {ProtocolConstants.UploadDataPayloadSize}.", nameof(payload));
        }

        // Always a fixed-size frame regardless of payload length.
        var frame = new byte[ProtocolConstants.UploadDataPacketSize];
        var offset = 0;

        offset += Encoding.ASCII.GetBytes(ProtocolConstants.UploadDataHeader, frame.AsSpan(offset));
        // Payload starts at byte 9. The unused slot bytes keep the zeros from the array
        // allocation.
        payload.CopyTo(frame.AsSpan(offset));

        // Advances by the full slot regardless of payload length, so the separator is always at
        // 1449 and the footer at 1452 (1452 + 8 = 1460).
        offset += ProtocolConstants.UploadDataPayloadSize;
        offset += Encoding.ASCII.GetBytes(ProtocolConstants.UploadDataSeparator, frame.AsSpan(offset));
        Encoding.ASCII.GetBytes(ProtocolConstants.Footer, frame.AsSpan(offset));

        return frame;
    }

    /// <summary>
    /// Builds the final upload frame: a fixed 17 chars regardless of file size:
    /// <c>d31d88DEF</c> + <c>a4a8c2e3</c>.
    /// </summary>
    public static byte[] BuildCompletion() => Encoding.ASCII.GetBytes(ProtocolConstants.UploadCompletePacket);

    /// <summary>
    /// Number of <see cref="BuildDataPacket(ReadOnlySpan{byte})"/> frames needed to carry
    /// <paramref name="fileSize"/> bytes: simple <c>ceil(fileSize / 1440)</c>.
    /// </summary>
    public static int PacketCount(long fileSize)
    {
        if (fileSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(fileSize), fileSize, "File size cannot be negative.");
        }

        // Integer ceiling: 0 gives 0, 1440 gives 1, and 1441 gives 2.
        return (int)((fileSize + ProtocolConstants.UploadDataPayloadSize - 1) / ProtocolConstants.UploadDataPayloadSize);
    }

    /// <summary>
    /// Tests whether <paramref name="frame"/> is the device's ACK for a FileInfo
    /// frame: exactly <c>d30d66DEJffffa4a8c2e3</c> (21 chars).
    /// </summary>
    public static bool IsFileInfoAck(ReadOnlySpan<byte> frame) => MatchesAscii(frame, ProtocolConstants.UploadFileInfoAck);

    /// <summary>
    /// Tests whether <paramref name="frame"/> is the device's ACK for
    /// <see cref="BuildDataPacket(ReadOnlySpan{byte})"/> frames: exactly <c>d30d88DEJffffa4a8c2e3</c> (21 chars).
    /// </summary>
    public static bool IsDataAck(ReadOnlySpan<byte> frame) => MatchesAscii(frame, ProtocolConstants.UploadDataAck);

    private static bool MatchesAscii(ReadOnlySpan<byte> frame, string ascii)
    {
        // Exact match only, so trailing or leading bytes fail. Pass one reassembled frame at a
        // time.
        if (frame.Length != ascii.Length)
        {
            return false;
        }

        for (var i = 0; i < ascii.Length; i++)
        {
            // The byte-per-char comparison relies on the ack constants being pure ASCII.
            if (frame[i] != (byte)ascii[i])
            {
                return false;
            }
        }

        return true;
    }
}
