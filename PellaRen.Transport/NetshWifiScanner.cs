namespace PellaRen.Transport;

/// <summary>One Wi-Fi adapter as <c>netsh wlan show interfaces</c> reports it.</summary>
/// <param name="Ssid">The network it is connected to; null when it isn't connected.</param>
public sealed record WlanInterfaceState(string Name, Guid? Id, string? Ssid);

/// <summary>
/// What a scan saw: the networks, and what netsh said when it listed none (a driver that can't
/// scan on demand says why there).
/// </summary>
public sealed record WifiScanResult(IReadOnlyList<WifiNetwork> Networks, string? Message);

/// <summary>
/// Scans for and joins Wi-Fi networks through Windows' own <c>netsh wlan</c>, reading its English
/// output as "Key : Value" lines.
/// </summary>
public sealed class NetshWifiScanner : IWifiScanner
{
    /// <summary>How long <see cref="ConnectAsync(string, WlanInterface?, CancellationToken)"/> waits
    /// for the adapter to report the network after netsh accepted the request.</summary>
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(10);

    public Task<string?> GetCurrentSsidAsync(CancellationToken cancellationToken = default) =>
        GetCurrentSsidAsync(null, cancellationToken);

    public async Task<IReadOnlyList<WifiNetwork>> ScanAsync(CancellationToken cancellationToken = default) =>
        (await ScanDetailedAsync(null, cancellationToken).ConfigureAwait(false)).Networks;

    public Task<bool> ConnectAsync(string ssid, CancellationToken cancellationToken = default) =>
        ConnectAsync(ssid, null, cancellationToken);

    /// <summary>One entry per adapter, in the order netsh lists them.</summary>
    public async Task<IReadOnlyList<WlanInterfaceState>> GetInterfaceStatesAsync(CancellationToken cancellationToken = default)
    {
        var (exitCode, output) = await NetshAsync("wlan show interfaces", cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException("netsh wlan show interfaces failed: " + output.Trim());

        var states = new List<WlanInterfaceState>();
        string? name = null, ssid = null, state = null;
        Guid? id = null;
        // Each adapter's block starts with its Name line; the block is complete at the next one.
        void Flush()
        {
            if (name != null)
                states.Add(new WlanInterfaceState(name, id, string.Equals(state, "connected", StringComparison.OrdinalIgnoreCase) ? ssid : null));
        }
        foreach (var (key, value) in Fields(output))
        {
            switch (key)
            {
                case "Name":
                    Flush();
                    name = value; id = null; ssid = null; state = null;
                    break;
                case "GUID":
                    id = Guid.TryParse(value, out var g) ? g : null;
                    break;
                case "State":
                    state = value;
                    break;
                case "SSID":
                    ssid = value;
                    break;
            }
        }
        Flush();
        return states;
    }

    /// <summary>
    /// The SSID of the given adapter, or of the first connected adapter when none is given; null
    /// when it isn't connected.
    /// </summary>
    public async Task<string?> GetCurrentSsidAsync(Guid? adapterId, CancellationToken cancellationToken = default)
    {
        var states = await GetInterfaceStatesAsync(cancellationToken).ConfigureAwait(false);
        return adapterId is { } wanted
            ? states.FirstOrDefault(s => s.Id == wanted)?.Ssid
            : states.FirstOrDefault(s => s.Ssid != null)?.Ssid;
    }

    /// <summary>
    /// Every visible network with the strongest signal among its access points. Hidden networks
    /// (an empty SSID) are left out.
    /// </summary>
    public async Task<WifiScanResult> ScanDetailedAsync(string? adapterName, CancellationToken cancellationToken = default)
    {
        var (_, output) = await NetshAsync("wlan show networks mode=bssid" + InterfaceArgument(adapterName), cancellationToken)
            .ConfigureAwait(false);

        var networks = new List<WifiNetwork>();
        string? ssid = null;
        int best = 0;
        void Flush()
        {
            if (!string.IsNullOrEmpty(ssid))
                networks.Add(new WifiNetwork(ssid, best));
        }
        foreach (var (key, value) in Fields(output))
        {
            // "SSID 1 : name" opens a network; its BSSIDs' "Signal : 88%" lines follow.
            if (key.StartsWith("SSID ", StringComparison.Ordinal))
            {
                Flush();
                ssid = value;
                best = 0;
            }
            else if (key == "Signal" && int.TryParse(value.TrimEnd('%'), out var signal))
            {
                best = Math.Max(best, signal);
            }
        }
        Flush();

        var message = networks.Count == 0
            ? string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            : null;
        return new WifiScanResult(networks, message);
    }

    /// <summary>True when Windows holds a saved profile for <paramref name="ssid"/>.</summary>
    /// <exception cref="InvalidOperationException">netsh could not list the profiles.</exception>
    public async Task<bool> HasProfileAsync(string ssid, WlanInterface? adapter, CancellationToken cancellationToken = default)
    {
        var (exitCode, output) = await NetshAsync("wlan show profiles" + InterfaceArgument(adapter?.Name), cancellationToken)
            .ConfigureAwait(false);
        if (exitCode != 0)
            throw new InvalidOperationException("netsh wlan show profiles failed: " + output.Trim());

        // "All User Profile : name" and "Current User Profile : name".
        return Fields(output).Any(f =>
            f.Key.EndsWith("User Profile", StringComparison.Ordinal) &&
            string.Equals(f.Value, ssid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Asks Windows to join <paramref name="ssid"/> from its saved profile, then waits until the
    /// adapter reports that network. False when netsh refuses or the adapter doesn't get there in
    /// time.
    /// </summary>
    public async Task<bool> ConnectAsync(string ssid, WlanInterface? adapter, CancellationToken cancellationToken = default)
    {
        var (exitCode, _) = await NetshAsync($"wlan connect name=\"{ssid}\"" + InterfaceArgument(adapter?.Name), cancellationToken)
            .ConfigureAwait(false);
        if (exitCode != 0) return false;

        var deadline = DateTime.UtcNow + JoinTimeout;
        while (true)
        {
            var current = await GetCurrentSsidAsync(adapter?.Id, cancellationToken).ConfigureAwait(false);
            if (string.Equals(current, ssid, StringComparison.OrdinalIgnoreCase)) return true;
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(500, cancellationToken).ConfigureAwait(false);
        }
    }

    private static string InterfaceArgument(string? adapterName) =>
        string.IsNullOrEmpty(adapterName) ? "" : $" interface=\"{adapterName}\"";

    private static Task<(int ExitCode, string Output)> NetshAsync(string arguments, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync("netsh", arguments, cancellationToken);

    /// <summary>The "Key : Value" lines of netsh's output, trimmed; the value is split at the
    /// first colon only, since BSSIDs hold colons of their own.</summary>
    private static IEnumerable<(string Key, string Value)> Fields(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            yield return (line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
    }
}
