// Stand-in for the holographic LED fan (a device): dotnet run --project stubs/FanDevice [address] [--store DIR]
// Listens on 127.0.0.1 unless an address is given; --store also writes each received file to DIR.
using System.Net;
using PellaRen.Protocol;
using PellaRen.Stubs;

var address = IPAddress.Loopback;
string? store = null;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--store" && i + 1 < args.Length) store = args[++i];
    else address = IPAddress.Parse(args[i]);
}

await using var fan = new FanStandIn(address, store);
fan.Start();
Console.WriteLine($"Fan stand-in on {address}: control port {ProtocolConstants.ControlPort}, " +
                  $"upload port {ProtocolConstants.UploadPort}. Ctrl+C stops it.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
