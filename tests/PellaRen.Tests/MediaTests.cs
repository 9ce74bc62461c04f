/*
 * Checks the media path from a source file to a fan file and back. Images are drawn, and clips
 * made with ffmpeg, into a temp folder for each instance; PovTranscoder encodes them, and
 * PovDecoder reads them back to check frame counts, sizes and pixel colours. The VideoCropper test
 * runs probe, preview conversion and square crop, probing each result again. The PNG export is
 * reopened to check its size and its circle mask.
 */
using System.Drawing;
using System.Drawing.Imaging;
using PellaRen.App.Services;
using PellaRen.Media;
using PellaRen.Media.Pov;

namespace PellaRen.Tests;

/// <summary>Loading, cropping, exporting and transcoding media, as MainWindow joins the parts.</summary>
public class MediaTests
{
    private readonly string _dir = TestSupport.TempDir();

    private string DrawHalves(Color left, Color right)
    {
        // The same file name is used on every call, but the folder is new for each test instance.
        var path = Path.Combine(_dir, "halves.png");
        using var bmp = new Bitmap(400, 200);
        using (var g = Graphics.FromImage(bmp))
        {
            using var l = new SolidBrush(left);
            using var r = new SolidBrush(right);
            g.FillRectangle(l, 0, 0, 200, 200);
            g.FillRectangle(r, 200, 0, 200, 200);
        }
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    [Theory]
    [InlineData(PovSampling.Area)]
    [InlineData(PovSampling.Vendor)]
    public void Image_transcodes_and_decodes_back_with_each_colour_on_its_side(PovSampling sampling)
    {
        var src = DrawHalves(Color.Red, Color.Blue);
        var transcoder = PovTranscoder.ForA11(sampling);

        // MainWindow.TranscodeAsync, with the crop CropView starts from.
        byte[] bin;
        using (var img = Image.FromFile(src))
            bin = transcoder.EncodeCanvas(ImageCropRenderer.RenderCanvasBgr(img, CropRect.Contain(400, 200), transcoder.CanvasSize));

        var decoder = PovDecoder.ForA11();
        Assert.Contains("frames=1", decoder.Describe(bin));
        using var frame = decoder.RenderFrame(bin, 0, 200);
        var left = frame.GetPixel(50, 100);
        var right = frame.GetPixel(150, 100);
        // The loose thresholds allow for sampling and encoding loss while still telling red from
        // blue.
        Assert.True(left.R > 200 && left.B < 50, $"left is {left}");
        Assert.True(right.B > 200 && right.R < 50, $"right is {right}");
    }

    [Fact]
    public void Cropped_video_transcodes_at_20_fps()
    {
        var clip = TestSupport.MakeClip(_dir, "clip.mp4", "320x240", "-c:v libx264 -pix_fmt yuv420p");
        var progress = new RecordingProgress<TranscodeProgress>();

        // MakeClip's clip is 1 second at 25 fps, so 25 source frames become 20 at the fan's rate.
        var bin = PovTranscoder.ForA11().EncodeVideoFile(clip, TestSupport.Ffmpeg, 0.0, CropRect.Contain(320, 240), 320, 240, progress);

        // One second of video at the A11's 20 fps.
        Assert.Contains("fps=20 bit=6 dir=0  frames=20 ", PovDecoder.ForA11().Describe(bin));
        Assert.Equal(20, progress.Reports[^1].Frames);
        // The last progress report carries the final totals: all 20 frames and the full byte count
        // of the output.
        Assert.Equal(bin.Length, progress.Reports[^1].Bytes);
    }

    [Fact]
    public void Whole_frame_video_and_image_transcode_with_the_vendor_sampling()
    {
        var clip = TestSupport.MakeClip(_dir, "clip.mp4", "320x240", "-c:v libx264 -pix_fmt yuv420p");
        var transcoder = PovTranscoder.ForA11(PovSampling.Vendor);
        var decoder = PovDecoder.ForA11();

        Assert.Contains("frames=20 ", decoder.Describe(transcoder.EncodeVideoFile(clip, TestSupport.Ffmpeg)));
        var still = transcoder.EncodeImageFile(DrawHalves(Color.Lime, Color.Lime));
        // A file with one frame has the fixed size FileSize(1), which is 66972 bytes for the A11.
        Assert.Equal(PovModel.A11.FileSize(1), still.Length);
        using var frame = decoder.RenderFrame(still, 0, 100);
        Assert.True(frame.GetPixel(50, 30).G > 200);
    }

    [Fact]
    public async Task VideoCropper_probes_converts_for_preview_and_crops_to_a_square()
    {
        var cropper = new VideoCropper();
        var clip = TestSupport.MakeClip(_dir, "full444.mp4", "320x240", "-c:v libx264 -pix_fmt yuv444p");

        var info = await cropper.ProbeAsync(clip);
        Assert.Equal(new VideoInfo("h264", "yuv444p", 320, 240), info);
        // The yuv444p source can't be previewed; conversion produces yuv420p at the same size,
        // which can.
        Assert.False(VideoCropper.IsPreviewPlayable(clip, info));

        var playable = Path.Combine(_dir, "playable.mp4");
        Assert.True(await cropper.ConvertToPlayableAsync(clip, playable, info));
        var playableInfo = await cropper.ProbeAsync(playable);
        Assert.Equal(new VideoInfo("h264", "yuv420p", 320, 240), playableInfo);
        Assert.True(VideoCropper.IsPreviewPlayable(playable, playableInfo));

        var gif = TestSupport.MakeClip(_dir, "anim.gif", "160x120", "");
        Assert.False(VideoCropper.IsPreviewPlayable(gif, await cropper.ProbeAsync(gif)));

        var square = Path.Combine(_dir, "square.mp4");
        // CropRect(40, 0, 240) is the centred 240 square of the 320x240 clip, since (320 - 240) /
        // 2 = 40. The output is scaled to a 128 square.
        Assert.True(await cropper.CropToSquareAsync(playable, square, new CropRect(40, 0, 240), 128, 320, 240));
        Assert.Equal(new VideoInfo("h264", "yuv420p", 128, 128), await cropper.ProbeAsync(square));
    }

    [Fact]
    public void Exported_png_is_masked_to_the_circle()
    {
        var src = DrawHalves(Color.White, Color.White);
        var png = Path.Combine(_dir, "export.png");

        // Cover(400, 200) is the centred 200 square, (100, 0, 200), scaled to 100 pixels. With the
        // mask on, corners outside the circle turn black while the centre stays white.
        ImageCropRenderer.RenderSquarePng(src, CropRect.Cover(400, 200), 100, png, circleMask: true);

        using var output = new Bitmap(png);
        Assert.Equal(100, output.Width);
        Assert.Equal(Color.Black.ToArgb(), output.GetPixel(2, 2).ToArgb());
        Assert.Equal(Color.White.ToArgb(), output.GetPixel(50, 50).ToArgb());
    }
}
