using System.Text;

namespace PellaRen.Protocol;

/// <summary>
/// Builds outbound control frames for the holo device.
///
/// Wire format:
///   <c>c31c</c> + 2-hex-digit code + <c>abc</c> + optional parameter text + <c>a4a8c2e3</c>
///
/// Total length is fixed at 17 characters (4 header + 2 code + 3 mid + 8 footer)
/// for zero-parameter commands; parameters extend it by their own length.
/// </summary>
public static class ControlFrame
{
    /// <summary>Fixed length of a zero-parameter command frame (bytes == chars; frames are ASCII).</summary>
    public const int ParameterlessLength = 17;

    /// <summary>
    /// Builds the exact ASCII frame text for any control code. This is the source of truth
    /// — <see cref="Build(byte)"/> merely encodes this string.
    /// </summary>
    public static string BuildText(byte code) =>
        $"{ProtocolConstants.CommandHeader}{code:x2}{ProtocolConstants.CommandMid}{ProtocolConstants.Footer}";

    /// <summary>
    /// Builds a control frame with parameter text between the mid marker and the footer.
    /// </summary>
    /// <param name="parameters">
    /// Inserted verbatim — no padding, sanitisation, or reformatting is applied.
    /// </param>
    public static string BuildText(byte code, string parameters)
    {
        // A null would otherwise interpolate as an empty string and silently yield a parameterless
        // frame.
        ArgumentNullException.ThrowIfNull(parameters);

        // Length is 17 plus parameters.Length. For example, code 0x38 with "05" gives
        // "c31c38abc05a4a8c2e3", which is 19 characters. Build uses Encoding.ASCII, so any
        // non-ASCII character in parameters is sent as a '?' byte.
        return $"{ProtocolConstants.CommandHeader}{code:x2}{ProtocolConstants.CommandMid}{parameters}{ProtocolConstants.Footer}";
    }

    /// <summary>ASCII-encodes <see cref="BuildText(byte)"/>.</summary>
    public static byte[] Build(byte code) => Encoding.ASCII.GetBytes(BuildText(code));

    /// <summary>ASCII-encodes <see cref="BuildText(byte,string)"/>.</summary>
    public static byte[] Build(byte code, string parameters) => Encoding.ASCII.GetBytes(BuildText(code, parameters));

    /// <summary>
    /// Builds a <see cref="ControlCommandCode.PlayAt"/> frame for a file index,
    /// zero-padded to 2 digits, using the <see cref="ProtocolConstants.PlayFileMid"/> marker.
    /// </summary>
    public static string BuildPlayFileText(int index) =>
        $"{ProtocolConstants.CommandHeader}{(byte)ControlCommandCode.PlayAt:x2}{ProtocolConstants.PlayFileMid}{index:D2}{ProtocolConstants.Footer}";

    /// <summary>ASCII-encodes <see cref="BuildPlayFileText"/>.</summary>
    public static byte[] BuildPlayFile(int index) => Encoding.ASCII.GetBytes(BuildPlayFileText(index));

    /// <summary>
    /// Builds a <see cref="ControlCommandCode.DeleteAt"/> frame for a file index,
    /// zero-padded to 2 digits, using the <see cref="ProtocolConstants.PlayFileMid"/> marker.
    /// </summary>
    public static string BuildDeleteFileText(int index) =>
        $"{ProtocolConstants.CommandHeader}{(byte)ControlCommandCode.DeleteAt:x2}{ProtocolConstants.PlayFileMid}{index:D2}{ProtocolConstants.Footer}";

    /// <summary>ASCII-encodes <see cref="BuildDeleteFileText"/>.</summary>
    public static byte[] BuildDeleteFile(int index) => Encoding.ASCII.GetBytes(BuildDeleteFileText(index));

    // ---- ControlCommandCode-typed overloads -------------------------------
    // Strongly-typed forms that forward to the byte-based overloads above.

    /// <inheritdoc cref="BuildText(byte)"/>
    public static string BuildText(ControlCommandCode code) => BuildText((byte)code);

    /// <inheritdoc cref="BuildText(byte,string)"/>
    public static string BuildText(ControlCommandCode code, string parameters) => BuildText((byte)code, parameters);

    /// <inheritdoc cref="Build(byte)"/>
    public static byte[] Build(ControlCommandCode code) => Build((byte)code);

    /// <inheritdoc cref="Build(byte,string)"/>
    public static byte[] Build(ControlCommandCode code, string parameters) => Build((byte)code, parameters);
}
