/*
 * Freezes every monitor into its own full-screen overlay, lets the user drag a rectangle on any of
 * them, and returns that area as PNG bytes, or null when cancelled. It also reads text from image
 * bytes on the device. Capture copies each screen's pixels before building that screen's overlay,
 * and all overlays share one completion source, so the first overlay to finish decides the result
 * and closes the rest. Recognize decodes and rescales the image once, runs every available OCR
 * engine over that one bitmap, and passes all the texts to OcrChoice.Best.
 */
namespace Solrito.App;

internal static class ScreenCapture
{
    private const long MaximumPixels = 12_000_000;

    public static async Task<byte[]?> Capture()
    {
        // The pause comes before any screen is copied, so the frozen picture is whatever the
        // screens show 200 ms after the call.
        await Task.Delay(200);
        // All overlays report to this one source, so only the first selection or cancel becomes
        // the returned value.
        var result = new TaskCompletionSource<byte[]?>();
        var overlays = new List<Window>();
        foreach (var screen in System.Windows.Forms.Screen.AllScreens)
        {
            var bounds = screen.Bounds;
            // The bitmap matches the screen's bounds in device pixels, and Overlay disposes it
            // once its pixels are in a WPF source.
            var picture = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                using var graphics = System.Drawing.Graphics.FromImage(picture);
                graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // If any screen fails to copy, this bitmap is released and the overlays built for
                // earlier screens are closed before the user-facing error is thrown.
                picture.Dispose();
                foreach (var openOverlay in overlays) openOverlay.Close();
                throw new Solrito.Core.UserMessageException("Screen capture could not start.");
            }
            overlays.Add(Overlay(picture, bounds, image =>
            {
                // Only the first call gets past this check. Closing each overlay raises its Closed
                // handler, which calls back here with null and returns at once, so the close loop
                // runs a single time and does not recurse.
                if (!result.TrySetResult(image)) return;
                foreach (var openOverlay in overlays) openOverlay.Close();
            }));
        }
        // Every overlay is built before any is shown. The one under the pointer is activated so
        // that Esc reaches it, and the first overlay is used when none is.
        foreach (var overlay in overlays) overlay.Show();
        (overlays.FirstOrDefault(window => window.IsMouseOver) ?? overlays[0]).Activate();
        return await result.Task;
    }

    private static Window Overlay(System.Drawing.Bitmap picture, System.Drawing.Rectangle bounds, Action<byte[]?> finish)
    {
        // Locking as Format32bppRgb gives the same byte layout as Bgr32. The pixels are read into
        // the WPF source before the bits are unlocked and the bitmap is disposed.
        var data = picture.LockBits(
            new System.Drawing.Rectangle(0, 0, bounds.Width, bounds.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        var source = System.Windows.Media.Imaging.BitmapSource.Create(
            bounds.Width, bounds.Height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null,
            data.Scan0, data.Stride * bounds.Height, data.Stride);
        picture.UnlockBits(data);
        picture.Dispose();
        // Freezing makes the source immutable, and both the background brush and the later crop
        // read from it.
        source.Freeze();

        // Fill stretches the frozen image over the whole canvas whatever its size in
        // device-independent units, and the mouse-up handler converts those units back to pixels.
        var canvas = new Canvas { Background = new System.Windows.Media.ImageBrush(source) { Stretch = System.Windows.Media.Stretch.Fill }, Cursor = Cursors.Cross };
        var shade = new System.Windows.Shapes.Path { Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(110, 10, 12, 20)) };
        var frame = new System.Windows.Shapes.Rectangle { Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 1.5, Visibility = Visibility.Hidden };
        var hint = new Border
        {
            Child = new TextBlock { Text = Solrito.Core.L10n.Tr("Drag to select an area. Press Esc to cancel."), Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontFamily = Ui.Font },
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(215, 25, 27, 40)),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10), IsHitTestVisible = false
        };
        canvas.Children.Add(shade);
        canvas.Children.Add(frame);
        canvas.Children.Add(hint);

        // ApplyBounds later moves and sizes the window to the screen's bounds in device pixels, so
        // the Left, Top, Width and Height set here do not decide where it ends up.
        var window = new Window
        {
            Title = "Solrito capture", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false, Topmost = true, Content = canvas, Background = System.Windows.Media.Brushes.Black,
            WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0, Width = 200, Height = 200
        };
        // start holds a point only while the left button is down on the canvas, and both the move
        // and release handlers do nothing without it.
        Point? start = null;
        void ApplyBounds() => Native.SetWindowPos(Native.Handle(window), -1, bounds.X, bounds.Y, bounds.Width, bounds.Height, 0);
        void Shade(Rect selected)
        {
            // The whole canvas is darkened except the selected rectangle. An empty Rect leaves
            // everything shaded and hides the white frame.
            shade.Data = new System.Windows.Media.CombinedGeometry(
                System.Windows.Media.GeometryCombineMode.Exclude,
                new System.Windows.Media.RectangleGeometry(new Rect(0, 0, canvas.ActualWidth, canvas.ActualHeight)),
                new System.Windows.Media.RectangleGeometry(selected));
            frame.Visibility = selected.Width > 0 ? Visibility.Visible : Visibility.Hidden;
            Canvas.SetLeft(frame, selected.X);
            Canvas.SetTop(frame, selected.Y);
            frame.Width = selected.Width;
            frame.Height = selected.Height;
        }
        window.SourceInitialized += (_, _) => ApplyBounds();
        // Bounds are applied once the handle exists and again after Loaded, queued on the
        // dispatcher so they run after the layout pass.
        window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(ApplyBounds);
        canvas.SizeChanged += (_, _) =>
        {
            // A resize clears any selection and puts the hint at the top centre, 28 units down.
            Shade(new Rect());
            Canvas.SetLeft(hint, Math.Max(0, (canvas.ActualWidth - hint.ActualWidth) / 2));
            Canvas.SetTop(hint, 28);
        };
        hint.SizeChanged += (_, _) => Canvas.SetLeft(hint, Math.Max(0, (canvas.ActualWidth - hint.ActualWidth) / 2));
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp on this canvas for the whole
        // drag.
        canvas.MouseLeftButtonDown += (_, e) => { start = e.GetPosition(canvas); canvas.CaptureMouse(); hint.Visibility = Visibility.Hidden; };
        canvas.MouseMove += (_, e) =>
        {
            if (start is not { } from) return;
            // new Rect(from, point) normalises the corners, so dragging up or to the left gives a
            // positive size.
            Shade(new Rect(from, e.GetPosition(canvas)));
        };
        canvas.MouseLeftButtonUp += (_, e) =>
        {
            if (start is not { } from) return;
            start = null;
            canvas.ReleaseMouseCapture();
            // The selection is cut to the canvas, so a drag past an edge, onto a neighbouring
            // monitor for example, keeps only the part on this screen.
            var selection = Rect.Intersect(new Rect(from, e.GetPosition(canvas)), new Rect(0, 0, canvas.ActualWidth, canvas.ActualHeight));
            // Canvas units are scaled to screen pixels. For example, a 2560-pixel screen on a
            // canvas 1280 units wide gives a ratio of 2, so a selection at X 100 starts at pixel
            // 200.
            var ratio = bounds.Width / canvas.ActualWidth;
            var rectangle = new Int32Rect(
                (int)Math.Clamp(selection.X * ratio, 0, bounds.Width - 1),
                (int)Math.Clamp(selection.Y * (bounds.Height / canvas.ActualHeight), 0, bounds.Height - 1),
                (int)(selection.Width * ratio), (int)(selection.Height * (bounds.Height / canvas.ActualHeight)));
            // X and Y are already clamped into the bitmap, and these lines trim the width and
            // height so the crop never runs past the right or bottom edge.
            rectangle.Width = Math.Min(rectangle.Width, bounds.Width - rectangle.X);
            rectangle.Height = Math.Min(rectangle.Height, bounds.Height - rectangle.Y);
            // A selection narrower or shorter than 8 pixels is dropped. The hint is shown again
            // and the overlay stays open for another try.
            if (rectangle.Width < 8 || rectangle.Height < 8) { Shade(new Rect()); hint.Visibility = Visibility.Visible; return; }
            // The crop is taken from the frozen source, not from the live screen.
            finish(Png(new System.Windows.Media.Imaging.CroppedBitmap(source, rectangle)));
        };
        // A right click, Esc or closing the window each cancel with null.
        canvas.MouseRightButtonUp += (_, _) => finish(null);
        window.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) finish(null); };
        window.Closed += (_, _) => finish(null);
        return window;
    }

    private static byte[] Png(System.Windows.Media.Imaging.BitmapSource image)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static async Task<string> Recognize(byte[] image)
    {
        Windows.Media.Ocr.OcrEngine? own;
        Windows.Graphics.Imaging.SoftwareBitmap? bitmap;
        try
        {
            using var stream = new MemoryStream(image).AsRandomAccessStream();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            // Pixel dimensions are checked before any pixels are decoded, and the product is taken
            // as long so that two large uint sizes cannot overflow.
            if ((long)decoder.PixelWidth * decoder.PixelHeight > MaximumPixels) throw new Solrito.Core.UserMessageException("Use a PNG or JPEG image up to 12 megapixels.");
            var longestSide = Math.Max(decoder.PixelWidth, decoder.PixelHeight);
            // When the shorter side is under 1200 pixels the image is doubled, but never past
            // MaxImageDimension on its longest side. For example, 800x600 becomes 1600x1200 if
            // 1600 is within that limit.
            var scale = Math.Min(Math.Min(decoder.PixelWidth, decoder.PixelHeight) < 1200 ? 2 : 1, Windows.Media.Ocr.OcrEngine.MaxImageDimension / (double)longestSide);
            var transform = new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = Math.Max(1, (uint)(decoder.PixelWidth * scale)),
                ScaledHeight = Math.Max(1, (uint)(decoder.PixelHeight * scale)),
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Cubic
            };
            bitmap = await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, transform, Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation, Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        }
        catch (Solrito.Core.UserMessageException) { throw; }
        catch (Exception)
        {
            // Any other failure while decoding or scaling, such as bytes that are not an image,
            // ends with the same message, while the size-limit error above passes through
            // unchanged.
            throw new Solrito.Core.UserMessageException("Use a PNG or JPEG image up to 12 megapixels.");
        }

        var engines = new List<Windows.Media.Ocr.OcrEngine>();
        foreach (var tag in new[] { "uk", "en" })
        {
            var language = Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(language => language.LanguageTag.StartsWith(tag, StringComparison.OrdinalIgnoreCase));
            if (language is null) continue;
            if (Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(language) is { } engine) engines.Add(engine);
        }
        own = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
        // The user-profile engine is added only when its language tag is not already in the list,
        // so the same language is not run twice.
        if (own is not null && engines.All(engine => engine.RecognizerLanguage.LanguageTag != own.RecognizerLanguage.LanguageTag)) engines.Add(own);
        if (engines.Count == 0) throw new Solrito.Core.UserMessageException("This macOS version cannot recognize Ukrainian locally. Use image recognition on the Solrito website.");

        var results = new List<string>();
        foreach (var engine in engines)
        {
            // Engines run one after another on the same bitmap, and each engine's lines are joined
            // with newlines and trimmed.
            var result = await engine.RecognizeAsync(bitmap);
            results.Add(string.Join("\n", result.Lines.Select(line => line.Text)).Trim());
        }
        bitmap.Dispose();
        // The texts reach OcrChoice.Best in engine order, Ukrainian first, then English, then the
        // user's own language, and its choice is what the caller receives.
        return Solrito.Core.OcrChoice.Best(results);
    }
}
