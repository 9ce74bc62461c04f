using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PellaRen.Device;
using PellaRen.Protocol;
using PellaRen.Transport;

namespace PellaRen.App.Services;

/// <summary>
/// Everything the UI needs: find the fan's Wi-Fi, join it, then talk to the device.
///
/// Adapter selection: when more than one Wi-Fi adapter is present, sockets are pinned to the
/// chosen interface's own IPv4 — that's what steers traffic to the right NIC. The adapter can
/// be picked explicitly.
/// </summary>
public sealed class FanService : IAsyncDisposable
{
    /// <summary>
    /// IsFanSsid treats these as case-insensitive prefixes, so an SSID counts as a fan only if it
    /// starts with one of them.
    /// </summary>
    public static readonly string[] Prefixes = ["HOLO", "3D", "AniMe"];

    /// <summary>
    /// Every client NewClient builds shares these options, including each replacement created by
    /// DisconnectAsync.
    /// </summary>
    private static readonly DeviceClientOptions ClientOptions = new() { OpenUploadChannelOnConnect = false };

    private DeviceClient _client;
    private readonly NetshWifiScanner _scanner = new();

    public FanService()
    {
        _client = NewClient();
    }

    /// <summary>
    /// The bind address is passed as a delegate, not a value, so it reflects Adapter and
    /// AdapterCount whenever the factory invokes it.
    /// </summary>
    private DeviceClient NewClient() => new(
        new TcpTransportFactory(
            requestTimeout: TimeSpan.FromSeconds(5),
            bindAddress: () => BindAddress),
        options: ClientOptions);

    /// <summary>
    /// Pin sockets to a specific adapter only when they genuinely need disambiguating. On a
    /// single-Wi-Fi machine the route to 192.168.4.1 is already unambiguous. When there are two
    /// adapters, the fan's 192.168.4.x lives on one of them only — binding is the fix.
    /// </summary>
    private bool PinToAdapter => Adapter != null && AdapterCount > 1;

    /// <summary>
    /// Null leaves route choice to the OS. This is also null while pinning if the adapter has no
    /// IPv4 yet.
    /// </summary>
    private IPAddress? BindAddress => PinToAdapter ? AdapterAddress : null;

    public WlanInterface? Adapter { get; set; }

    /// <summary>How many Wi-Fi adapters the OS reports (from the last <see cref="ListAdapters"/>).</summary>
    public int AdapterCount { get; private set; }
    /// <summary>
    /// This is looked up on every read, so it turns non-null once the lease arrives.
    /// WaitForAddressAsync relies on that.
    /// </summary>
    public IPAddress? AdapterAddress => Adapter is { } a ? WlanInterfaces.GetIPv4(a.Id) : null;

    /// <summary>
    /// The fan's address: <c>PELLAREN_FAN_HOST</c> when set (a stand-in on this machine), else the
    /// address the fan has on its own hotspot.
    /// </summary>
    private static string DeviceHost =>
        Environment.GetEnvironmentVariable("PELLAREN_FAN_HOST") is { Length: > 0 } host ? host : ProtocolConstants.DeviceIp;

    /// <summary>Result of the last scan — drivers that can't be scanned manually say why here.</summary>
    public string? LastScanMessage { get; private set; }

    public bool IsConnected => _client.IsConnected;
    public FileListResponse? LastInfo => _client.LastInfo;

    // --- discovery -------------------------------------------------------

