namespace PellaRen.Protocol;

/// <summary>
/// Named constants for the byte values that follow the <c>c31c</c> header in a control frame.
///
/// Underlying type is <see cref="byte"/> (not the enum default <see cref="int"/>) deliberately:
/// the wire frame's code field is exactly 2 lowercase hex digits (see
/// <see cref="ControlFrame.BuildText(byte)"/>), so <c>(byte)code</c> never changes the
/// <c>"x2"</c> format output.
/// </summary>
public enum ControlCommandCode : byte
{
    /// <summary>
    /// Formatted with "x2": for example, Next 0x32 becomes "32" in the frame.
    /// </summary>
    GetFileList = 0x38,
    Previous = 0x33,
    Next = 0x32,
    Play = 0x35,
    Pause = 0x34,
    BrightnessUp = 0x44,
    BrightnessDown = 0x43,

    /// <summary>
    /// Play the file at a given index,
    /// see <see cref="ControlFrame.BuildPlayFileText"/> for the parameter encoding.
    /// </summary>
    PlayAt = 0x40,

    /// <summary>
    /// Delete the file at a given index, using the same frame layout as <see cref="PlayAt"/>
    /// (see <see cref="ControlFrame.BuildDeleteFileText"/>).
    /// </summary>
    DeleteAt = 0x39,
    LoopMode = 0x36,
    RepeatMode = 0x37,
    AngleToggle = 0x50,
    RotateCwFine = 0x46,
    RotateCwCoarse = 0x47,
    /// <summary>
    /// Values are not in name order, since the Ccw fine/coarse pair is swapped relative to Cw. Do
    /// not derive codes from neighbours.
    /// </summary>
    RotateCcwFine = 0x49,
    RotateCcwCoarse = 0x48,
    SpeedAdjust = 0x53,
    Mute = 0x52,
    BluetoothReset = 0x51,
    /// <summary>
    /// Values above 0x7F still format as exactly two hex digits, "95" and "94".
    /// </summary>
    PowerOn = 0x95,
    PowerOff = 0x94,

    /// <summary>Format — destructive.</summary>
    Format = 0x88,

    /// <summary>Clear storage — destructive.</summary>
    ClearStorage = 0x89,
}
