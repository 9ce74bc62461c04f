/*
 * Drives DeviceClient's retry paths with no network. ScriptedFactory builds a ScriptedTransport
 * for each connection, and each transport turns every frame sent into queued replies through a
 * script function. The upload script ACKs the file info but can withhold data ACKs depending on
 * the connection count, so a retry on a fresh connection can behave differently from the first
 * attempt. Replies exist only after a send, so a receive with nothing queued throws
 * TimeoutException at once instead of waiting.
 */
using System.Text;
using PellaRen.Device;
using PellaRen.Protocol;
using PellaRen.Transport;

namespace PellaRen.Tests;

/// <summary>The client's retry branches, through transports that answer as a test scripts them.</summary>
public class DeviceClientTests
{
    /// <summary>Answers each frame sent with the replies the script gives; a receive with no reply
    /// waiting times out at once.</summary>
    private sealed class ScriptedTransport(Func<byte[], string[]> answer) : ITransport
    {
        /// <summary>
        /// SendAsync fills this queue and each ReceiveAsync drains one whole reply; a reply longer
        /// than the caller's buffer would make CopyTo throw.
        /// </summary>
        private readonly Queue<byte[]> _replies = new();
        public bool IsConnected { get; private set; }
        public string Endpoint => "scripted";

        public Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            IsConnected = true;
            return Task.CompletedTask;
        }

        public ValueTask SendAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
        {
            foreach (var reply in answer(data.ToArray())) _replies.Enqueue(Encoding.ASCII.GetBytes(reply));
            return ValueTask.CompletedTask;
        }

        public ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (!_replies.TryDequeue(out var reply)) throw new TimeoutException("no reply");
            reply.CopyTo(buffer);
            return ValueTask.FromResult(reply.Length);
        }

        public ValueTask DisposeAsync()
        {
            IsConnected = false;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Hands out the transports <c>create(port, nth connection to that port)</c> makes.</summary>
    private sealed class ScriptedFactory(Func<int, int, Func<byte[], string[]>> create) : ITransportFactory
    {
        private readonly Dictionary<int, int> _connections = [];

        public ITransport Create(string host, int port, int socketBufferSize = 0)
        {
            // The count starts at 1 and is kept per port, so the control port and the upload port
            // are numbered separately.
            _connections[port] = _connections.GetValueOrDefault(port) + 1;
            return new ScriptedTransport(create(port, _connections[port]));
        }
    }

    /// <summary>An upload channel that ACKs FileInfo, and the data frames when <paramref name="dataAcks"/>.</summary>
    private static Func<byte[], string[]> UploadChannel(bool dataAcks)
    {
        // Captured per channel, so every new connection restarts the count and the timing of its
        // ACKs.
        var frames = 0;
        // A frame is first judged by length. A frame exactly one data packet long bumps the
        // counter even when dataAcks is false, because the increment sits left of the &&. Any
        // other frame gets the FileInfo ACK if it starts with the FileInfo prefix, and no reply
        // otherwise.
        return frame =>
            frame.Length == ProtocolConstants.UploadDataPacketSize
                ? (++frames % ProtocolConstants.UploadPacketsPerAck == 0 && dataAcks ? [ProtocolConstants.UploadDataAck] : [])
                : Encoding.ASCII.GetString(frame).StartsWith(ProtocolConstants.UploadFileInfoPrefix)
                    ? [ProtocolConstants.UploadFileInfoAck]
                    : [];
    }

    /// <summary>
    /// All-zero content exactly 30 payloads long, so it splits into 30 full data packets with no
    /// partial last one.
    /// </summary>
    private static readonly byte[] ThirtyPackets = new byte[30 * ProtocolConstants.UploadDataPayloadSize];

    [Fact]
    public async Task Upload_whose_first_attempt_gets_no_ack_succeeds_on_a_fresh_connection()
    {
        // nth > 1 withholds data ACKs only on the first connection to each port, so attempt 1
        // times out and the retry's new connection gets them.
        await using var client = new DeviceClient(new ScriptedFactory((_, nth) => UploadChannel(dataAcks: nth > 1)));
        await client.ConnectAsync("fan");
        var progress = new RecordingProgress<UploadProgress>();

        var result = await client.UploadAsync(ThirtyPackets, "clip.bin", progress, null);

        Assert.Equal(new UploadResult(30, 1, 2), result);
        // Attempt 1 stopped at the ACK due after 20 frames; attempt 2 started again from 0.
        var starts = progress.Reports.Select((p, i) => (p, i)).Where(x => x.p.PacketsSent == 0).Select(x => x.i).ToList();
        // Index 21 means attempt 1 made 21 reports, PacketsSent 0 through 20, before the missing
        // ACK stopped it.
        Assert.Equal([0, 21], starts);
        Assert.Equal(30, progress.Reports[^1].PacketsSent);
    }

    [Fact]
    public async Task Upload_fails_after_three_attempts_with_the_last_error_inside()
    {
        var log = new List<string>();
        await using var client = new DeviceClient(new ScriptedFactory((_, _) => UploadChannel(dataAcks: false)));
        await client.ConnectAsync("fan");

        var failure = await Assert.ThrowsAsync<UploadException>(() => client.UploadAsync(ThirtyPackets, "clip.bin", null, log.Add));

        Assert.IsType<TimeoutException>(failure.InnerException);
        Assert.Equal(6, log.Count);
    }

    [Fact]
    public async Task Garbled_list_reply_is_retried_and_the_next_one_parsed()
    {
        // Every transport shares this one queue and each send takes the next reply, so a third
        // send would find it empty and throw.
        var replies = new Queue<string>(["c30c38a02%%a4a8c2e3", "c30c38a01" + "0701x.bin" + "01MA11a4a8c2e3"]);
        await using var client = new DeviceClient(new ScriptedFactory((_, _) => _ => [replies.Dequeue()]),
            new DeviceClientOptions { OpenUploadChannelOnConnect = false });
        await client.ConnectAsync("fan");

        var list = await client.GetFileListAsync();

        Assert.Equal("x.bin", Assert.Single(list.Files).Name);
        Assert.Same(list, client.LastInfo);
    }
}
