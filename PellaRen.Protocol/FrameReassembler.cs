using System.Text;

namespace PellaRen.Protocol;

/// <summary>
/// Reassembles incoming arbitrary-size buffer chunks into complete protocol frames.
///
/// Each device reply is terminated with the 8-char <c>a4a8c2e3</c> footer,
/// but the TCP stream backing it may split a frame across multiple recv() calls with no
/// guarantee about chunk boundaries. Feed every chunk through <see cref="Push"/> and it
/// returns one complete frame (including its footer) each time that footer becomes
/// available, buffering any trailing partial frame until the next chunk arrives.
/// </summary>
public sealed class FrameReassembler
{
    /// <summary>
    /// Device replies are always terminated with these same 8 ASCII bytes.
    /// </summary>
    private static readonly byte[] Terminator = Encoding.ASCII.GetBytes(ProtocolConstants.Footer);

    private readonly List<byte> _buffer = [];

    // Index into _buffer from which the next footer search resumes. The last
    // (Terminator.Length - 1) buffered bytes are always rescanned, so a footer
    // split across chunks is still found.
    private int _scanned;

    /// <summary>Number of bytes currently buffered awaiting a complete frame.</summary>
    public int PendingBytes => _buffer.Count;

    /// <summary>
    /// Feeds a chunk of raw bytes and returns every complete frame (footer included, in
    /// the order they appear) that is now available. Frames are returned as their own
    /// byte arrays; the footer bytes are always the last 8 bytes of each returned frame.
    /// A single chunk may complete zero, one, or several frames.
    /// </summary>
    public IReadOnlyList<byte[]> Push(ReadOnlySpan<byte> chunk)
    {
        // An empty chunk leaves both the buffer and _scanned untouched.
        if (chunk.IsEmpty)
        {
            return Array.Empty<byte[]>();
        }

        foreach (var b in chunk)
        {
            _buffer.Add(b);
        }

        List<byte[]>? frames = null;
        // Resumes where the previous Push stopped, minus the 7-byte overlap kept for a split
        // footer. For example, 20 buffered bytes with no footer leave _scanned at 13.
        var searchFrom = _scanned;

        while (true)
        {
            var footerStart = IndexOf(_buffer, Terminator, searchFrom);
            if (footerStart < 0)
            {
                break;
            }

            var frameEnd = footerStart + Terminator.Length;
            // Everything before the footer belongs to this frame, starting at buffer index 0.
            // Bytes after the footer stay buffered.
            var frame = new byte[frameEnd];
            _buffer.CopyTo(0, frame, 0, frameEnd);
            (frames ??= []).Add(frame);

            _buffer.RemoveRange(0, frameEnd);

            // Removing the frame shifts all indices, and bytes after the footer were never
            // checked, so the search restarts at 0.
            searchFrom = 0;
            _scanned = 0;
        }

        // Remaining bytes: skip the already-checked prefix so repeated calls don't
        // rescan the same data. The last (Terminator.Length - 1) bytes are kept as
        // the start of the next scan window in case the footer straddles the chunk.
        _scanned = Math.Max(0, _buffer.Count - (Terminator.Length - 1));

        // Callers get a shared empty array when no frame completed.
        return frames ?? (IReadOnlyList<byte[]>)Array.Empty<byte[]>();
    }

    /// <summary>
    /// Convenience overload that decodes each completed frame as ASCII. Callers that need
    /// the raw bytes should use the <see cref="Push(ReadOnlySpan{byte})"/> overload instead.
    /// </summary>
    public IReadOnlyList<string> PushText(ReadOnlySpan<byte> chunk)
    {
        var frames = Push(chunk);
        if (frames.Count == 0)
        {
            return Array.Empty<string>();
        }

        var text = new string[frames.Count];
        for (var i = 0; i < frames.Count; i++)
        {
            // Encoding.ASCII turns any byte above 0x7F into '?'.
            text[i] = Encoding.ASCII.GetString(frames[i]);
        }
        return text;
    }

    /// <summary>Discards all buffered bytes, as if no chunks had ever been fed.</summary>
    public void Reset()
    {
        _buffer.Clear();
        _scanned = 0;
    }

    // Naive byte-subsequence search starting at `start`.
    private static int IndexOf(List<byte> haystack, byte[] needle, int start)
    {
        // Negative when fewer than 8 bytes are buffered, so the loop does not run and -1 is
        // returned.
        var last = haystack.Count - needle.Length;
        for (var i = Math.Max(0, start); i <= last; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }
            if (match)
            {
                return i;
            }
        }

        return -1;
    }
}
