namespace PellaRen.Protocol;

/// <summary>Thrown when a device response frame does not match the expected wire format.</summary>
public sealed class ProtocolFormatException : Exception
{
    public ProtocolFormatException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying parse failure as InnerException.
    /// </summary>
    public ProtocolFormatException(string message, Exception inner) : base(message, inner)
    {
    }
}
