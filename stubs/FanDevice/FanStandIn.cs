// Stand-in for the holographic LED fan, which is a device: it speaks the fan's control and upload
// protocol (PellaRen.Protocol) over TCP so that PellaRen's device code runs without the hardware.
// It keeps its files in memory and draws nothing.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PellaRen.Protocol;

namespace PellaRen.Stubs;

/// <summary>
/// Listens at <see cref="ProtocolConstants.ControlPort"/> and <see cref="ProtocolConstants.UploadPort"/>,
/// keeps a list of the files uploaded to it (numbered from 1 in list order) and acts on every
/// command.
/// </summary>
public sealed class FanStandIn : IAsyncDisposable
{
    public sealed record StoredFile(string Name, byte[] Data);

    private const int MaxBrightness = 10;
    private static readonly string CompletionHeader = ProtocolConstants.UploadCompletePacket[..ProtocolConstants.UploadDataHeader.Length];

    private readonly object _gate = new();
    private readonly List<StoredFile> _files = [];
    private readonly TcpListener _control;
    private readonly TcpListener _upload;
    private readonly string? _storeDir;
    private readonly TextWriter _log;
    private readonly CancellationTokenSource _stop = new();
    private Task _accepting = Task.CompletedTask;

    public FanStandIn(IPAddress address, string? storeDir = null, TextWriter? log = null)
    {
        _control = new TcpListener(address, ProtocolConstants.ControlPort);
        _upload = new TcpListener(address, ProtocolConstants.UploadPort);
        _storeDir = storeDir;
        _log = log ?? Console.Out;
    }

    public IReadOnlyList<StoredFile> Files { get { lock (_gate) return _files.ToList(); } }
    /// <summary>The file playing, from 1; 0 while there are none.</summary>
    public int CurrentIndex { get; private set; }
    public bool Playing { get; private set; } = true;
    public int Brightness { get; private set; } = MaxBrightness / 2;
    /// <summary><see cref="ControlCommandCode.LoopMode"/> (the playlist) or <see cref="ControlCommandCode.RepeatMode"/> (one file).</summary>
    public ControlCommandCode PlayMode { get; private set; } = ControlCommandCode.LoopMode;

    public void Start()
    {
        _control.Start();
        _upload.Start();
        _accepting = Task.WhenAll(AcceptAsync(_control, ServeControlAsync), AcceptAsync(_upload, ServeUploadAsync));
    }

