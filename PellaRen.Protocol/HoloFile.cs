namespace PellaRen.Protocol;

/// <summary>A device file entry: numeric device index + URL-encoded name.</summary>
public sealed record HoloFile(int Index, string Name)
{
    /// <summary>URL-decodes the name for human display.</summary>
    public string DecodedName => Uri.UnescapeDataString(Name);
}
