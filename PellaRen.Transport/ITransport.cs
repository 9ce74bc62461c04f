/*
 * Async contracts for a byte connection, a factory that builds one for a host and port, and a
 * Wi-Fi scanner that reads, lists and joins networks.
 */
namespace PellaRen.Transport;

/// <summary>
/// Implementations are released through DisposeAsync, which callers should await.
/// </summary>
public interface ITransport : IAsyncDisposable
{
    bool IsConnected { get; }
    string Endpoint { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);
    ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);
    ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default);
}

public interface ITransportFactory
{
    ITransport Create(string host, int port, int socketBufferSize = 0);
}

public interface IWifiScanner
{
    Task<string?> GetCurrentSsidAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WifiNetwork>> ScanAsync(CancellationToken cancellationToken = default);
    Task<bool> ConnectAsync(string ssid, CancellationToken cancellationToken = default);
}