    public static bool IsFanSsid(string ssid) =>
        Prefixes.Any(p => ssid.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Refreshes <see cref="AdapterCount"/> as a side effect — every caller needs a fresh
    /// count anyway to decide whether to pin.
    /// </summary>
    public IReadOnlyList<WlanInterface> ListAdapters()
    {
        var list = WlanInterfaces.List();
        // AdapterCount stays 0 until the first call, so PinToAdapter is false before then even
        // with an Adapter set.
        AdapterCount = list.Count;
        return list;
    }

    /// <summary>The adapter that is currently associated with a fan SSID, if any.</summary>
    public async Task<Guid?> FindAdapterOnFanWifiAsync(CancellationToken ct = default)
    {
        var states = await _scanner.GetInterfaceStatesAsync(ct);
        // Entries lacking an Id or Ssid are skipped. If several adapters are on fan networks, the
        // first one reported wins.
        return states.FirstOrDefault(s => s.Id != null && s.Ssid != null && IsFanSsid(s.Ssid))?.Id;
    }

    public Task<string?> CurrentSsidAsync(CancellationToken ct = default) =>
        _scanner.GetCurrentSsidAsync(Adapter?.Id, ct);

    /// <summary>SSIDs of nearby fans, strongest signal first. Deduplicated.</summary>
    public async Task<IReadOnlyList<string>> ScanFansAsync(CancellationToken ct = default)
    {
        var result = await _scanner.ScanDetailedAsync(Adapter?.Name, ct);
        // Surface the reason when nothing came back, so the UI isn't just blank.
        LastScanMessage = result.Networks.Count == 0 ? result.Message : null;

        // Ordering comes before Distinct because Distinct keeps the first occurrence. SSIDs
        // differing only in case are then placed by their strongest reading.
        return result.Networks
            .Where(n => IsFanSsid(n.Ssid))
            .OrderByDescending(n => n.SignalPercent)
            .Select(n => n.Ssid)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task<bool> HasWifiProfileAsync(string ssid, CancellationToken ct = default) =>
        _scanner.HasProfileAsync(ssid, Adapter, ct);

    /// <summary>
    /// Associates with the fan's AP, then waits for the adapter to obtain its 192.168.4.x
    /// address. Returns false if the AP won't take us.
    /// </summary>
    public async Task<bool> JoinWifiAsync(string ssid, CancellationToken ct = default)
    {
        if (!await _scanner.ConnectAsync(ssid, Adapter, ct)) return false;
        // This still returns true if the 8 s pass without an address. The connect that follows is
        // where that shows.
        await WaitForAddressAsync(TimeSpan.FromSeconds(8), ct);
        return true;
    }

    public async Task ConnectDeviceAsync(CancellationToken ct = default)
    {
        // Give the pinned adapter a moment to obtain its address first.
        await WaitForAddressAsync(TimeSpan.FromSeconds(4), ct);
        await _client.ConnectAsync(DeviceHost, ct);
    }

    /// <summary>
    /// No-op unless we're pinning to an adapter that doesn't have its address yet.
    /// In that case wait for the lease, which otherwise surfaces as a failed connect.
    /// </summary>
    private async Task WaitForAddressAsync(TimeSpan max, CancellationToken ct)
    {
        if (!PinToAdapter) return;
        var deadline = DateTime.UtcNow + max;
        // It polls every 400 ms, so an 8 s limit is about 20 checks. Cancelling ct throws out of
        // Task.Delay.
        while (AdapterAddress == null && DateTime.UtcNow < deadline)
            await Task.Delay(400, ct);
    }

    // --- device session ---------------------------------------------------

    private async Task EnsureAsync()
    {
        // ConnectAsync is intended as first-connect-only: calling it while still connected
        // would orphan the previous socket. DisconnectAsync replaces the whole client.
        if (!_client.IsConnected)
            await _client.ConnectAsync(DeviceHost);
    }

    public async Task<FileListResponse> GetListAsync(CancellationToken ct = default)
    {
        // This reconnects lazily, so a command issued after DisconnectAsync runs on the fresh
        // client.
        await EnsureAsync();
        return await _client.GetFileListAsync(ct);
    }

    public async Task NextAsync() { await EnsureAsync(); await _client.NextAsync(); }
    public async Task PreviousAsync() { await EnsureAsync(); await _client.PreviousAsync(); }
    public async Task PlayAsync() { await EnsureAsync(); await _client.PlayAsync(); }
    public async Task PauseAsync() { await EnsureAsync(); await _client.PauseAsync(); }
    public async Task BrightnessUpAsync() { await EnsureAsync(); await _client.BrightnessUpAsync(); }
    public async Task BrightnessDownAsync() { await EnsureAsync(); await _client.BrightnessDownAsync(); }
    public async Task PlayAtAsync(int index) { await EnsureAsync(); await _client.PlayAtAsync(index); }
    public async Task DeleteAtAsync(int index) { await EnsureAsync(); await _client.DeleteAtAsync(index); }

    /// <summary>Connects first when needed, like the commands; the client retries a failed attempt.</summary>
    public async Task<UploadResult> UploadAsync(byte[] bin, string name, IProgress<UploadProgress>? progress, Action<string>? log)
    {
        await EnsureAsync();
        return await _client.UploadAsync(bin, name, progress, log);
    }

    public async Task SingleLoopAsync() { await EnsureAsync(); await _client.SendCommandAsync(ControlCommandCode.RepeatMode); }
    public async Task LoopAllAsync() { await EnsureAsync(); await _client.SendCommandAsync(ControlCommandCode.LoopMode); }

    /// <summary>
    /// Why the PC can't speak to the fan, based on local adapter state — no network probe.
    ///
    /// Looks at the IPv4 addresses of the Wi-Fi adapters that are up (only the selected one,
    /// if any). Returns null when a usable address is present; otherwise a one-line reason the
    /// caller should surface as-is.
    /// </summary>
    public string? LocalLinkProblem()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                     && n.OperationalStatus == OperationalStatus.Up
                     && (Adapter == null
                         || (Guid.TryParse(n.Id, out var id) && id == Adapter.Id)))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToList();

        if (addresses.Count == 0)
            return "This PC's Wi-Fi isn't connected to the fan any more.";

        // This uses All, not Any: one routable address among link-local ones counts as a usable
        // link.
        if (addresses.All(a =>
            {
                var b = a.GetAddressBytes();
                return b != null && b.Length >= 2 && b[0] == 169 && b[1] == 254;
            }))
            return $"This PC only got {addresses[0]} (169.254.x.x): the fan's Wi-Fi didn't hand out an address. Power-cycle the fan, then reconnect.";

        return null;
    }

    public async Task DisconnectAsync()
    {
        // Replace the client rather than reset the old one, so everything the old client
        // holds gets disposed.
        var old = _client;
        // The new client is in place before the old one is disposed, so callers during disposal
        // see a fresh disconnected client, never a disposed one.
        _client = NewClient();
        await old.DisposeAsync();
    }

    /// <summary>
    /// This disposes only the current client. Earlier ones were already disposed by
    /// DisconnectAsync.
    /// </summary>
    public ValueTask DisposeAsync() => _client.DisposeAsync();
}
