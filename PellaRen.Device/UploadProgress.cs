namespace PellaRen.Device;

/// <summary>
/// Where an upload attempt stands. A report with <see cref="PacketsSent"/> 0 starts an attempt,
/// so a retry shows as progress going back to the start.
/// </summary>
public readonly record struct UploadProgress(int PacketsSent, long BytesSent, long TotalBytes)
{
    /// <summary>Share of the file sent in this attempt, 0 to 1.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesSent / TotalBytes : 0;
}
