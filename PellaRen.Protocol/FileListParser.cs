/*
 * Turns a device file-list reply into a FileListResponse. The byte overload decodes ASCII and
 * passes the text to the string overload, which checks the header, the footer and a minimum length
 * before slicing anything. The body between header and footer is split into a skipped 2-char
 * prefix, a run of length-prefixed entries, and a 6-char tail holding the current index and the
 * model marker. Entries are read left to right with a running offset, and each becomes a HoloFile
 * in wire order. Any malformed field throws ProtocolFormatException instead of returning a partial
 * list.
 */
namespace PellaRen.Protocol;

/// <summary>
/// Parses a "file list" response frame from the device.
///
/// Frame layout (ASCII):
///   "c30c38a"           fixed 7-char response header
///   [2 chars]           skipped
///   [entry region]      repeating entries; each is:
///                        - 2 digits: entry length (= 2 + name char count)
///                        - 2 digits: file index
///                        - N chars: file name (URL-encoded on the wire)
///   [6 chars]           2-digit current file index followed by a 4-char model marker,
///                       whose last 3 chars are the model
///   "a4a8c2e3"          footer
/// </summary>
public static class FileListParser
{
    private const int TokenLength = 2;
    private const int EntryHeaderLength = 4;
    private const int ModelLength = 3;
    private const int TailLength = 6;

    /// <summary>
    /// Parses an ASCII file-list response frame.
    /// </summary>
    public static FileListResponse Parse(ReadOnlySpan<byte> frame) => Parse(System.Text.Encoding.ASCII.GetString(frame));

    public static FileListResponse Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (!text.StartsWith(ProtocolConstants.ListResponseHeader, StringComparison.Ordinal))
        {
            throw new ProtocolFormatException(
                $"List response must start with '{ProtocolConstants.ListResponseHeader}'; got '{Preview(text)}'.");
        }
        if (!text.EndsWith(ProtocolConstants.Footer, StringComparison.Ordinal))
        {
            throw new ProtocolFormatException($"List response must end with footer '{ProtocolConstants.Footer}'.");
        }

        // Header 7 + skipped 2 + tail 6 + footer 8 = 23 chars, so an accepted body holds at least
        // 8 chars and the tail and middle slices below stay in range.
        var minLength = ProtocolConstants.ListResponseHeader.Length + TokenLength + TailLength + ProtocolConstants.Footer.Length;
        if (text.Length < minLength)
        {
            throw new ProtocolFormatException($"List response too short: {text.Length} < {minLength} chars.");
        }

        // Strip header and footer.
        var body = text[ProtocolConstants.ListResponseHeader.Length..^ProtocolConstants.Footer.Length];
        var tail = body[^TailLength..];

        var current = Parse2Digit(tail.AsSpan(0, TokenLength), "current-index");
        var modelMarker = tail[TokenLength..];

        // Footer 8 + model 3 = 11, so model is the three chars just before the footer, which are
        // also the last three chars of modelMarker.
        var modelOffset = ProtocolConstants.Footer.Length + ModelLength;
        var model = text[^modelOffset..^ProtocolConstants.Footer.Length];
        var middle = body[TokenLength..^TailLength];

        var files = new List<HoloFile>();
        var offset = 0;
        // The loop stops when the offset reaches the end of middle, so an empty entry region gives
        // an empty file list.
        while (offset < middle.Length)
        {
            if (offset + EntryHeaderLength > middle.Length)
            {
                throw new ProtocolFormatException(
                    $"Truncated file entry at offset {offset}: need {EntryHeaderLength} header chars, have {middle.Length - offset}.");
            }

            var entryLength = Parse2Digit(middle.AsSpan(offset, TokenLength), "entry length");
            var fileIndex = Parse2Digit(middle.AsSpan(offset + TokenLength, TokenLength), "entry index");

            // Example: entry "0703abcde" gives entry length 7, index 3, name length 5 and name
            // "abcde", and the offset then moves forward by 4 + 5 = 9.
            var nameLength = entryLength - TokenLength;
            if (nameLength < 0)
            {
                throw new ProtocolFormatException($"Invalid entry length {entryLength} at offset {offset} (must be >= 2).");
            }
            // This check runs before Substring so that an overrun surfaces as
            // ProtocolFormatException and not ArgumentOutOfRangeException.
            if (offset + EntryHeaderLength + nameLength > middle.Length)
            {
                throw new ProtocolFormatException($"File entry at offset {offset} overruns: name needs {nameLength} chars, have {middle.Length - offset - EntryHeaderLength}.");
            }

            var name = middle.Substring(offset + EntryHeaderLength, nameLength);

            files.Add(new HoloFile(fileIndex, name));
            offset += EntryHeaderLength + nameLength;
        }

        return new FileListResponse(files, model, modelMarker, current);
    }

    /// <summary>
    /// Only ASCII '0'-'9' are accepted, so results range from 0 to 99; for example "07" gives 0*10
    /// + 7 = 7.
    /// </summary>
    private static int Parse2Digit(ReadOnlySpan<char> s, string field)
    {
        if (s.Length != TokenLength || !char.IsAsciiDigit(s[0]) || !char.IsAsciiDigit(s[1]))
        {
            throw new ProtocolFormatException($"Expected 2 decimal digits for {field}; got '{s.ToString()}'.");
        }
        return (s[0] - '0') * 10 + (s[1] - '0');
    }

    private static string Preview(string text) => text.Length <= 16 ? text : text[..16] + "…";
}

/// <summary>
/// Files keep wire order, Model is the last three marker chars, ModelMarker is all four, and
/// CurrentIndex comes from the tail's first two digits.
/// </summary>
public sealed record FileListResponse(
    IReadOnlyList<HoloFile> Files,
    string Model,
    string ModelMarker,
    int CurrentIndex);
