/*
 * Adds an IPv4 route by running the route command after checking the addresses, reporting success
 * as exit code zero with trimmed output.
 */
using System.Net;
using System.Net.NetworkInformation;

namespace PellaRen.Transport;

public sealed record WifiNetwork(string Ssid, int SignalPercent);

public static class WindowsRouteHelper
{
    public static async Task<(bool Success, string Output)> TryAddDeviceRouteAsync(
        string subnet = "192.168.4.0",
        string mask = "255.255.255.0",
        string gateway = "192.168.4.1",
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only text that parses as an IP address reaches the command line.
            if (!IPAddress.TryParse(subnet, out _) || !IPAddress.TryParse(mask, out _) || !IPAddress.TryParse(gateway, out _))
                return (false, "Invalid route address.");

            var (exitCode, output) = await ProcessRunner.RunAsync(
                "route",
                $"add {subnet} mask {mask} {gateway}",
                cancellationToken).ConfigureAwait(false);

            return (exitCode == 0, output.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }
}
