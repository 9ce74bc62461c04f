/*
 * A WPF control that shows a square crop of an image or video in a 360-pixel viewport and lets the
 * user pan by dragging and zoom with the wheel or a slider. Both kinds of media share one CropRect
 * in source pixels. Images are re-rendered through ImageCropRenderer after each change, while a
 * video element is scaled and offset on a canvas so the rect fills the viewport. A video's rect is
 * reset only once MediaOpened reports its size. ZoomChanged tells listeners to re-read ZoomFactor,
 * and dropped files are handed out through FileDropped rather than loaded here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using PellaRen.Media;

namespace PellaRen.App.Controls
{
    public partial class CropView : UserControl
    {
        private bool _isVideo;
        private Bitmap _src;
        private int _srcW, _srcH;
        /// <summary>
        /// Crop region in source-pixel coordinates; its Side is what gets mapped onto the full
        /// viewport edge.
        /// </summary>
        private CropRect _rect;
        /// <summary>
        /// Side of the contain rect taken at load time; ZoomFactor and SetZoom measure zoom against
        /// it, so 1.0 means this side.
        /// </summary>
        private double _fitSide = 1;
        private bool _dragging;
        private System.Windows.Point _last;

        /// <summary>
        /// Viewport edge in device-independent pixels; the rendered image size and the video scale
        /// both derive from it.
        /// </summary>
        private const double ViewportPx = 360;

        public CropView()
        {
            InitializeComponent();
        }

        public bool HasMedia => _isVideo || _src != null;
        public bool IsVideo => _isVideo;
        public string SourcePath { get; private set; }
        public CropRect CurrentRect => _rect;
        public int SourceWidth => _srcW;
        public int SourceHeight => _srcH;

        public event EventHandler ZoomChanged;
        public event Action<string> FileDropped;
        public event Action<string> VideoFailed;

        /// <summary>Zoom factor relative to the contain fit (1.0 = whole picture visible), for the slider.</summary>
        public double ZoomFactor => _rect.Side <= 0 ? 1.0 : _fitSide / _rect.Side;

        public void LoadImage(string path)
        {
            StopVideo();
            // The new bitmap is built before the old one is disposed, so if loading throws, the
            // previous image and size stay as they were.
            var loaded = new Bitmap(path);
            _src?.Dispose();
            _src = loaded;
            _isVideo = false;
            SourcePath = path;
            _srcW = loaded.Width;
            _srcH = loaded.Height;
            Img.Visibility = Visibility.Visible;
            VideoCanvas.Visibility = Visibility.Collapsed;
            Hint.Visibility = Visibility.Collapsed;
            // The rect must be reset before Refresh so rendering uses the new source size.
            ResetRectToContain();
            Refresh();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads a video into the built-in media player and starts playback.
        /// </summary>
        public void LoadVideo(string path)
        {
            _src?.Dispose();
            _src = null;
            _isVideo = true;
            SourcePath = path;
            // The size stays zero until MediaOpened supplies it, and ApplyVideoLayout does nothing
            // while it is zero.
            _srcW = _srcH = 0;
            Img.Source = null;
            Img.Visibility = Visibility.Collapsed;
            VideoCanvas.Visibility = Visibility.Visible;
            Hint.Visibility = Visibility.Collapsed;
            Video.Source = new Uri(path);
            Video.Position = TimeSpan.Zero;
            Video.Play();
        }

        public void Clear()
        {
            StopVideo();
            _src?.Dispose();
            _src = null;
            _isVideo = false;
            SourcePath = null;
            _srcW = _srcH = 0;
            Img.Source = null;
            Img.Visibility = Visibility.Collapsed;
            VideoCanvas.Visibility = Visibility.Collapsed;
            Hint.Visibility = Visibility.Visible;
        }

        private void Video_MediaOpened(object sender, RoutedEventArgs e)
        {
            _srcW = Video.NaturalVideoWidth;
            _srcH = Video.NaturalVideoHeight;
            // If the player reports no frame size, a 360 by 360 square is used so the crop maths
            // still has a positive size.
            if (_srcW <= 0 || _srcH <= 0) _srcW = _srcH = 360;
            ResetRectToContain();
            Refresh();
            Video.Play();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing again makes the video loop.
            Video.Position = TimeSpan.Zero;
            Video.Play();
        }

        private void Video_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // Zeroing the size stops layout updates, but HasMedia stays true because _isVideo is
            // still set.
            _srcW = _srcH = 0;
            VideoFailed?.Invoke(e.ErrorException?.Message ?? "no decoder for this format");
        }

        private void StopVideo()
        {
            // With no source there is nothing to stop; exceptions from Stop are swallowed so
            // clearing always proceeds.
            if (Video.Source == null) return;
            try { Video.Stop(); } catch { }
            Video.Source = null;
        }

        /// <summary>Resets the crop to the whole source contained in the square. Called on load.</summary>
        private void ResetRectToContain()
        {
            _rect = CropRect.Contain(_srcW, _srcH);
            _fitSide = _rect.Side;
        }

        /// <summary>Zoom slider control: 1.0 = whole picture, larger = tighter.</summary>
        public void SetZoom(double factor)
        {
            if (!HasMedia) return;
            // Factors below 0.1 are raised to 0.1. Example: with _fitSide 1000 and factor 2 the
            // target side is 500, and a current side of 800 gives ZoomAt a ratio of 1.6 about the
            // centre (0.5, 0.5).
            factor = Math.Max(0.1, factor);
            var targetSide = _fitSide / factor;
            if (targetSide <= 0) return;
            _rect = _rect.ZoomAt(_rect.Side / targetSide, 0.5, 0.5);
            Refresh();
        }

        /// <summary>
        /// Example: a rect side of 720 gives 0.5 viewport pixels per source pixel.
        /// </summary>
        private double Scale => ViewportPx / _rect.Side; // viewport px per source px

        private void Refresh()
        {
            if (_isVideo) { ApplyVideoLayout(); return; }
            RenderImage();
        }

        private void RenderImage()
        {
            if (_src == null) return;
            using var cropped = ImageCropRenderer.RenderToBitmap(_src, _rect, (int)ViewportPx, false);
            Img.Source = ToBitmapSource(cropped);
        }

        private void ApplyVideoLayout()
        {
            if (_srcW <= 0 || _srcH <= 0) return;
            double s = ViewportPx / _rect.Side;
            // The whole video is scaled by s and shifted by the rect origin so that rect's corner
            // sits at the viewport origin; with X = 100 and s = 0.5 the left offset is -50.
            Video.Width = _srcW * s;
            Video.Height = _srcH * s;
            Canvas.SetLeft(Video, -_rect.X * s);
            Canvas.SetTop(Video, -_rect.Y * s);
        }

        private static BitmapSource ToBitmapSource(Bitmap bmp)
        {
            using var ms = new MemoryStream();
            // OnLoad caching reads the stream fully during EndInit, so the using block can dispose
            // it, and Freeze makes the result immutable.
            bmp.Save(ms, ImageFormat.Bmp);
            ms.Position = 0;
            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption = BitmapCacheOption.OnLoad;
            src.StreamSource = ms;
            src.EndInit();
            src.Freeze();
            return src;
        }

        private void Viewport_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!HasMedia) return;
            _dragging = true;
            // Capturing the mouse keeps moves and the release reaching the viewport even when the
            // pointer leaves it.
            _last = e.GetPosition(Viewport);
            Viewport.CaptureMouse();
        }

        private void Viewport_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            Viewport.ReleaseMouseCapture();
        }

        private void Viewport_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_dragging || !HasMedia) return;
            var p = e.GetPosition(Viewport);
            double s = Scale;
            // The pointer delta is divided by the scale to get source pixels and negated so the
            // picture follows the cursor: a 30-pixel drag right at scale 0.5 pans the rect 60
            // source pixels left.
            _rect = _rect.Pan(-(p.X - _last.X) / s, -(p.Y - _last.Y) / s);
            _last = p;
            Refresh();
        }

        private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!HasMedia) return;
            var p = e.GetPosition(Viewport);
            // The pointer becomes a 0..1 anchor in the viewport, so zooming keeps the point under
            // the cursor; (180, 90) gives (0.5, 0.25). Each wheel step scales by 1.10 or its
            // inverse.
            double ax = Math.Clamp(p.X / ViewportPx, 0, 1);
            double ay = Math.Clamp(p.Y / ViewportPx, 0, 1);
            _rect = _rect.ZoomAt(e.Delta > 0 ? 1.10 : 1.0 / 1.10, ax, ay);
            Refresh();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- media drag-drop ----

        private static string FirstDropFile(DragEventArgs e)
        {
            // Only the first path of a file drop is used; any other data yields null.
            if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
                e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
                return files[0];
            return null;
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            bool ok = FirstDropFile(e) != null;
            e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            // The drop hint shows only while a usable file drag is over the control.
            DropHint.Visibility = ok ? Visibility.Visible : Visibility.Collapsed;
            e.Handled = true;
        }

        private void OnDragLeave(object sender, DragEventArgs e)
        {
            DropHint.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            DropHint.Visibility = Visibility.Collapsed;
            e.Handled = true;
            var file = FirstDropFile(e);
            // The path is only forwarded; the listener decides whether to load it as an image or a
            // video.
            if (file != null) FileDropped?.Invoke(file);
        }
    }
}
