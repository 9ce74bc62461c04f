namespace PellaRen.Device;

/// <summary>How a <see cref="DeviceClient"/> sets up its channels.</summary>
public sealed class DeviceClientOptions
{
    /// <summary>
    /// Opens the upload channel together with the control channel. When false, the first upload
    /// opens it.
    /// </summary>
    public bool OpenUploadChannelOnConnect { get; init; } = true;
}
