/*
 * Grabs the primary screen as a JPEG for streaming, optionally with the mouse cursor drawn in, and
 * downscales it to a width cap before encoding. The static constructor makes the process DPI-aware
 * first, so the screen metrics and the copy are in physical pixels. The cursor is drawn with its
 * real image placed at its hotspot; when the cursor is hidden or its image cannot be read, a plain
 * drawn arrow marks the position instead. The Win32 structs and imports below serve only these two
 * drawing paths.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RenvoNex.Services;

public static class ScreenCaptureService
{
    /// <summary>
    /// System-metric indexes for the primary screen's width and height.
    /// </summary>
    private const int SmCxScreen = 0;
    private const int SmCyScreen = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public PointApi ptScreenPos;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IconInfo
    {
        public bool fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PointApi
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// CURSOR_SHOWING flag in CursorInfo.flags, and DI_NORMAL for DrawIconEx to draw both image and
    /// mask.
    /// </summary>
    private const int CursorShowing = 1;
    private const int DiNormal = 3;

    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(out CursorInfo pci);

    [DllImport("user32.dll")]
    private static extern bool GetIconInfo(nint hIcon, out IconInfo piconinfo);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon,
        int cxWidth, int cyHeight, int istepIfAniCur, nint hbrFlickerFreeDraw, int diFlags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out PointApi lpPoint);

    /// <summary>
    /// Runs before the first capture; without DPI awareness a scaled display would report logical
    /// sizes and the capture would miss part of the screen.
    /// </summary>
    static ScreenCaptureService()
    {
        try { SetProcessDPIAware(); }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Clamped to at least 1 so a failed metrics call still yields a valid bitmap size.
    /// </summary>
    public static (int Width, int Height) GetScreenSize() =>
        (Math.Max(1, GetSystemMetrics(SmCxScreen)), Math.Max(1, GetSystemMetrics(SmCyScreen)));

    public static byte[] CaptureJpeg(int maxWidth, long jpegQuality, bool drawCursor = false)
    {
        var (physW, physH) = GetScreenSize();
        using var physical = new Bitmap(physW, physH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(physical))
        {
            // Copies from screen origin (0,0), so screen coordinates match bitmap coordinates,
            // which DrawCursor relies on.
            g.CopyFromScreen(0, 0, 0, 0, new Size(physW, physH), CopyPixelOperation.SourceCopy);
            if (drawCursor)
                DrawCursor(g, physical);
        }

        Bitmap source = physical;
        Bitmap? resized = null;
        try
        {
            // Downscales only when a cap is set and the screen is wider; height keeps the aspect
            // ratio. A 2560×1440 screen with maxWidth 1280 gives 1280×720.
            if (maxWidth > 0 && physW > maxWidth)
            {
                var outH = (int)(physH * (maxWidth / (double)physW));
                resized = new Bitmap(maxWidth, Math.Max(1, outH), System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using var g = Graphics.FromImage(resized);
                // Quality 60 or above chooses the slower high-quality scaling settings; below 60
                // chooses the faster ones.
                g.InterpolationMode = jpegQuality >= 60
                    ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic
                    : System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.CompositingQuality = jpegQuality >= 60
                    ? System.Drawing.Drawing2D.CompositingQuality.HighQuality
                    : System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                g.SmoothingMode = jpegQuality >= 60
                    ? System.Drawing.Drawing2D.SmoothingMode.HighQuality
                    : System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                g.PixelOffsetMode = jpegQuality >= 60
                    ? System.Drawing.Drawing2D.PixelOffsetMode.HighQuality
                    : System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                g.DrawImage(physical, 0, 0, maxWidth, outH);
                source = resized;
            }

            using var ms = new MemoryStream();
            var enc = GetJpegEncoder();
            using var parameters = new EncoderParameters(1);
            // The JPEG quality is passed straight to the encoder.
            parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, jpegQuality);
            source.Save(ms, enc, parameters);
            return ms.ToArray();
        }
        finally
        {
            // Only the resized copy is disposed here; the full-size bitmap is released by its
            // using declaration.
            resized?.Dispose();
        }
    }

    private static void DrawCursor(Graphics g, Bitmap target)
    {
        try
        {
            // cbSize must hold the struct size for GetCursorInfo.
            var ci = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
            // Hidden cursor, failed call or no cursor handle all fall back to the drawn arrow at
            // the current mouse position.
            if (!GetCursorInfo(out ci) || (ci.flags & CursorShowing) == 0 || ci.hCursor == IntPtr.Zero)
            {
                GetCursorPos(out var pt);
                DrawFallbackCursor(g, pt.X, pt.Y);
                return;
            }

            if (!GetIconInfo(ci.hCursor, out var info))
            {
                DrawFallbackCursor(g, ci.ptScreenPos.X, ci.ptScreenPos.Y);
                return;
            }

            try
            {
                // The hotspot is subtracted so the cursor's tip, not its top-left corner, lands on
                // the pointer position.
                var x = ci.ptScreenPos.X - info.xHotspot;
                var y = ci.ptScreenPos.Y - info.yHotspot;
                // The HDC locks the Graphics object until ReleaseHdc, so it is released in finally
                // even if drawing fails.
                var hdc = g.GetHdc();
                try
                {
                    DrawIconEx(hdc, x, y, ci.hCursor, 0, 0, 0, IntPtr.Zero, DiNormal);
                }
                finally
                {
                    g.ReleaseHdc(hdc);
                }
            }
            finally
            {
                // GetIconInfo creates the mask and color bitmaps, and the caller must delete them
                // or GDI handles leak on every frame.
                if (info.hbmMask != IntPtr.Zero) DeleteObject(info.hbmMask);
                if (info.hbmColor != IntPtr.Zero) DeleteObject(info.hbmColor);
            }
        }
        catch
        {
            try
            {
                GetCursorPos(out var pt);
                DrawFallbackCursor(g, pt.X, pt.Y);
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Draws a seven-point arrow about 13×20 pixels with its tip at (x, y), filled light blue with
    /// a black outline.
    /// </summary>
    private static void DrawFallbackCursor(Graphics g, int x, int y)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(Color.FromArgb(94, 199, 242));
        using var pen = new Pen(Color.Black, 1.5f);
        var points = new[]
        {
            new Point(x, y),
            new Point(x, y + 16),
            new Point(x + 4, y + 12),
            new Point(x + 10, y + 20),
            new Point(x + 13, y + 18),
            new Point(x + 7, y + 11),
            new Point(x + 12, y + 11)
        };
        g.FillPolygon(brush, points);
        g.DrawPolygon(pen, points);
    }

    /// <summary>
    /// First throws if no JPEG encoder is registered.
    /// </summary>
    private static ImageCodecInfo GetJpegEncoder() =>
        ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
}
