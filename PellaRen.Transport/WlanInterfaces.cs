using System.Net;
using System.Net.NetworkInformation;

namespace PellaRen.Transport;

/// <summary>Uma interface de rede sem fio (Wi-Fi) visível no Windows.</summary>
public sealed record WlanInterface(string Name, string Description, Guid Id)
{
    public override string ToString() => Name + " · " + Description;
}

/// <summary>Lista e interroga interfaces Wi-Fi via System.Net.NetworkInformation (sem WMI/netsh).</summary>
public static class WlanInterfaces
{
    public static IReadOnlyList<WlanInterface> List()
    {
        var result = new List<WlanInterface>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType != NetworkInterfaceType.Wireless80211) continue;
            // Adapters described as virtual are left out, and the match ignores case.
            if (nic.Description.Contains("Virtual Adapter", StringComparison.OrdinalIgnoreCase)) continue;
            // Adapters whose Id is not a GUID are skipped, since callers look adapters up by Guid.
            if (!Guid.TryParse(nic.Id, out var id)) continue;
            result.Add(new WlanInterface(nic.Name, nic.Description, id));
        }
        return result;
    }

    /// <summary>
    /// Devolve o IPv4 atribuído a esse adaptador (exclui 127.0.0.1 e APIPA 169.254.*),
    /// ou <c>null</c> se a interface não estiver <c>Up</c> ou for desconhecida.
    /// </summary>
    public static IPAddress? GetIPv4(Guid adapterId)
    {
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!Guid.TryParse(nic.Id, out var id) || id != adapterId) continue;
            // The first adapter with this Id decides the result, and a down adapter gives null
            // without searching further.
            if (nic.OperationalStatus != OperationalStatus.Up) return null;
            foreach (var ua in nic.GetIPProperties().UnicastAddresses)
            {
                var addr = ua.Address;
                if (addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(addr)) continue;
                var b = addr.GetAddressBytes();
                if (b[0] == 169 && b[1] == 254) continue; // APIPA (169.254.x.x)
                // When there are several usable IPv4 addresses, the first one listed is returned.
                return addr;
            }
            return null;
        }
        return null;
    }
}
