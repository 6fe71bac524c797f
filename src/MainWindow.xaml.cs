/*
 * Runs the main window and its tray icon. The constructor sets the view model and tray icon.
 * Settings read from AppServices decide whether minimizing or closing only hides the window to the
 * tray. The _exiting flag is set only by the tray Exit command, and it makes Window_Closing skip
 * the close-to-tray path. A close that goes through and the Exit command both release the tray
 * icon and dispose the runtime service, ignoring any errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using RenvoNex.Models;
using RenvoNex.Services;
using SysProcess = System.Diagnostics.Process;

namespace RenvoNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The icon wrapper is kept so CleanupTray can dispose it. It is null when no icon could be
    /// made, and after cleanup.
    /// </summary>
    private System.Drawing.Icon? _trayIconHandle;
    /// <summary>
    /// Exit_Click sets this so the Closing handler stops cancelling the close.
    /// </summary>
    private bool _exiting;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new RenvoNex.ViewModels.MainViewModel();
        // When loading fails, TrayIcon.Icon is left as it was.
        _trayIconHandle = LoadTrayIcon();
        if (_trayIconHandle != null)
            TrayIcon.Icon = _trayIconHandle;
    }

    /// <summary>
    /// Looks for app.ico under Assets first, then next to the executable. If neither exists, it
    /// draws a 16×16 placeholder with "NS" on a light blue fill. Any exception returns null, so
    /// startup does not fail over the icon.
    /// </summary>
    private static System.Drawing.Icon? LoadTrayIcon()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            var path = Path.Combine(baseDir, "Assets", "app.ico");
            if (File.Exists(path))
                return new System.Drawing.Icon(path);

            path = Path.Combine(baseDir, "app.ico");
            if (File.Exists(path))
                return new System.Drawing.Icon(path);

            using var bmp = new System.Drawing.Bitmap(16, 16);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.FromArgb(94, 199, 242));
                using var font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 6f, System.Drawing.FontStyle.Bold);
                using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(10, 10, 10));
                g.DrawString("NS", font, brush, 0f, 2f);
            }

            // GetHicon creates an unmanaged icon handle that FromHandle's wrapper does not own; the
            // clone is returned, and the handle is destroyed here.
            var hIcon = bmp.GetHicon();
            using var icon = System.Drawing.Icon.FromHandle(hIcon);
            var clone = (System.Drawing.Icon)icon.Clone();
            DestroyIcon(hIcon);
            return clone;
        }
        catch
        {
            return null;
        }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        var settings = AppServices.Instance.Settings.Settings;
        // Hides only when MinimizeToTray is on; ShowMain undoes both the Hide and the taskbar
        // change.
        if (WindowState == WindowState.Minimized && settings.MinimizeToTray)
        {
            Hide();
            ShowInTaskbar = false;
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (AppServices.Instance.Settings.Settings.CloseToTray && !_exiting)
        {
            // The close is cancelled and the window hides to the tray; WPF refuses a Hide during
            // Closing, so it runs right after.
            e.Cancel = true;
            Dispatcher.BeginInvoke(() =>
            {
                Hide();
                ShowInTaskbar = false;
            });
            return;
        }

        // Reached when close-to-tray is off or an exit is under way. Errors from Dispose are
        // swallowed so the window still closes.
        CleanupTray();
        try { AppServices.Instance.Runtime.Dispose(); } catch { }
    }

    private void TrayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
    {
        ShowMain();
    }

    private void Show_Click(object sender, RoutedEventArgs e)
    {
        ShowMain();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Set before Shutdown so the Closing event it raises is not turned into a hide.
        _exiting = true;
        CleanupTray();
        try { AppServices.Instance.Runtime.Dispose(); } catch { }
        Application.Current.Shutdown();
    }

    private void CleanupTray()
    {
        try { TrayIcon.Dispose(); } catch { /* ignore on shutdown */ }
        // The icon handle is disposed after the tray control that displays it.
        _trayIconHandle?.Dispose();
        _trayIconHandle = null;
    }

    private void ShowMain()
    {
        Show();
        ShowInTaskbar = true;
        // Show alone would leave a minimized window minimized; resetting the state and then
        // calling Activate brings it to the front.
        WindowState = WindowState.Normal;
        Activate();
    }
}
