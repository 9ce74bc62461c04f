using PellaRen.Protocol;

namespace PellaRen.Device;

/// <summary>
/// Outcome of an upload run: packets sent, acknowledgements received
/// and the number of attempts made.
/// </summary>
public readonly record struct UploadResult(int Packets, int Acked, int Attempts)
{
    /// <summary>One acknowledgement is expected for every 20 packets sent.</summary>
    public int ExpectedAcks => Packets / ProtocolConstants.UploadPacketsPerAck;

    /// <summary>True when every expected acknowledgement came back.</summary>
    public bool FullyAcked => Acked >= ExpectedAcks;
}
