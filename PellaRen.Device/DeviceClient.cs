using System.Net.Sockets;
using System.Text;
using PellaRen.Protocol;
using PellaRen.Transport;

namespace PellaRen.Device;

/// <summary>
/// Talks to the fan over its two TCP channels: commands and the file list on
/// <see cref="ProtocolConstants.ControlPort"/>, file uploads on
/// <see cref="ProtocolConstants.UploadPort"/>.
/// </summary>
public sealed class DeviceClient : IAsyncDisposable
{
    /// <summary>Attempts per upload, each on a fresh upload connection after the first.</summary>
    private const int UploadAttempts = 3;

    private readonly ITransportFactory _transportFactory;
    private readonly DeviceClientOptions _options;
    private ITransport? _control;
    private ITransport? _upload;
    private FrameReader? _controlReader;
    private string? _host;

    public DeviceClient(ITransportFactory transportFactory, DeviceClientOptions? options = null)
    {
        _transportFactory = transportFactory ?? throw new ArgumentNullException(nameof(transportFactory));
        _options = options ?? new DeviceClientOptions();
    }

    public bool IsConnected => _control?.IsConnected == true;

    /// <summary>The file list the fan sent last.</summary>
    public FileListResponse? LastInfo { get; private set; }

    /// <summary>
    /// Opens the control channel, and the upload channel too when
    /// <see cref="DeviceClientOptions.OpenUploadChannelOnConnect"/> says so.
    /// </summary>
    public async Task ConnectAsync(string host, CancellationToken cancellationToken = default)
    {
        _host = host;
        // A control channel left over from a failed connect is closed, not orphaned.
        if (_control is not null) await _control.DisposeAsync().ConfigureAwait(false);
        _control = _transportFactory.Create(host, ProtocolConstants.ControlPort);
        _controlReader = new FrameReader(_control);
        await _control.ConnectAsync(cancellationToken).ConfigureAwait(false);
        if (_options.OpenUploadChannelOnConnect)
            await OpenUploadChannelAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks for the file list and parses the reply, retrying under
    /// <see cref="RetryPolicy.FileListDefault"/> (a garbled or missing reply included).
    /// </summary>
    public async Task<FileListResponse> GetFileListAsync(CancellationToken cancellationToken = default)
    {
        var info = await RetryPolicy.FileListDefault.ExecuteAsync(async (_, ct) =>
        {
            await SendCommandAsync(ControlCommandCode.GetFileList, ct).ConfigureAwait(false);
            var reader = _controlReader ?? throw new InvalidOperationException("Not connected to the fan.");
            return FileListParser.Parse(await reader.ReadAsync(ct).ConfigureAwait(false));
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        LastInfo = info;
        return info;
    }

    public Task NextAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.Next, cancellationToken);
    public Task PreviousAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.Previous, cancellationToken);
    public Task PlayAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.Play, cancellationToken);
    public Task PauseAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.Pause, cancellationToken);
    public Task BrightnessUpAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.BrightnessUp, cancellationToken);
    public Task BrightnessDownAsync(CancellationToken cancellationToken = default) => SendCommandAsync(ControlCommandCode.BrightnessDown, cancellationToken);

    /// <summary>Plays the file at the fan's <paramref name="index"/>, as the file list numbers it.</summary>
    public Task PlayAtAsync(int index, CancellationToken cancellationToken = default) =>
        SendControlAsync(ControlFrame.BuildPlayFile(index), cancellationToken);

    /// <summary>Deletes the file at the fan's <paramref name="index"/>; the fan renumbers the rest.</summary>
    public Task DeleteAtAsync(int index, CancellationToken cancellationToken = default) =>
        SendControlAsync(ControlFrame.BuildDeleteFile(index), cancellationToken);

    /// <summary>Sends a parameterless command; the fan answers none but GetFileList.</summary>
    public Task SendCommandAsync(ControlCommandCode code, CancellationToken cancellationToken = default) =>
        SendControlAsync(ControlFrame.Build(code), cancellationToken);

    /// <summary>
    /// Uploads <paramref name="data"/> as <paramref name="fileName"/>: the FileInfo frame, the data
    /// frames with an ACK awaited after every <see cref="ProtocolConstants.UploadPacketsPerAck"/>,
    /// then the completion frame. A failed attempt starts over on a fresh upload connection.
    /// </summary>
    /// <exception cref="UploadException">Every attempt failed.</exception>
    public async Task<UploadResult> UploadAsync(
        byte[] data,
        string fileName,
        IProgress<UploadProgress>? progress,
        Action<string>? log,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        var tag = UploadFrame.ComputeFileInfoTag(fileName);
        var packets = UploadFrame.PacketCount(data.Length);

        Exception? lastError = null;
        for (var attempt = 1; attempt <= UploadAttempts; attempt++)
        {
            progress?.Report(new UploadProgress(0, 0, data.Length));
            log?.Invoke($"upload attempt {attempt}/{UploadAttempts}: {fileName}, {data.Length} bytes in {packets} packets");
            try
            {
                if (_upload is not { IsConnected: true })
                    await OpenUploadChannelAsync(ct).ConfigureAwait(false);
                var acked = await SendFileAsync(_upload!, data, fileName, tag, packets, progress, ct).ConfigureAwait(false);
                return new UploadResult(packets, acked, attempt);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or SocketException or ProtocolFormatException)
            {
                lastError = ex;
                log?.Invoke($"upload attempt {attempt}/{UploadAttempts} failed: {ex.Message}");
                // The next attempt starts over on a fresh connection.
                if (_upload is not null) await _upload.DisposeAsync().ConfigureAwait(false);
                _upload = null;
            }
        }

        throw new UploadException($"Upload of {fileName} failed after {UploadAttempts} attempts: {lastError!.Message}", lastError);
    }

    public async ValueTask DisposeAsync()
    {
        if (_control is not null) await _control.DisposeAsync().ConfigureAwait(false);
        if (_upload is not null) await _upload.DisposeAsync().ConfigureAwait(false);
        _control = null;
        _upload = null;
    }

    /// <returns>The data ACKs received.</returns>
    private static async Task<int> SendFileAsync(
        ITransport upload, byte[] data, string fileName, string tag, int packets,
        IProgress<UploadProgress>? progress, CancellationToken ct)
    {
        var reader = new FrameReader(upload);
        await upload.SendAsync(UploadFrame.BuildFileInfo(fileName, data.Length, tag), ct).ConfigureAwait(false);
        await ExpectAckAsync(reader, UploadFrame.IsFileInfoAck, ct).ConfigureAwait(false);

        var acked = 0;
        for (var packet = 1; packet <= packets; packet++)
        {
            var offset = (packet - 1) * ProtocolConstants.UploadDataPayloadSize;
            var length = Math.Min(ProtocolConstants.UploadDataPayloadSize, data.Length - offset);
            await upload.SendAsync(UploadFrame.BuildDataPacket(data.AsSpan(offset, length)), ct).ConfigureAwait(false);
            progress?.Report(new UploadProgress(packet, offset + length, data.Length));

            if (packet % ProtocolConstants.UploadPacketsPerAck != 0) continue;
            // More frames follow only once the fan has taken these. The ACK after the final
            // frames is awaited but not required; the result's FullyAcked tells whether it came.
            try
            {
                await ExpectAckAsync(reader, UploadFrame.IsDataAck, ct).ConfigureAwait(false);
                acked++;
            }
            catch (TimeoutException) when (packet == packets)
            {
            }
        }

        await upload.SendAsync(UploadFrame.BuildCompletion(), ct).ConfigureAwait(false);
        return acked;
    }

    private delegate bool AckMatch(ReadOnlySpan<byte> frame);

    /// <summary>Reads the next frame, which must be the ACK <paramref name="isAck"/> recognises.</summary>
    private static async Task ExpectAckAsync(FrameReader reader, AckMatch isAck, CancellationToken ct)
    {
        var frame = await reader.ReadAsync(ct).ConfigureAwait(false);
        if (!isAck(frame))
            throw new ProtocolFormatException($"Expected the fan's ACK, got '{Encoding.ASCII.GetString(frame)}'.");
    }

    private async Task OpenUploadChannelAsync(CancellationToken ct)
    {
        var host = _host ?? throw new InvalidOperationException("Connect to the fan before uploading.");
        _upload = _transportFactory.Create(host, ProtocolConstants.UploadPort);
        await _upload.ConnectAsync(ct).ConfigureAwait(false);
    }

    private async Task SendControlAsync(byte[] frame, CancellationToken ct)
    {
        var control = _control ?? throw new InvalidOperationException("Not connected to the fan.");
        await control.SendAsync(frame, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads whole frames off one channel. Replies can arrive split or several to a chunk; frames
    /// completed beyond the one asked for wait here for the next read.
    /// </summary>
    private sealed class FrameReader(ITransport transport)
    {
        private readonly FrameReassembler _reassembler = new();
        private readonly Queue<byte[]> _frames = new();
        private readonly byte[] _buffer = new byte[4096];

        public async Task<byte[]> ReadAsync(CancellationToken ct)
        {
            while (_frames.Count == 0)
            {
                var received = await transport.ReceiveAsync(_buffer, ct).ConfigureAwait(false);
                if (received == 0) throw new IOException($"{transport.Endpoint} closed the connection.");
                foreach (var frame in _reassembler.Push(_buffer.AsSpan(0, received)))
                    _frames.Enqueue(frame);
            }
            return _frames.Dequeue();
        }
    }
}
