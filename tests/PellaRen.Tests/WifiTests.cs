using PellaRen.App.Services;
using PellaRen.Transport;

namespace PellaRen.Tests;

/// <summary>Finding and joining the fan's Wi-Fi through FanService, with the netsh stand-in first
/// on PATH and a radio folder of the test's own.</summary>
public class WifiTests
{
    private readonly string _radio = TestSupport.TempDir();
    private readonly FanService _service = new();

    public WifiTests()
    {
        var stub = Path.Combine(TestSupport.RepoRoot, "stubs", "netsh");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(stub + Path.PathSeparator, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("PELLAREN_RADIO", _radio);
    }

    /// <summary>
    /// Writes one line per entry; in networks, each line is a name, a tab and a signal strength.
    /// </summary>
    private void Radio(string file, params string[] lines) =>
        File.WriteAllLines(Path.Combine(_radio, file), lines);

    [Fact]
    public async Task Scan_keeps_fan_networks_strongest_first_once_each()
    {
        Radio("networks", "HOLO-A\t40", "HomeNet\t99", "3D-B\t70", "HOLO-A\t80", "AniMe-C\t10", "holo-a\t75", "\t95");

        // HOLO-A ranks by its stronger reading, 80, ahead of 3D-B at 70. HomeNet, holo-a and the
        // line with no name are left out, and HOLO-A appears only once.
        Assert.Equal(["HOLO-A", "3D-B", "AniMe-C"], await _service.ScanFansAsync());
        Assert.Null(_service.LastScanMessage);
    }

    [Fact]
    public async Task Empty_scan_finds_no_fan_and_says_why()
    {
        // No networks file is written here, so the scan sees none.
        Assert.Empty(await _service.ScanFansAsync());
        Assert.Contains("0 networks", _service.LastScanMessage);
    }

    [Fact]
    public async Task Joining_a_saved_fan_network_makes_it_current()
    {
        Radio("networks", "HOLO-A\t80", "3D-B\t70");
        Radio("profiles", "HOLO-A");
        Assert.Null(await _service.CurrentSsidAsync());
        Assert.Null(await _service.FindAdapterOnFanWifiAsync());

        Assert.True(await _service.JoinWifiAsync("HOLO-A"));

        Assert.Equal("HOLO-A", await _service.CurrentSsidAsync());
        Assert.NotNull(await _service.FindAdapterOnFanWifiAsync());
    }

    [Fact]
    public async Task Joining_without_a_saved_profile_fails_and_the_profile_check_says_so()
    {
        Radio("networks", "HOLO-A\t80", "3D-B\t70");
        Radio("profiles", "HOLO-A");

        // 3D-B is in range but has no saved profile, so the join fails and the current SSID stays
        // unset.
        Assert.False(await _service.JoinWifiAsync("3D-B"));
        Assert.False(await _service.HasWifiProfileAsync("3D-B"));
        Assert.True(await _service.HasWifiProfileAsync("HOLO-A"));
        Assert.Null(await _service.CurrentSsidAsync());
    }

    [Fact]
    public void Chosen_adapter_is_remembered()
    {
        var before = UserSettings.AdapterId;
        var id = Guid.NewGuid();
        try
        {
            UserSettings.AdapterId = id;
            Assert.Equal(id, UserSettings.AdapterId);
        }
        finally
        {
            // The setting is kept beyond this test, so the earlier value is put back.
            UserSettings.AdapterId = before;
        }
    }

    [Fact]
    public async Task ProcessRunner_returns_exit_code_and_both_outputs()
    {
        var (exitCode, output) = await ProcessRunner.RunAsync("sh", "-c \"echo out; echo err >&2; exit 3\"");

        Assert.Equal((3, "out\nerr\n"), (exitCode, output));
    }

    [Fact]
    public async Task Route_helper_refuses_a_bad_address_before_running_anything()
    {
        // The gateway is not a plain address, so the helper returns its refusal without starting a
        // process.
        var (success, output) = await WindowsRouteHelper.TryAddDeviceRouteAsync(gateway: "192.168.4.1; reboot");

        Assert.Equal((false, "Invalid route address."), (success, output));
    }
}
