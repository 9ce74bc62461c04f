using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PellaRen.App.Controls;
using PellaRen.App.Services;
using PellaRen.Device;
using PellaRen.Media;
using PellaRen.Media.Pov;
using PellaRen.Protocol;
using PellaRen.Transport;

namespace PellaRen.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Side in pixels of the exported PNG. Videos are exported at VideoSquareSize, and the device
    /// file name is an 8-character stem plus ".bin", 12 characters in all.
    /// </summary>
    private const int OutputSize = 1024;
    private const int VideoSquareSize = 512;
    private const int MaxNameStem = 8;

    // ----- wizard state -----
    private bool _busy;
    private bool _syncingAdapters;
    private bool _connected;
    private bool _playing;
    private bool _syncingZoom;
    private string? _ssid;
    private string? _loopName;                   // file we made the fan loop (highlight survives refresh)
    private bool _suppressSel;                   // ignore list selection for this click
    private const int SingleLoopModeDelayMs = 1000;
    private const int ConnectMaxAttempts = 3;
    private const int ConnectRetryDelayMs = 1200;
    private const string PlayGlyph = "\uE768";
    private const string PauseGlyph = "\uE769";

    private readonly FanService _fan = new();
    private readonly VideoCropper _video = new();

    // Preview state: whether a failed preview can still be fixed by converting.
    private string? _previewOriginal;            // file the user actually chose
    private bool _previewIsConverted;            // the source is already the playable temp mp4

    // True while an automatic reconnect is in flight, so the Wi-Fi watch doesn't start a
    // competing one.
    private bool _reconnecting;

    // Watches WiFi so the PC moving off the fan's network mid-session is handled instead of
    // leaving the controls failing silently.
    private readonly DispatcherTimer _wifiWatch = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Earliest time for the next automatic reconnect attempt after a failure. It is compared
    /// against DateTime.Now on each Wi-Fi watch tick.
    /// </summary>
    private DateTime _nextAutoTry = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();

        // The fixed 720-tall window can be taller than a small work area, so its bottom —
        // including the Upload button — would fall off-screen. Clamp to the usable area (work
        // area is in DIPs, the same units as MinWidth/Height).
        var wa = SystemParameters.WorkArea;
        // MinHeight and MinWidth are clamped before Height and Width because WPF never lets a size
        // go below its minimum. Clamping Height first would be undone by the 720 minimum. With a
        // 680-tall work area, both become 680.
        MinHeight = Math.Min(MinHeight, wa.Height);
        MinWidth = Math.Min(MinWidth, wa.Width);
        Height = Math.Min(Height, wa.Height);
        Width = Math.Min(Width, wa.Width);
        // The flag stops the slider's ValueChanged from pushing the same zoom back into the crop
        // view while a wheel zoom is mirrored onto the slider.
        Crop.ZoomChanged += (_, _) =>
        {
            _syncingZoom = true;
            ZoomSlider.Value = Math.Clamp(Crop.ZoomFactor, ZoomSlider.Minimum, ZoomSlider.Maximum);
            _syncingZoom = false;
        };
        Crop.FileDropped += Crop_FileDropped;
        Crop.VideoFailed += Crop_VideoFailed;

        // Show *which* build the taskbar/desktop is actually running — a stale shortcut target or
        // single-file extract is otherwise invisible.
        var (verName, sha) = AppVersion();
        VersionText.Text = "v" + verName;
        // With no commit in the version, the tooltip leaves out the build part.
        VersionText.ToolTip = sha.Length > 0
            ? $"BELVOFEN PellaRen {verName} (build {sha})"
            : "BELVOFEN PellaRen " + verName;
        AppLog($"app start v{verName} build {sha}");

        // DispatcherTimer ticks on the UI thread every 4 s, even while an earlier tick is still
        // awaiting. WatchWifiAsync relies on its own _busy and _reconnecting checks to avoid
        // overlap.
        _wifiWatch.Tick += async (_, _) => await WatchWifiAsync();
        _wifiWatch.Start();
        Loaded += async (_, _) => await ScanAsync();
        // The window is already closing, so a failure while closing the fan link is ignored.
        Closed += async (_, _) => { try { await _fan.DisposeAsync(); } catch { } };
    }

    // ----------------------------------------------------------------- scan / connect / refresh

    private async void ScanBtn_Click(object sender, RoutedEventArgs e) => await ScanAsync();

    private async Task ScanAsync()
    {
        // Every entry point checks _busy first, so a scan never overlaps a connect, upload or
        // delete.
        if (_busy) return;
        SetBusy(true);
        Progress("Scanning for fans…");
        try
        {
            // The adapter list must be populated even when the scan finds nothing because this PC
            // is already on a fan's network (then there are no scan results but it is exactly when
            // the picker is needed).
            await RefreshAdaptersAsync();
            var fans = await _fan.ScanFansAsync();
            FanCombo.ItemsSource = fans;
            var cur = await _fan.CurrentSsidAsync();
            // When the PC is already on one of the found fan networks, that network is
            // preselected, so Connect needs no Wi-Fi switch.
            if (cur is not null && fans.Contains(cur, StringComparer.OrdinalIgnoreCase))
                FanCombo.SelectedItem = fans.First(f => string.Equals(f, cur, StringComparison.OrdinalIgnoreCase));
            else if (fans.Count > 0)
                FanCombo.SelectedIndex = 0;
            Progress(fans.Count == 0
                ? (_fan.LastScanMessage is { } lsm
                    ? "WiFi scan returned no networks — " + lsm
                    : "No fan hotspot found (HOLO/3D/AniMe).")
                : $"Found {fans.Count} fan(s)" + (_fan.Adapter is { } use && _fan.AdapterCount > 1
                    ? " via " + use.Name + "."
                    : "."));
        }
        catch (Exception ex)
        {
            Progress("Scan failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshAdaptersAsync()
    {
        var adapters = _fan.ListAdapters();
        var items = adapters.Select(a => new AdapterItem { Iface = a }).ToList();
        // Adapter precedence: the current combo selection, then the saved setting, then whichever
        // adapter is already on a fan's Wi-Fi, then the first adapter. The fan-Wi-Fi probe runs
        // only when more than one adapter exists, and its failure just falls through.
        var want = (AdapterCombo.SelectedItem as AdapterItem)?.Iface.Id ?? UserSettings.AdapterId;
        if (want is null && items.Count > 1)
        {
            try { want = await _fan.FindAdapterOnFanWifiAsync(); } catch { }
        }
        var pick = items.FirstOrDefault(i => i.Iface.Id == want) ?? items.FirstOrDefault();
        // The flag is raised before ItemsSource and SelectedItem change. Otherwise the
        // SelectionChanged they trigger would save this automatic pick as the user's choice and
        // start a nested rescan.
        _syncingAdapters = true;
        AdapterCombo.ItemsSource = items;
        AdapterCombo.SelectedItem = pick;
        AdapterCombo.Visibility = items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        _syncingAdapters = false;
        // The handler was muted above, so the picked adapter is handed to the service here. With
        // no adapters, pick is null and the service gets null.
        _fan.Adapter = pick?.Iface;
    }

    private async void AdapterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingAdapters) return;
        var picked = AdapterCombo.SelectedItem as AdapterItem;
        _fan.Adapter = picked?.Iface;
        UserSettings.AdapterId = picked?.Iface.Id;
        AppLog($"adapter selected: {picked?.Iface}");
        // While busy, the choice is stored but no rescan starts. The next scan picks it up.
        if (!_busy) await ScanAsync();
    }

    private async void ConnectBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await ConnectFlowAsync(FanCombo.SelectedItem as string, fresh: false, verb: "Connect");
    }

    private async void ReconnectBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Reconnect prefers the SSID of the last successful connection over whatever the picker
        // now shows.
        await ConnectFlowAsync(_ssid ?? FanCombo.SelectedItem as string, fresh: true, verb: "Reconnect");
    }

    /// <summary>Fresh = drop the old link and rebuild it (Reconnect). Connect just joins and
    /// talks — a healthy existing link isn't disturbed.</summary>
    private async Task ConnectFlowAsync(string? ssid, bool fresh, string verb)
    {
        SetBusy(true);
        try
        {
            if (fresh)
            {
                try { await _fan.DisconnectAsync(); } catch { }
            }
            if (!string.IsNullOrEmpty(ssid))
            {
                // A null or empty SSID skips the Wi-Fi step entirely and goes straight to TCP on
                // whatever network the PC is on. The SSID comparison ignores case.
                if (!string.Equals(await _fan.CurrentSsidAsync(), ssid, StringComparison.OrdinalIgnoreCase))
                {
                    Progress($"Joining WiFi {ssid}…");
                    if (!await _fan.JoinWifiAsync(ssid))
                    {
                        _connected = false;
                        SetConnectedUi(false);
                        // Joining can only succeed from a saved Windows profile — one the user
                        // creates by connecting to the network once in Windows. Say that instead
                        // of a vague "couldn't join", which read like a fan fault.
                        // "false" specifically means Windows has no saved profile for it. An
                        // unreadable profile store shouldn't send the user down that path.
                        bool known = true;
                        try { known = await _fan.HasWifiProfileAsync(ssid); } catch { }
                        AppLog($"join {ssid} failed (saved Windows profile: {known})");
                        if (known)
                        {
                            Progress($"Could not join {ssid}. Is the fan switched on and close to " +
                                     "this PC? Press Scan, then Connect again.");
                        }
                        else
                        {
                            Progress($"Connect to {ssid} once in Windows first, then press Connect.");
                            MessageBox.Show(this,
                                $"This PC hasn't connected to {ssid} before, so the app can't " +
                                "switch to it by itself yet.\n\n" +
                                $"1.  Click the Wi-Fi icon at the bottom-right of the taskbar.\n" +
                                $"2.  Choose {ssid} and click Connect.\n" +
                                $"     (\"No internet\" is normal: the fan has its own network.)\n" +
                                $"3.  Come back here and press Connect.\n\n" +
                                "You only need to do this once for each fan.",
                                "Connect to the fan's Wi-Fi first",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        return;
                    }
                }
            }
            AppLog($"connect: adapter={_fan.Adapter?.Name ?? "(default)"} " +
                   $"ip={_fan.AdapterAddress?.ToString() ?? "none"} ssid={ssid}");
            // A connect attempt that fails on connectivity is retried before telling the user to
            // go and diagnose Wi-Fi; a genuinely unreachable fan still surfaces after the last try.
            bool tcpOk = false;
            Exception? last = null;
            // At most 3 attempts with 1200 ms between them, so 2.4 s of waiting on top of the
            // attempts. Only connectivity errors are retried. Anything else leaves the loop and
            // reaches the outer catch.
            for (int attempt = 1; attempt <= ConnectMaxAttempts; attempt++)
            {
                try
                {
                    Progress(attempt == 1 ? $"{verb}ing…" : $"{verb}ing… (fan not responding, retry {attempt}/{ConnectMaxAttempts})");
                    await _fan.ConnectDeviceAsync();
                    tcpOk = true;
                    break;
                }
                catch (Exception ex) when (IsConnectivityError(ex))
                {
                    last = ex;
                    if (attempt < ConnectMaxAttempts)
                        await Task.Delay(ConnectRetryDelayMs);
                }
            }
            if (!tcpOk)
            {
                _connected = false;
                SetConnectedUi(false);
                AppLog($"connect exhausted after {ConnectMaxAttempts} attempts: {last?.Message}");
                Progress("No response from the fan — it may be busy or its connection is in use. " +
                         "Wait a few seconds, then press \"Reconnect\".");
                return;
            }
            // The list is fetched before _connected turns true. If the first list request throws,
            // the outer catch leaves the UI disconnected, not half-connected.
            await RefreshListAsync();
            // _ssid is taken from the network the PC is actually on after joining. The Wi-Fi watch
            // compares against it, and Reconnect reuses it.
            _ssid = await _fan.CurrentSsidAsync();
            _connected = true;
            SetConnectedUi(true);
            Progress($"{verb}ed.");
        }
        catch (Exception ex)
        {
            _connected = false;
            SetConnectedUi(false);
            Progress(IsConnectivityError(ex)
                ? "No response from the fan — it may be busy or its connection is in use. " +
                  "Wait a few seconds, then press \"Reconnect\"."
                : $"Failed to {verb.ToLowerInvariant()}: {ex.Message}");
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RefreshBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !_connected) return;
        SetBusy(true);
        try
        {
            Progress("Refreshing list…");
            await RefreshListAsync();
            MarkLinkHealthy();
            Progress("List updated.");
        }
        catch (Exception ex)
        {
            if (IsConnectivityError(ex)) { RemindReconnect("Refresh"); return; }
            Progress("Refresh failed: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task RefreshListAsync()
    {
        var info = await _fan.GetListAsync();
        ModelText.Text = info.Model + " · POV Console";
        CountText.Text = info.Files.Count.ToString();
        var items = info.Files.Select(f => new FileItem
        {
            Index = f.Index,
            Name = f.DecodedName,
            Playing = f.Index == info.CurrentIndex,
            Looping = IsLoopName(f.DecodedName),
        }).ToList();
        // Assigning the list and selecting the playing row would otherwise run
        // Playlist_SelectionChanged and send a play command for a file that is already playing.
        _suppressSel = true;
        Playlist.ItemsSource = items;
        Playlist.SelectedItem = items.FirstOrDefault(i => i.Playing);
        _suppressSel = false;
        // Forget the marker when that file is gone (deleted/replaced elsewhere), so the name can
        // be reused for a new import without inheriting a stale loop highlight.
        if (_loopName is not null && !items.Any(i => IsLoopName(i.Name)))
            _loopName = null;
        NowPlaying.Text = items.FirstOrDefault(i => i.Playing)?.Name ?? "—";
        RefreshNameHint();   // the new list may now hold the name already typed
    }

    private bool IsLoopName(string name) =>
        _loopName is not null && string.Equals(name, _loopName, StringComparison.OrdinalIgnoreCase);

    /// <summary>List poll that reports success instead of throwing when TCP is gone.</summary>
    private async Task<bool> TryRefreshListAsync()
    {
        // Any failure, connectivity or not, is reported as false.
        try { await RefreshListAsync(); MarkLinkHealthy(); return true; }
        catch { return false; }
    }

    // ----------------------------------------------------------------- stage

    private async void ChooseBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dlg = new OpenFileDialog
        {
            Title = "Choose an image or video",
            Filter = "Image/Video/GIF|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.wmv|"
                   + "All files|*.*",
        };
        if (dlg.ShowDialog(this) != true) return;
        await LoadMediaAsync(dlg.FileName);
    }

    /// <summary>Something was dropped on the editor: accept media, politely reject the rest.</summary>
    private static bool IsSupportedMedia(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".gif" || VideoExts.Contains(ext) || ImageExts.Contains(ext);
    }

    private async void Crop_FileDropped(string path)
    {
        if (_busy) return;
        if (!IsSupportedMedia(path))
        {
            Progress("Unsupported file type: " + Path.GetFileName(path)
                     + " (image / video / GIF only).");
            return;
        }
        await LoadMediaAsync(path);
    }

    private async Task LoadMediaAsync(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // A GIF takes the video path: it is probed, possibly converted, and then encoded frame by
        // frame.
        var isVideo = ext is ".gif" || VideoExts.Contains(ext);
        bool converted = false;
        // Cleared before loading, set only once the preview actually starts — so a failure can't
        // leave the previous media's fallback armed against the new file.
        _previewOriginal = null;
        _previewIsConverted = false;
        try
        {
            if (isVideo)
            {
                // Probe first: a file the player can't preview is transcoded once to mp4 for
                // preview and then plays exactly like any other clip.

                // Probing, and possibly converting, can take a while — without this the window
                // looks frozen after choosing a clip.
                SetBusy(true);
                var info = await _video.ProbeAsync(path);
                var preview = path;
                if (!VideoCropper.IsPreviewPlayable(path, info))
                {
                    var playable = await ConvertForPreviewAsync(path, info);
                    if (playable is null) return;
                    preview = playable;
                    converted = true;
                }
                _previewOriginal = path;
                _previewIsConverted = converted;
                Crop.LoadVideo(preview);
            }
            else
            {
                Crop.LoadImage(path);
            }
            ZoomSlider.IsEnabled = true;
            ExportBtn.IsEnabled = true;
            // The slider is reset to 1 without calling SetZoom. The flag blocks
            // ZoomSlider_ValueChanged.
            _syncingZoom = true;
            ZoomSlider.Value = 1.0;
            _syncingZoom = false;
            // The default comes from the source file name. "My Holiday-2.mp4" filters to
            // "MyHoliday2" and is cut to "MyHolida.bin".
            NameBox.Text = DefaultBinName(Path.GetFileNameWithoutExtension(path));
            UpdateUploadEnabled();
            Progress(converted ? "Converted for preview — drag/zoom, then upload."
                   : isVideo ? "Video ready — drag/zoom, then upload."
                   : "Ready — drag/zoom, then upload.");
        }
        catch (Exception ex)
        {
            Progress("Load failed: " + ex.Message);
        }
        finally
        {
            // Only the video branch raised busy, so only it lowers it. An image load never touches
            // _busy.
            if (isVideo) SetBusy(false);
        }
    }

    /// <summary>Convert an unhelpfully-encoded video to an identical-content mp4 cached in Temp,
    /// showing progress. Returns null (after surfacing the error) on failure.</summary>
    private async Task<string?> ConvertForPreviewAsync(string path, VideoInfo? info)
    {
        string label = info?.Codec.ToUpperInvariant() ?? Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        ShowUploadProgress(true);
        Progress($"Converting {label} for preview…");
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "PellaRen");
            Directory.CreateDirectory(dir);
            // Reclaim every prev/GIF preview of past sessions, fixed-name or not.
            foreach (var pattern in new[] { "prep_*.mp4", "gif_*.mp4" })
                foreach (var old in Directory.GetFiles(dir, pattern))
                    try { File.Delete(old); } catch { }
            // A fresh TickCount-based name means a new conversion never overwrites a preview that
            // the player may still hold open.
            var mp4 = Path.Combine(dir, $"prep_{Environment.TickCount}.mp4");
            if (!await _video.ConvertToPlayableAsync(path, mp4, info, new Progress<string>(AppLog)))
            {
                Progress($"Couldn't convert {Path.GetFileName(path)} for preview — see the log.");
                return null;
            }
            return mp4;
        }
        finally { ShowUploadProgress(false); }
    }

    private async void Crop_VideoFailed(string error)
    {
        // _previewOriginal is null for images, and stays null after a failed load, so no
        // conversion is attempted then. _previewFixing stops a second failure event from starting
        // a parallel conversion.
        if (_previewOriginal is null || _previewFixing) return;
        if (_previewIsConverted)
        {
            // The converted clip still won't decode — the user is told exactly once, not looped.
            Progress($"This video can't be previewed on this PC ({error}).");
            return;
        }
        var original = _previewOriginal;
        _previewFixing = true;
        SetBusy(true);
        try
        {
            var info = await _video.ProbeAsync(original);
            var mp4 = await ConvertForPreviewAsync(original, info);
            if (mp4 is null) return;
            _previewIsConverted = true;
            Crop.LoadVideo(mp4);
            Progress("Converted for preview — drag/zoom, then upload.");
        }
        catch (Exception ex)
        {
            Progress("Preview conversion failed: " + ex.Message);
        }
        finally
        {
            _previewFixing = false;
            SetBusy(false);
        }
    }

    private bool _previewFixing;

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !Crop.HasMedia)
        {
            Progress("Choose an image or video first.");
            return;
        }
        var src = Crop.SourcePath!;
        var rect = Crop.CurrentRect;
        var isVideo = Crop.IsVideo;
        var srcW = Crop.SourceWidth;
        var srcH = Crop.SourceHeight;

        // The export file takes the same sanitized stem the upload would use.
        var stem = Path.GetFileNameWithoutExtension(SanitizeBinName(NameBox.Text));
        var dlg = new SaveFileDialog
        {
            Title = "Export material (preview the square sent)",
            Filter = isVideo ? "MP4|*.mp4" : "PNG|*.png",
            FileName = stem + (isVideo ? ".mp4" : ".png"),
        };
        if (dlg.ShowDialog(this) != true) return;

        SetBusy(true);
        ShowUploadProgress(true);   // ffmpeg/render work is indeterminate
        try
        {
            Progress("Exporting…");
            if (isVideo)
            {
                bool ok = await _video.CropToSquareAsync(src, dlg.FileName, rect,
                    VideoSquareSize, srcW, srcH, new Progress<string>(_ => { }));
                if (!ok)
                {
                    Progress("Video export failed (ffmpeg).");
                    return;
                }
            }
            else
            {
                // Render the cropped square as a viewable PNG.
                await Task.Run(() => ImageCropRenderer.RenderSquarePng(src, rect, OutputSize,
                    dlg.FileName, circleMask: true));
            }
            Progress("Exported: " + dlg.FileName);
            // UseShellExecute opens the exported file in its default viewer.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Progress("Export failed: " + ex.Message);
        }
        finally
        {
            ShowUploadProgress(false);
            SetBusy(false);
        }
    }

    private void ZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_syncingZoom) return;   // slider<->wheel feedback loop guard
        Crop.SetZoom(e.NewValue);
    }

    private async Task<byte[]?> TranscodeAsync(string src, CropRect rect,
        bool isVideo, int srcW, int srcH)
    {
        try
        {
            // Uploads are always encoded with the A11 transcoder, whatever model the fan reports.
            var transcoder = PovTranscoder.ForA11(PovSampling.Area);
            byte[] bin;
            if (isVideo)
            {
                var ffmpeg = _video.ResolveFfmpeg();
                var frames = new Progress<TranscodeProgress>(p =>
                    Progress($"Transcoding video… {p.Frames} frames ({p.Bytes / 1_048_576.0:0.#} MB)"));
                // Stream decoded frames straight into the packer instead of buffering the whole
                // clip in memory.
                AppLog($"transcode: video src='{src}' crop=({rect.X:0.#},{rect.Y:0.#},{rect.Side:0.#}) " +
                       $"source={srcW}x{srcH} canvas={transcoder.CanvasSize}");
                bin = await Task.Run(() => transcoder.EncodeVideoFile(src, ffmpeg, 0.0, rect,
                    srcW, srcH, frames));
            }
            else
            {
                AppLog($"transcode: image src='{src}' crop=({rect.X:0.#},{rect.Y:0.#},{rect.Side:0.#}) " +
                       $"canvas={transcoder.CanvasSize}");
                bin = await Task.Run(() =>
                {
                    // Image.FromFile keeps the source file locked until the image is disposed, so
                    // it is disposed inside the worker task.
                    using var img = System.Drawing.Image.FromFile(src);
                    var bgr = ImageCropRenderer.RenderCanvasBgr(img, rect, transcoder.CanvasSize);
                    return transcoder.EncodeCanvas(bgr);
                });
            }
            AppLog($"transcode: OK {bin.Length:N0} bytes");
            return bin;
        }
        catch (Exception ex)
        {
            Progress("Transcode failed: " + ex.Message);
            AppLog("transcode FAILED: " + ex);
            return null;
        }
    }

    private async void UploadBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !Crop.HasMedia || !_connected) return;
        var src = Crop.SourcePath!;
        var rect = Crop.CurrentRect;
        var isVideo = Crop.IsVideo;
        var srcW = Crop.SourceWidth;
        var srcH = Crop.SourceHeight;

        // Normalize & guard once — also catches duplicates and setup mistakes before anything is
        // transcoded or sent.
        var name = SanitizeBinName(NameBox.Text);
        // The sanitized name is written back, so the user sees exactly the name that will be sent.
        NameBox.Text = name;
        var (nameOk, nameError) = ValidateName(name);
        if (!nameOk)
        {
            Progress(nameError!);
            NameHint.Text = nameError;
            NameHint.Visibility = Visibility.Visible;
            NameBox.Focus();
            NameBox.SelectAll();
            return;
        }
        SetBusy(true);
        ShowUploadProgress(true);
        try
        {
            var existing = Playlist.ItemsSource as IEnumerable<FileItem>;
            var existingCount = existing?.Count() ?? 0;
            // 67 is the fan's file capacity. The count comes from the last fetched list, so it is
            // checked before any transcoding starts.
            if (existingCount >= ProtocolConstants.MaxFilesOnDevice)
            {
                // The fan holds at most 67 files; refuse here instead of starting a transcode
                // the fan can't take.
                AppLog($"upload refused: fan already holds {existingCount} files (max " +
                       $"{ProtocolConstants.MaxFilesOnDevice})");
                Progress("");
                MessageBox.Show(this,
                    $"The fan is full: it already holds {existingCount} files, the most it can take.\n\n" +
                    "Delete a file you no longer need (🗑 in the playlist), then upload again.",
                    "Fan is full", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Uploads always go out encoded for A11; other models are only noted in the log.
            var modelNow = _fan.LastInfo?.Model ?? "A11";
            if (modelNow is not ("A11" or "A10"))
                AppLog("note: fan reports model " + modelNow + "; encoding for A11 (the only model this app supports)");
            Progress(isVideo
                ? "Transcoding video… (a long clip can take a while, please wait)"
                : "Transcoding…");
            var bin = await TranscodeAsync(src, rect, isVideo, srcW, srcH);
            // TranscodeAsync has already shown and logged the failure.
            if (bin == null) return;

            try
            {
                var stageDir = Path.Combine(Path.GetTempPath(), "PellaRen");
                Directory.CreateDirectory(stageDir);
                // A copy of the last converted file is written to %TEMP%\PellaRen\stage.bin,
                // overwritten on each upload. A failed write is ignored because sending uses the
                // in-memory bytes.
                File.WriteAllBytes(Path.Combine(stageDir, "stage.bin"), bin);
            }
            catch { }
            var sent = await UploadBinAsync(bin, name);
            // Null means UploadBinAsync already told the user why.
            if (sent is null) return;

            // Sent ≠ confirmed: verify against the real playlist before declaring success.
            Progress($"Upload finished, confirming the list… ({name})");
            // Three outcomes: true means the file is listed, false means the list answered without
            // it, and null means no list answer at all.
            var listed = await ConfirmUploadedAsync(name);
            if (listed == true)
            {
                // The editor is cleared only on confirmed success. In the other outcomes the crop
                // and name stay, so the user can upload again.
                ResetUploadStudio();
                Progress($"Upload complete ✓ \"{name}\" is now in the playlist.");
            }
            else if (listed == false)
            {
                Progress($"The fan received \"{name}\" but didn't add it to its playlist. " +
                         "Unplug the fan for a few seconds, reconnect, and upload again.");
            }
            else
            {
                Progress(sent.Value.FullyAcked
                    ? $"Upload sent ({name}), but the playlist didn't answer. Press ↻ next to the " +
                      "playlist in a moment to check."
                    : $"Upload sent, but the fan hasn't confirmed \"{name}\" yet. Press ↻ next to " +
                      "the playlist in a moment; if it isn't there, upload again.");
            }
        }
        catch (Exception ex)
        {
            Progress("Upload error: " + ex.Message);
            AppLog("upload error: " + ex);
        }
        finally
        {
            ShowUploadProgress(false);
            SetBusy(false);
        }
    }

    /// <summary>Send one converted file with full progress/diagnostics. Returns null when the
    /// user was already shown the failure (timeout / write fault).</summary>
    private async Task<UploadResult?> UploadBinAsync(byte[] bin, string name)
    {
        double mb = bin.Length / 1_048_576.0;
        AppLog($"upload: {name} {bin.Length:N0} bytes adapter={_fan.Adapter?.Name ?? "(default)"} " +
               $"ip={_fan.AdapterAddress?.ToString() ?? "-"}");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var attemptClock = System.Diagnostics.Stopwatch.StartNew();
        int attempt = 0;
        UploadProgress.IsIndeterminate = false;
        UploadProgress.Value = 0;
        var progress = new Progress<UploadProgress>(p =>
        {
            // A progress report with zero packets sent marks the start of a new send attempt. It
            // bumps the attempt counter and restarts the per-attempt clock, so the rate shown
            // covers only the current attempt. For example, 2 MB sent in 4 s reads 512 KB/s. The
            // rate is hidden for the first second.
            if (p.PacketsSent == 0) { attempt++; attemptClock.Restart(); }
            UploadProgress.Value = p.Fraction * 100;
            double sec = attemptClock.Elapsed.TotalSeconds;
            var rate = sec > 1 ? $", {p.BytesSent / 1024.0 / sec:0} KB/s" : "";
            var retry = attempt > 1 ? $" — retry {attempt - 1} after the fan stopped answering" : "";
            Progress($"Uploading {name}… {p.Fraction:0%} ({p.BytesSent / 1_048_576.0:0.0} / {mb:0.0} MB{rate}){retry}");
        });
        Progress($"Uploading {name}… (" + mb.ToString("0.0") + " MB)");
        try
        {
            var result = await _fan.UploadAsync(bin, name, progress, AppLog);
            // The 0.1 s floor keeps the rate finite for a very small upload that finishes almost
            // at once.
            AppLog($"upload: sent {name} in {Math.Max(0.1, sw.Elapsed.TotalSeconds):0.0}s " +
                   $"({bin.Length / 1024.0 / Math.Max(0.1, sw.Elapsed.TotalSeconds):0} KB/s), " +
                   $"ACK {result.Acked}/{result.Packets}, attempt {result.Attempts}");
            return result;
        }
        catch (Exception ex) when (ex is PellaRen.Device.UploadException or IOException or TimeoutException or System.Net.Sockets.SocketException)
        {
            AppLog($"upload FAILED after {sw.Elapsed.TotalSeconds:0.0}s: {ex}");
            var why = _fan.LocalLinkProblem()
                ?? "The fan stopped answering mid-transfer, which is usually a weak or crowded " +
                   "Wi-Fi signal. Move the PC closer to the fan and try again; if the fan stays " +
                   "dark or frozen, power-cycle it first.";
            Progress("Upload failed. " + why);
            return null;
        }
        finally
        {
            UploadProgress.IsIndeterminate = true;
        }
    }

    /// <summary>True when the list shows <paramref name="name"/>; false when the fan answered but
    /// doesn't have it; null when no TCP session is available to check.</summary>
    private async Task<bool?> ConfirmUploadedAsync(string name)
    {
        bool sawList = false;
        // Four polls after 2, 3, 4 and 5 s, so about 14 s of waiting before giving up, plus the
        // time of each request.
        foreach (var delayMs in new[] { 2000, 3000, 4000, 5000 })
        {
            await Task.Delay(delayMs);
            if (await TryRefreshListAsync())
            {
                sawList = true;
                var names = (Playlist.ItemsSource as IEnumerable<FileItem>)
                    ?.Select(i => i.Name).ToList() ?? new List<string>();
                AppLog($"list after upload ({names.Count}): {string.Join(", ", names)}");
                if (names.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                {
                    AppLog($"confirmed: {name} is listed");
                    return true;
                }
            }
            else
            {
                AppLog("list poll after upload failed");
            }
        }
        AppLog(sawList
            ? $"NOT confirmed: {name} absent after 4 list polls"
            : $"NOT confirmed: no list answer for {name}");
        // False needs at least one list answer. Otherwise the result is unknown (null), which the
        // caller words differently.
        return sawList ? false : null;
    }

    private void ResetUploadStudio()
    {
        Crop.Clear();
        _previewOriginal = null;
        _previewIsConverted = false;
        NameBox.Text = "";
        _syncingZoom = true;
        ZoomSlider.Value = 1.0;
        _syncingZoom = false;
        ZoomSlider.IsEnabled = false;
        ExportBtn.IsEnabled = false;
        RefreshNameHint();
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>Full version + commit, e.g. ("1.2.1", "d6abf72").</summary>
    private static (string Version, string Commit) AppVersion()
    {
        // The informational version looks like "1.2.1+d6abf72…". The part before '+' is the
        // version, and the commit after it is cut to 7 characters. Without the attribute, the
        // assembly version's first three parts are used.
        var info = typeof(MainWindow).Assembly.GetCustomAttributes(false)
            .OfType<System.Reflection.AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? "";
        var plus = info.IndexOf('+');
        var version = plus >= 0 ? info[..plus] : info;
        var commit = plus >= 0 ? info[(plus + 1)..] : "";
        if (commit.Length > 7) commit = commit[..7];
        if (version.Length == 0)
            version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "?";
        return (version, commit);
    }

    private static readonly string[] VideoExts = { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".m4v", ".wmv" };
    private static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".bmp" };

    private static readonly object LogLock = new();

    /// <summary>Append one line to %TEMP%\PellaRen\bridge.log (diagnostics, not user-facing).</summary>
    private static void AppLog(string line)
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "PellaRen");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "bridge.log");
            // The lock keeps the size check, delete and append together for callers on different
            // threads.
            lock (LogLock)
            {
                // Keep it useful: don't let one long session grow without bound.
                if (File.Exists(path) && new FileInfo(path).Length > 5_000_000) File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the app */ }
    }

    // ----------------------------------------------------------------- files + transport

    private async void Playlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // _suppressSel is also raised while RefreshListAsync rebuilds the list, so only real user
        // picks send PlayAt.
        if (_suppressSel || !_connected) return;   // clicks on this row's own ↻ / 🗑 buttons
        if (Playlist.SelectedItem is not FileItem item) return;
        await RunControl(async () =>
        {
            await _fan.PlayAtAsync(item.Index);
            MarkPlaying(item.Index);
            NowPlaying.Text = item.Name;
            _playing = true;
        }, "Playing " + item.Name);
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
        => await RunControl(_fan.PreviousAsync, "Previous");

    private async void Next_Click(object sender, RoutedEventArgs e)
        => await RunControl(_fan.NextAsync, "Next");

    private async void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        // The toggle follows local state only. The fan is not asked whether it is playing.
        bool play = !_playing;
        await RunControl(async () =>
        {
            await (play ? _fan.PlayAsync() : _fan.PauseAsync());
            _playing = play;
            PlayPauseBtn.Content = play ? PauseGlyph : PlayGlyph;
        }, play ? "Play" : "Pause");
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The row's PreviewMouseDown set _suppressSel. It is cleared here, whether or not the
        // delete goes ahead, so the next ordinary row click still plays.
        _suppressSel = false;   // allow the next real list selection
        if (sender is not FrameworkElement { DataContext: FileItem item }) return;
        if (!_connected)
        {
            Progress("Not connected yet.");
            return;
        }
        if (MessageBox.Show(this, $"Delete \"{item.Name}\"?", "Delete file",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        if (_busy) return;
        SetBusy(true);
        try
        {
            Progress($"Deleting {item.Name}…");
            await _fan.DeleteAtAsync(item.Index);
            await Task.Delay(500);                   // fan shifts list entries after delete
            if (!await TryRefreshListAsync())
            {
                Progress($"Delete sent for {item.Name}. Press ↻ to refresh the list shortly.");
                return;
            }
            // The check uses the name, not the index, because indexes shift after a delete.
            var still = (Playlist.ItemsSource as IEnumerable<FileItem>)
                ?.Any(i => string.Equals(i.Name, item.Name, StringComparison.OrdinalIgnoreCase)) == true;
            Progress(still ? $"Delete didn't take effect: {item.Name} is still in the list."
                           : $"Deleted {item.Name}");
        }
        catch (Exception ex)
        {
            Progress("Delete error: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void Loop_Click(object sender, RoutedEventArgs e)
    {
        // Same reset as in Delete_Click. The flag set on PreviewMouseDown must not outlive this
        // click.
        _suppressSel = false;
        if (sender is not FrameworkElement { DataContext: FileItem item }) return;
        if (!_connected)
        {
            Progress("Not connected yet.");
            return;
        }
        if (_busy) return;
        // The row's current highlight decides direction: a highlighted row switches back to
        // playlist looping.
        bool turnOn = !item.Looping;
        await RunControl(async () =>
        {
            if (turnOn)
            {
                // Order matters on the fan: select the slot first, give the device a beat to
                // load it, then switch to single-file repeat.
                await _fan.PlayAtAsync(item.Index);
                Progress($"Switching to loop: {item.Name}…");
                await Task.Delay(SingleLoopModeDelayMs);
                await _fan.SingleLoopAsync();
                SetLoopMarker(item.Name);
                MarkPlaying(item.Index);   // clears any stale ▶
                NowPlaying.Text = item.Name;
                _playing = true;
            }
            else
            {
                await _fan.LoopAllAsync();
                SetLoopMarker(null);
            }
        }, turnOn ? "Looping: " + item.Name : "Resumed playlist loop");
    }

    /// <summary>Loop (↻) and Delete (🗑) are inside the list row — suppress that click's list selection.</summary>
    private void Row_SuppressSelect(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => _suppressSel = true;

    private void SetLoopMarker(string? name)
    {
        _loopName = name;
        if (Playlist.ItemsSource is IEnumerable<FileItem> items)
        {
            // Every row is recomputed, so switching loop to another file clears the old highlight.
            foreach (var i in items) i.Looping = IsLoopName(i.Name);
            Playlist.Items.Refresh();
        }
    }

    private async void BrightUp_Click(object sender, RoutedEventArgs e)
        => await RunControl(_fan.BrightnessUpAsync, "Brightness +");

    private async void BrightDown_Click(object sender, RoutedEventArgs e)
        => await RunControl(_fan.BrightnessDownAsync, "Brightness −");

    private async Task RunControl(Func<Task> action, string okLabel)
    {
        if (!_connected)
        {
            Progress("Not connected yet.");
            return;
        }
        try
        {
            await action();
            MarkLinkHealthy();
            Progress(okLabel);
        }
        catch (Exception ex)
        {
            // The fan's TCP session went away (power-cycled, left its network, or timed out):
            // point at the one fix instead of leaking "connection actively refused".
            if (IsConnectivityError(ex)) RemindReconnect(okLabel);
            else Progress(okLabel + " failed: " + ex.Message);
        }
    }

    /// <summary>True when the failure means the fan's TCP session is gone or unreachable.</summary>
    private static bool IsConnectivityError(Exception ex)
    {
        // Walks the whole InnerException chain, so a socket error wrapped in another exception
        // still counts. OperationCanceledException also covers TaskCanceledException.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is TimeoutException or OperationCanceledException
                  or System.Net.Sockets.SocketException or IOException)
                return true;
        return false;
    }

    private void RemindReconnect(string what)
    {
        StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
        StatusText.Text = "Connection timed out";
        Progress($"{what} timed out — the fan may be disconnected. Press \"Reconnect\" (top-right).");
    }

    /// <summary>A successful TCP operation restores the green dot after a transient timeout.</summary>
    private void MarkLinkHealthy()
    {
        if (!_connected) return;
        StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
        StatusText.Text = "Connected · " + _ssid;
    }

    /// <summary>Polls the current SSID and reacts when the PC leaves or rejoins the fan's
    /// network.</summary>
    private async Task WatchWifiAsync()
    {
        // Before the first successful connect, _ssid is null and the watcher does nothing.
        if (_busy || _reconnecting || _ssid is null) return;
        string? cur;
        try { cur = await _fan.CurrentSsidAsync(); }
        catch { return; }
        // Another connect may have started while probing; never add a competing reconnect.
        if (_busy || _reconnecting) return;
        bool onFan = string.Equals(cur, _ssid, StringComparison.OrdinalIgnoreCase);

        if (_connected)
        {
            if (onFan) return;
            _connected = false;
            SetConnectedUi(false);
            ShowWifiLost(cur);
            Progress("Left the fan's network — fan controls are disabled.");
            if (AutoReconnectChk.IsChecked == true) await AutoReconnectAsync(joinWifi: true);
            return;
        }

        // Already known-disconnected. Either the user came back by hand, or auto-retry is on.
        if (DisconnectBanner.Visibility != Visibility.Visible) return;
        if (onFan)
        {
            await AutoReconnectAsync(joinWifi: false);   // manually rejoined: only redo TCP
        }
        else
        {
            DisconnectText.Text = WifiLostText(cur);
            // Automatic retries while off the fan's network wait for the 15 s backoff set after a
            // failure.
            if (AutoReconnectChk.IsChecked == true && DateTime.Now >= _nextAutoTry)
                await AutoReconnectAsync(joinWifi: true);
        }
    }

    /// <summary>Silently restore the link. joinWifi=true switches this PC's Wi-Fi back to the fan
    /// first (the "left on its own" case); false when the user already rejoined by hand. Always
    /// finishes with a fresh fan TCP session — a healthy-but-idle session is never assumed good.</summary>
    private async Task AutoReconnectAsync(bool joinWifi = true)
    {
        if (_busy || _reconnecting || _ssid is null) return;
        _reconnecting = true;
        try
        {
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
            StatusText.Text = "Reconnecting…";
            DisconnectText.Text = $"Reconnecting to \"{_ssid}\"…";
            // A failed Wi-Fi join is turned into an exception so it takes the same catch path as a
            // failed TCP connect. That path arms the 15 s backoff.
            if (joinWifi && !await _fan.JoinWifiAsync(_ssid)) throw new TimeoutException("WiFi join failed");
            // Any previous session is dropped before connecting, so a stale socket is never
            // reused.
            try { await _fan.DisconnectAsync(); } catch { }
            await _fan.ConnectDeviceAsync();
            await RefreshListAsync();
            _connected = true;
            SetConnectedUi(true);
            Progress("Reconnected to the fan.");
        }
        catch
        {
            // WatchWifiAsync will not start another automatic join before this time. For the first
            // loss, MinValue lets the retry start at once.
            _nextAutoTry = DateTime.Now.AddSeconds(15);
            string? cur = null;
            try { cur = await _fan.CurrentSsidAsync(); } catch { }
            ShowWifiLost(cur);
            DisconnectText.Text = WifiLostText(cur)
                + (AutoReconnectChk.IsChecked == true
                    ? " (reconnect failed — retrying in 15 s)"
                    : " (reconnect failed — please press again)");
        }
        finally
        {
            _reconnecting = false;
        }
    }

    private void ShowWifiLost(string? currentSsid)
    {
        StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
        StatusText.Text = "Left the fan's network";
        DisconnectText.Text = WifiLostText(currentSsid);
        DisconnectBanner.Visibility = Visibility.Visible;
        ReconnectBtn.IsEnabled = true;
    }

    private static string WifiLostText(string? cur) =>
        cur is not null
            ? $"Left the fan's network (the PC is now on \"{cur}\") — fan controls are disabled."
            : "Left the fan's network (WiFi disconnected) — fan controls are disabled.";

    private void MarkPlaying(int index)
    {
        if (Playlist.ItemsSource is not IEnumerable<FileItem> items) return;
        foreach (var it in items) it.Playing = it.Index == index;
        Playlist.Items.Refresh();
    }

    private void SetConnectedUi(bool c)
    {
        if (c) DisconnectBanner.Visibility = Visibility.Collapsed;
        ConnectBtn.IsEnabled = !c;
        ReconnectBtn.IsEnabled = c;
        RefreshBtn.IsEnabled = c;
        StatusDot.Fill = new SolidColorBrush(c ? Color.FromRgb(0x16, 0xA3, 0x4A) : Color.FromRgb(0xC0, 0xC0, 0xC0));
        StatusText.Text = c ? "Connected · " + _ssid : "Not connected";
        PrevBtn.IsEnabled = c;
        NextBtn.IsEnabled = c;
        PlayPauseBtn.IsEnabled = c;
        BrightUpBtn.IsEnabled = c;
        BrightDownBtn.IsEnabled = c;
        // NameBox stays editable so users can queue a name while waiting for the fan.
        UpdateUploadEnabled();
    }

    private void UpdateUploadEnabled()
    {
        UploadBtn.IsEnabled = _connected && Crop.HasMedia && !_busy && ValidateName(NameBox.Text).Ok;
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var text = NameBox.Text;
        // The length check runs on the stem without ".bin", so "abcdefghij.bin" becomes
        // "abcdefgh.bin". Setting Text below fires this handler again with a stem that now fits.
        // That second pass refreshes the hint, which is why this pass returns early.
        var stem = text.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
            ? text[..^4]
            : text;
        // Device caps the device filename at 12 chars: 8-char stem + ".bin".
        if (stem.Length > MaxNameStem)
        {
            var caret = NameBox.CaretIndex;
            NameBox.Text = string.Concat(stem.AsSpan(0, MaxNameStem), text.AsSpan(stem.Length));
            NameBox.CaretIndex = Math.Min(caret, MaxNameStem);
            return;
        }
        RefreshNameHint();
    }

    private void RefreshNameHint()
    {
        // Stay quiet until there is media to upload; "enter a name" appearing against a fresh
        // window reads as breakage.
        if (!Crop.HasMedia)
        {
            NameHint.Visibility = Visibility.Collapsed;
            UpdateUploadEnabled();
            return;
        }
        var (ok, error) = ValidateName(NameBox.Text);
        NameHint.Text = error ?? "";
        NameHint.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        UpdateUploadEnabled();
    }

    private (bool Ok, string? Error) ValidateName(string raw)
    {
        var name = SanitizeBinName(raw);
        var stem = Path.GetFileNameWithoutExtension(name);
        if (stem.Length == 0) return (false, "Please enter a file name.");
        // Don't spend a long upload discovering that the device won't take the name.
        if (!UploadFrame.IsSafeDeviceFileName(name)) return (false, $"Name must be 1-{MaxNameStem} letters/digits (excluding .bin).");
        // Reject a name that is already on the fan.
        if ((Playlist.ItemsSource as IEnumerable<FileItem>)?.Any(i =>
                string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)) == true)
            return (false, $"A file named \"{name}\" is already in the list — please choose another name.");
        return (true, null);
    }

    private void ShowUploadProgress(bool on)
    {
        UploadProgress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
        ScanBtn.IsEnabled = !busy;
        // Connect is offered only while disconnected, and Reconnect and Refresh only while
        // connected. Neither is offered while busy.
        ConnectBtn.IsEnabled = !busy && !_connected;
        ReconnectBtn.IsEnabled = !busy && _connected;
        RefreshBtn.IsEnabled = !busy && _connected;
        ChooseBtn.IsEnabled = !busy;
        UpdateUploadEnabled();
    }

    private void Progress(string text) => ProgressText.Text = text;

    /// <summary>Derive the device filename from an original name: letters/digits only, max 8.</summary>
    private static string DefaultBinName(string sourceStem) => SanitizeBinName(sourceStem);

    /// <summary>Letters/digits only; 8-char stem + .bin (device file-name field cap).</summary>
    private static string SanitizeBinName(string name)
    {
        name = (name ?? "").Trim();
        // Strip .bin case-insensitively and only as a suffix (a name merely *containing* it must
        // survive), then filter to alphanumerics.
        var chars = new StringBuilder();
        // Only one trailing ".bin" is stripped. "clip.bin.bin" keeps "clipbin" after filtering,
        // and "binary" stays whole.
        if (name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        foreach (char c in name)
            if (char.IsLetterOrDigit(c) && c < 128) chars.Append(c);   // ascii only
        var stem = chars.ToString();
        // An empty stem falls back to "IMG" plus minutes and seconds. At 07:42 that gives
        // "IMG0742.bin". The stem is never empty afterwards.
        if (stem.Length == 0) stem = "IMG" + DateTime.Now.ToString("mmss");
        if (stem.Length > MaxNameStem) stem = stem[..MaxNameStem];
        return stem + ".bin";
    }

    // ----------------------------------------------------------------- models

    private sealed class FileItem
    {
        public int Index { get; init; }
        public string Name { get; init; } = "";
        public bool Playing { get; set; }
        public bool Looping { get; set; }
        /// <summary>
        /// Shows "03  name" for index 3, or "▶  name" for the playing file.
        /// </summary>
        public string Display => (Playing ? "▶  " : $"{Index:D2}  ") + Name;
    }

    private sealed class AdapterItem
    {
        public required PellaRen.Transport.WlanInterface Iface { get; init; }
        public string Display => Iface.Name;
        /// <summary>
        /// Used when the selected adapter is written to the log.
        /// </summary>
        public override string ToString() => Iface.ToString();
    }
}
