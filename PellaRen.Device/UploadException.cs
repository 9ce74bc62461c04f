namespace PellaRen.Device;

/// <summary>Thrown when every upload attempt failed; the last attempt's error is inside.</summary>
public sealed class UploadException : Exception
{
    public UploadException(string message, Exception inner) : base(message, inner)
    {
    }
}