    /// <summary>Returns once both listeners are closed, so the ports can be taken again.</summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _control.Stop();
        _upload.Stop();
        await _accepting;
    }

    private async Task AcceptAsync(TcpListener listener, Func<NetworkStream, CancellationToken, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try { await serve(client.GetStream(), _stop.Token); }
                    catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException) { }
                }
            });
        }
    }

    private async Task ServeControlAsync(NetworkStream stream, CancellationToken ct)
    {
        var reassembler = new FrameReassembler();
        var buffer = new byte[1024];
        int received;
        while ((received = await stream.ReadAsync(buffer, ct)) > 0)
        {
            foreach (var frame in reassembler.PushText(buffer.AsSpan(0, received)))
            {
                if (Handle(frame) is { } reply)
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), ct);
            }
        }
    }

    /// <summary>Acts on one control frame; only GetFileList has an answer.</summary>
    private string? Handle(string frame)
    {
        // c31c + 2 hex digits + abc or abe + parameter + footer
        if (!frame.StartsWith(ProtocolConstants.CommandHeader, StringComparison.Ordinal) ||
            frame.Length < ControlFrame.ParameterlessLength ||
            !byte.TryParse(frame.AsSpan(4, 2), NumberStyles.HexNumber, null, out var value))
        {
            _log.WriteLine($"control: not a command: {frame}");
            return null;
        }
        var code = (ControlCommandCode)value;
        var parameter = frame[9..^ProtocolConstants.Footer.Length];
        lock (_gate)
        {
            var count = _files.Count;
            var index = int.TryParse(parameter, out var i) && i >= 1 && i <= count ? i : 0;
            switch (code)
            {
                case ControlCommandCode.GetFileList:
                    _log.WriteLine($"control: file list ({count} files)");
                    return ListFrame();
                case ControlCommandCode.Next when count > 0:
                    CurrentIndex = CurrentIndex % count + 1;
                    break;
                case ControlCommandCode.Previous when count > 0:
                    CurrentIndex = (CurrentIndex + count - 2) % count + 1;
                    break;
                case ControlCommandCode.PlayAt when index > 0:
                    CurrentIndex = index;
                    Playing = true;
                    break;
                case ControlCommandCode.DeleteAt when index > 0:
                    _files.RemoveAt(index - 1);
                    // The files after it move up one; the current one keeps playing where it can.
                    if (CurrentIndex > index || CurrentIndex > _files.Count) CurrentIndex--;
                    break;
                case ControlCommandCode.Play:
                case ControlCommandCode.Pause:
                    Playing = code == ControlCommandCode.Play;
                    break;
                case ControlCommandCode.BrightnessUp:
                case ControlCommandCode.BrightnessDown:
                    Brightness = Math.Clamp(Brightness + (code == ControlCommandCode.BrightnessUp ? 1 : -1), 0, MaxBrightness);
                    break;
                case ControlCommandCode.LoopMode:
                case ControlCommandCode.RepeatMode:
                    PlayMode = code;
                    break;
            }
            _log.WriteLine($"control: {code} {parameter} -> file {CurrentIndex} of {_files.Count}, " +
                           $"{(Playing ? "playing" : "paused")}, brightness {Brightness}, {PlayMode}");
        }
        return null;
    }

    /// <summary>The list frame in <see cref="FileListParser"/>'s layout, the file count in its two
    /// free characters.</summary>
    private string ListFrame()
    {
        var text = new StringBuilder(ProtocolConstants.ListResponseHeader).Append($"{_files.Count:D2}");
        for (var i = 0; i < _files.Count; i++)
        {
            var name = Uri.EscapeDataString(_files[i].Name);
            text.Append($"{name.Length + 2:D2}{i + 1:D2}{name}");
        }
        return text.Append($"{CurrentIndex:D2}MA11").Append(ProtocolConstants.Footer).ToString();
    }

    /// <summary>
    /// FileInfo, then fixed-length data frames (an ACK after every
    /// <see cref="ProtocolConstants.UploadPacketsPerAck"/>), then the completion frame; again for
    /// the next file on the same connection.
    /// </summary>
    private async Task ServeUploadAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[ProtocolConstants.UploadDataHeader.Length];
        var body = new byte[ProtocolConstants.UploadDataPacketSize - header.Length];
        string? name = null;
        var size = 0;
        var data = new MemoryStream();
        var packets = 0;
        while (true)
        {
            try { await stream.ReadExactlyAsync(header, ct); }
            catch (EndOfStreamException) { return; }
            var kind = Encoding.ASCII.GetString(header);

            if (kind.StartsWith(ProtocolConstants.UploadFileInfoPrefix, StringComparison.Ordinal))
            {
                // 4-byte big-endian size, then the name up to the footer.
                await stream.ReadExactlyAsync(body.AsMemory(0, 4), ct);
                size = (int)BinaryPrimitives.ReadUInt32BigEndian(body);
                var reassembler = new FrameReassembler();
                IReadOnlyList<string> frames;
                do
                {
                    var next = stream.ReadByte();
                    if (next < 0) return;
                    frames = reassembler.PushText([(byte)next]);
                }
                while (frames.Count == 0);
                name = frames[0][..^ProtocolConstants.Footer.Length];
                data.SetLength(0);
                packets = 0;
                _log.WriteLine($"upload: {name}, {size} bytes");
                await stream.WriteAsync(Encoding.ASCII.GetBytes(ProtocolConstants.UploadFileInfoAck), ct);
            }
            else if (kind == ProtocolConstants.UploadDataHeader)
            {
                await stream.ReadExactlyAsync(body, ct);
                data.Write(body, 0, ProtocolConstants.UploadDataPayloadSize);
                if (++packets % ProtocolConstants.UploadPacketsPerAck == 0)
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(ProtocolConstants.UploadDataAck), ct);
            }
            else if (kind == CompletionHeader && name is not null)
            {
                await stream.ReadExactlyAsync(body.AsMemory(0, ProtocolConstants.Footer.Length), ct);
                Store(name, data.ToArray()[..Math.Min(size, (int)data.Length)], packets);
                name = null;
            }
            else
            {
                _log.WriteLine($"upload: unexpected frame '{kind}', closing");
                return;
            }
        }
    }

    private void Store(string name, byte[] file, int packets)
    {
        lock (_gate)
        {
            if (_files.Count >= ProtocolConstants.MaxFilesOnDevice)
            {
                _log.WriteLine($"upload: {name} refused, the fan holds {_files.Count} files already");
                return;
            }
            _files.Add(new StoredFile(name, file));
            if (CurrentIndex == 0) CurrentIndex = 1;
        }
        _log.WriteLine($"upload: {name} stored, {file.Length} bytes in {packets} packets");
        if (_storeDir is not null)
        {
            Directory.CreateDirectory(_storeDir);
            File.WriteAllBytes(Path.Combine(_storeDir, Path.GetFileName(name)), file);
        }
    }
}
