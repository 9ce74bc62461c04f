namespace PellaRen.Protocol;

/// <summary>
/// Wire-level constants for the device's TCP protocol, spoken over the device's own
/// Wi-Fi hotspot.
/// </summary>
public static class ProtocolConstants
{
    /// <summary>
    /// Fixed IP address the device uses on its own hotspot.
    /// </summary>
    public const string DeviceIp = "192.168.4.1";

    /// <summary>TCP port for control traffic.</summary>
    public const int ControlPort = 5233;

    /// <summary>
    /// TCP port the upload flow connects to — a SEPARATE listener from
    /// <see cref="ControlPort"/>.
    /// </summary>
    public const int UploadPort = 5499;

    /// <summary>Fixed 4-character command header identifying a control command frame.</summary>
    public const string CommandHeader = "c31c";

    /// <summary>Fixed 3-character mid-frame marker separating the command code from its parameters.</summary>
    public const string CommandMid = "abc";

    /// <summary>
    /// <c>abe</c>, the mid marker used instead of <see cref="CommandMid"/> by
    /// <see cref="ControlCommandCode.PlayAt"/> and <see cref="ControlCommandCode.DeleteAt"/>
    /// frames. The two markers are not interchangeable on the wire.
    /// </summary>
    public const string PlayFileMid = "abe";

    /// <summary>Fixed 8-character frame terminator present on every frame, both control and file-list.</summary>
    public const string Footer = "a4a8c2e3";

    /// <summary>Fixed 7-char response header on the file-list response frame.</summary>
    public const string ListResponseHeader = "c30c38a";

    // ---- File-upload channel protocol (TCP/5499) -------------------------

    /// <summary>
    /// Fixed 7-char prefix (<c>d31d66D</c>) placed before the 2-char file-info tag
    /// in a FileInfo frame.
    /// </summary>
    public const string UploadFileInfoPrefix = "d31d66D";

    /// <summary>
    /// Fallback 2-char file-info tag, the one <see cref="UploadFrame.ComputeFileInfoTag"/>
    /// gives for a 9-character filename.
    /// </summary>
    public const string UploadFileInfoDefaultTag = "FF";

    /// <summary>Fixed prefix (<c>d31d88JMP</c>) for every data packet frame.</summary>
    public const string UploadDataHeader = "d31d88JMP";

    /// <summary>
    /// Fixed 3-char ASCII separator between a data packet's payload and its
    /// footer. Always <c>000</c>, including in the final packet; it is NOT a packet counter.
    /// </summary>
    public const string UploadDataSeparator = "000";

    /// <summary>
    /// Fixed 17-char completion frame sent by the upload client after the last data
    /// packet. Always <c>d31d88DEF</c> + <c>a4a8c2e3</c>, regardless of file size.
    /// </summary>
    public const string UploadCompletePacket = "d31d88DEFa4a8c2e3";

    /// <summary>
    /// Device response to a FileInfo frame: <c>d30d66DEJffffa4a8c2e3</c>, a fixed 21 chars.
    /// </summary>
    public const string UploadFileInfoAck = "d30d66DEJffffa4a8c2e3";

    /// <summary>
    /// Device response to data packet frames: <c>d30d88DEJffffa4a8c2e3</c>, a fixed 21
    /// chars. See <see cref="UploadPacketsPerAck"/>.
    /// </summary>
    public const string UploadDataAck = "d30d88DEJffffa4a8c2e3";

    /// <summary>
    /// Number of consecutive data packets between device ACKs. The client may send up to this many
    /// <see cref="UploadFrame.BuildDataPacket"/> frames before it must wait for the device's
    /// <see cref="UploadDataAck"/>.
    /// </summary>
    public const int UploadPacketsPerAck = 20;

    /// <summary>
    /// Maximum number of files the device holds.
    /// </summary>
    public const int MaxFilesOnDevice = 67;

    /// <summary>
    /// Upload-packet payload size (bytes of raw file data per data packet).
    /// </summary>
    public const int UploadDataPayloadSize = 1440;

    /// <summary>
    /// Fixed total wire length, in bytes, of EVERY data-packet frame this client sends:
    /// <see cref="UploadDataHeader"/> + <see cref="UploadDataPayloadSize"/> +
    /// <see cref="UploadDataSeparator"/> + <see cref="Footer"/>. <see cref="UploadFrame.BuildDataPacket"/>
    /// always pads a short final payload out to a full payload slot, so the frame length never varies.
    /// </summary>
    public static readonly int UploadDataPacketSize = UploadDataHeader.Length + UploadDataPayloadSize +
        UploadDataSeparator.Length + Footer.Length;
}
