using System.Drawing;
using System.Net;
using PellaRen.App.Services;
using PellaRen.Device;
using PellaRen.Media;
using PellaRen.Media.Pov;
using PellaRen.Protocol;
using PellaRen.Stubs;

namespace PellaRen.Tests;

/// <summary>The fan's jobs through FanService, as the App calls it, against the fan stand-in on
/// this machine.</summary>
public class FanServiceDeviceTests : IAsyncLifetime
{
    private readonly FanStandIn _fan = new(IPAddress.Loopback, log: TextWriter.Null);
    private readonly FanService _service;

    public FanServiceDeviceTests()
    {
        Environment.SetEnvironmentVariable("PELLAREN_FAN_HOST", "127.0.0.1");
        _service = new FanService();
    }

    public Task InitializeAsync()
    {
        _fan.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The stand-in always gives its ports back, for the next test's.
        try { await _service.DisposeAsync(); }
        finally { await _fan.DisposeAsync(); }
    }

    /// <summary>
    /// Each name gets 3000 zero bytes, which at 1440 payload bytes per packet makes 3 data packets;
    /// the returned list reflects every upload.
    /// </summary>
    private async Task<FileListResponse> UploadAsync(params string[] names)
    {
        foreach (var name in names)
            await _service.UploadAsync(new byte[3000], name, null, null);
        return await _service.GetListAsync();
    }

    [Fact]
    public async Task Transcoded_image_uploads_and_the_list_then_shows_it()
    {
        var transcoder = PovTranscoder.ForA11();
        byte[] bin;
        using (var img = new Bitmap(300, 200))
            bin = transcoder.EncodeCanvas(ImageCropRenderer.RenderCanvasBgr(img, CropRect.Contain(300, 200), transcoder.CanvasSize));
        var progress = new RecordingProgress<UploadProgress>();
        var log = new List<string>();

        await _service.ConnectDeviceAsync();
        Assert.Empty((await _service.GetListAsync()).Files);
        var result = await _service.UploadAsync(bin, "pic1.bin", progress, log.Add);

        // The expected packet count is computed from the encoded size, so it tracks whatever the
        // transcoder produced.
        Assert.Equal(new UploadResult(UploadFrame.PacketCount(bin.Length), 2, 1), result);
        Assert.True(result.FullyAcked);
        Assert.Equal(1.0, progress.Reports[^1].Fraction);
        Assert.Single(log);
        var list = await _service.GetListAsync();
        // After the first upload into an empty fan, the current index is 1.
        Assert.Equal(("A11", 1), (list.Model, list.CurrentIndex));
        Assert.Equal("pic1.bin", Assert.Single(list.Files).DecodedName);
        Assert.Same(list, _service.LastInfo);
        Assert.Equal(bin, _fan.Files[0].Data);
    }

    [Fact]
    public async Task Playback_commands_change_the_fan()
    {
        await UploadAsync("one.bin", "two.bin", "six.bin");

        await _service.NextAsync();
        // Next moves to 2. The two Previous calls then step to 1 and wrap to 3, the last of the
        // three files.
        Assert.Equal(2, (await _service.GetListAsync()).CurrentIndex);
        await _service.PreviousAsync();
        await _service.PreviousAsync();
        Assert.Equal(3, (await _service.GetListAsync()).CurrentIndex);

        await _service.PauseAsync();
        await _service.BrightnessUpAsync();
        await _service.BrightnessUpAsync();
        await _service.BrightnessDownAsync();
        await _service.GetListAsync();
        Assert.Equal((false, 6), (_fan.Playing, _fan.Brightness));
        await _service.PlayAsync();
        await _service.GetListAsync();
        Assert.True(_fan.Playing);
    }

    [Fact]
    public async Task A_file_is_played_looped_and_deleted_by_its_index()
    {
        await UploadAsync("one.bin", "two.bin", "six.bin");

        await _service.PlayAtAsync(2);
        await _service.SingleLoopAsync();
        Assert.Equal(2, (await _service.GetListAsync()).CurrentIndex);
        Assert.Equal(ControlCommandCode.RepeatMode, _fan.PlayMode);
        await _service.LoopAllAsync();
        await _service.GetListAsync();
        Assert.Equal(ControlCommandCode.LoopMode, _fan.PlayMode);

        // Deleting index 1 removes one.bin, and the files that remain are renumbered from 1.
        await _service.DeleteAtAsync(1);
        var list = await _service.GetListAsync();
        Assert.Equal(["two.bin", "six.bin"], list.Files.Select(f => f.DecodedName));
        Assert.Equal([1, 2], list.Files.Select(f => f.Index));
    }

    [Fact]
    public async Task Disconnect_drops_the_link_and_the_next_command_reconnects()
    {
        await _service.ConnectDeviceAsync();
        Assert.True(_service.IsConnected);

        await _service.DisconnectAsync();
        Assert.False(_service.IsConnected);

        // There is no explicit connect; the list request reopens the link by itself.
        await _service.GetListAsync();
        Assert.True(_service.IsConnected);
    }
}
