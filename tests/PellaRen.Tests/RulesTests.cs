/*
 * Pins the protocol and geometry rules in isolation: the text and byte layouts of control and
 * upload frames, file-list parsing and its refusals, rebuilding frames from a byte stream, retry
 * counting, device file-name checks, A11 sizes and crop-window arithmetic. Each test calls the
 * static builders or small types directly, with no sockets or files.
 */
using System.Text;
using PellaRen.Media;
using PellaRen.Media.Pov;
using PellaRen.Protocol;

namespace PellaRen.Tests;

/// <summary>The frame, parsing, retry and geometry rules the jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public void Control_frames_use_the_abc_marker_and_the_abe_marker_for_file_indexes()
    {
        Assert.Equal("c31c32abca4a8c2e3", ControlFrame.BuildText(ControlCommandCode.Next));
        Assert.Equal(ControlFrame.ParameterlessLength, ControlFrame.Build(ControlCommandCode.PowerOn).Length);
        // File indexes are written as two digits, 3 as 03 and 12 as 12, after the abe marker.
        Assert.Equal("c31c40abe03a4a8c2e3", ControlFrame.BuildPlayFileText(3));
        Assert.Equal("c31c39abe12a4a8c2e3", ControlFrame.BuildDeleteFileText(12));
    }

    [Fact]
    public void File_list_frame_parses_entries_current_index_and_model()
    {
        // Here 11 and 07 are the lengths of 01a%20b.bin and 02x.bin, each made of a two-digit
        // index followed by the name; 02MA11 carries the current index 02 and the model A11.
        var list = FileListParser.Parse("c30c38a02" + "1101a%20b.bin" + "0702x.bin" + "02MA11" + "a4a8c2e3");

        Assert.Equal([new HoloFile(1, "a%20b.bin"), new HoloFile(2, "x.bin")], list.Files);
        Assert.Equal("a b.bin", list.Files[0].DecodedName);
        Assert.Equal(2, list.CurrentIndex);
        Assert.Equal("A11", list.Model);
    }

    [Theory]
    [InlineData("c30c39a02" + "01MA11a4a8c2e3")]          // wrong header
    [InlineData("c30c38aa4a8c2e3")]                        // too short
    [InlineData("c30c38a02" + "070" + "01MA11a4a8c2e3")]   // entry header cut short
    [InlineData("c30c38a02" + "0901ab" + "01MA11a4a8c2e3")] // name overruns the list
    [InlineData("c30c38a02" + "x701abcde" + "01MA11a4a8c2e3")] // not digits
    public void Malformed_file_lists_are_refused(string frame) =>
        Assert.Throws<ProtocolFormatException>(() => FileListParser.Parse(frame));

    [Fact]
    public void Reassembler_finds_a_split_footer_and_two_frames_in_one_chunk()
    {
        var reassembler = new FrameReassembler();
        // The footer a4a8c2e3 arrives split across two pushes, so nothing comes out until the
        // second push completes it.
        Assert.Empty(reassembler.PushText("c30c38a0201MA11a4a8"u8));
        Assert.Equal(["c30c38a0201MA11a4a8c2e3"], reassembler.PushText("c2e3"u8));

        Assert.Equal(["d30d66DEJffffa4a8c2e3", "d30d88DEJffffa4a8c2e3"],
            reassembler.PushText("d30d66DEJffffa4a8c2e3d30d88DEJffffa4a8c2e3d3"u8));
        // The trailing d3 starts a next frame and is held back, 2 bytes, for the next push.
        Assert.Equal(2, reassembler.PendingBytes);
    }

    [Fact]
    public async Task Retry_waits_between_attempts_only_and_wraps_the_last_error()
    {
        var delays = 0;
        var policy = new RetryPolicy(3, 10, asyncDelay: (_, _) => { delays++; return Task.CompletedTask; });
        var attempts = 0;

        var exhausted = await Assert.ThrowsAsync<RetryExhaustedException>(() =>
            policy.ExecuteAsync<int>((n, _) => { attempts = n; throw new TimeoutException("t" + n); }));

        // Attempts are numbered from 1. Three attempts wait only twice, and the wrapped error is
        // the last one thrown, t3.
        Assert.Equal((3, 2, "t3"), (attempts, delays, exhausted.InnerException!.Message));

        // An error the predicate doesn't retry passes straight through.
        attempts = 0;
        // The predicate retries only timeouts, so the first error is rethrown as it is, not
        // wrapped.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            policy.ExecuteAsync<int>((n, _) => { attempts = n; throw new InvalidOperationException(); }, ex => ex is TimeoutException));
        Assert.Equal(1, attempts);
    }

    [Fact]
    public void Upload_frames_have_their_fixed_layouts()
    {
        var info = UploadFrame.BuildFileInfo("clip.bin", 5000, UploadFrame.ComputeFileInfoTag("clip.bin"));
        Assert.Equal("d31d66DER", Encoding.ASCII.GetString(info, 0, 9));
        // 5000 is 0x1388, written as four big-endian bytes after the 9-byte header.
        Assert.Equal(new byte[] { 0, 0, 0x13, 0x88 }, info[9..13]);
        Assert.Equal("clip.bina4a8c2e3", Encoding.ASCII.GetString(info, 13, info.Length - 13));

        var data = UploadFrame.BuildDataPacket([1, 2, 3]);
        // Every data packet is 1460 bytes: a 9-byte header, 1440 payload bytes padded with zeros
        // (hence 1, 2, 3, 0) and an 11-byte trailer starting at offset 1449.
        Assert.Equal(1460, data.Length);
        Assert.Equal("d31d88JMP", Encoding.ASCII.GetString(data, 0, 9));
        Assert.Equal(new byte[] { 1, 2, 3, 0 }, data[9..13]);
        Assert.Equal("000a4a8c2e3", Encoding.ASCII.GetString(data, 1449, 11));

        Assert.Equal("E0", UploadFrame.ComputeFileInfoTag("a.bin"));
        Assert.Equal("FP", UploadFrame.ComputeFileInfoTag("abcdefghijkl.bin"));
        Assert.Throws<ArgumentException>(() => UploadFrame.ComputeFileInfoTag("abcdefghi.bin"));

        // 1440 bytes fill exactly one payload, so 1441 bytes need a second packet and 0 bytes need
        // none.
        Assert.Equal((0, 1, 2), (UploadFrame.PacketCount(0), UploadFrame.PacketCount(1440), UploadFrame.PacketCount(1441)));

        Assert.True(UploadFrame.IsFileInfoAck("d30d66DEJffffa4a8c2e3"u8));
        Assert.False(UploadFrame.IsFileInfoAck("d30d88DEJffffa4a8c2e3"u8));
        // An extra byte after the footer makes the reply no ACK, so the whole reply has to match.
        Assert.False(UploadFrame.IsDataAck("d30d88DEJffffa4a8c2e3x"u8));
    }

    [Theory]
    [InlineData("ABCD1234.BIN", true)]
    [InlineData("abcdefghi.bin", false)]
    [InlineData(".bin", false)]
    [InlineData("a-b.bin", false)]
    [InlineData("clip.mp4", false)]
    public void Device_file_names_are_1_to_8_letters_or_digits_and_bin(string name, bool safe) =>
        Assert.Equal(safe, UploadFrame.IsSafeDeviceFileName(name));

    [Fact]
    public void A11_frames_start_at_204_and_a_still_is_66972_bytes()
    {
        Assert.Equal(204, PovModel.A11.HeaderAddress);
        Assert.Equal(66972, PovModel.A11.FileSize(1));
    }

    [Fact]
    public void Crop_windows_contain_cover_zoom_and_clamp()
    {
        // Contain takes the longer side, 4000, and centres it: y = -(4000 - 3000) / 2 = -500.
        // Cover takes the shorter side, 3000, with x = (4000 - 3000) / 2 = 500.
        Assert.Equal(new CropRect(0, -500, 4000), CropRect.Contain(4000, 3000));
        Assert.Equal(new CropRect(500, 0, 3000), CropRect.Cover(4000, 3000));
        // The anchor stays put: zooming 2x at the top-left corner keeps X and Y.
        Assert.Equal(new CropRect(100, 100, 500), new CropRect(100, 100, 1000).ZoomAt(2, 0, 0));
        // With no anchor the centre stays put: it is 100 + 1000 / 2 = 600, so the 500 side puts X
        // and Y at 600 - 250 = 350.
        Assert.Equal(new CropRect(350, 350, 500), new CropRect(100, 100, 1000).ZoomAt(2));
        // The side is capped at the shorter image side, 3000. X is then pulled back to 4000 - 3000
        // = 1000 and Y up to 0.
        Assert.Equal(new CropRect(1000, 0, 3000), new CropRect(3000, -50, 5000).ClampToCover(4000, 3000));
    }
}
