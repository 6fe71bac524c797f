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
    private System.Drawing.Icon? _trayIconHandle;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = new RenvoNex.ViewModels.MainViewModel();
        // The icon is kept in a field so it can be disposed when the tray is cleaned up; a null
        // result leaves the icon set in XAML.
        _trayIconHandle = LoadTrayIcon();
        if (_trayIconHandle != null)
            TrayIcon.Icon = _trayIconHandle;
    }

    /// <summary>
    /// Looks for Assets\app.ico, then app.ico beside the executable, and otherwise draws a 16x16
    /// placeholder; any failure returns null.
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

            // GetHicon creates an unmanaged icon handle; the clone is returned so the wrapper from
            // FromHandle can be disposed here.
            using var icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
            return (System.Drawing.Icon)icon.Clone();
        }
        catch
        {
            return null;
        }
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        var settings = AppServices.Instance.Settings.Settings;
        if (WindowState == WindowState.Minimized && settings.MinimizeToTray)
        {
            // Hiding alone leaves a taskbar button, so ShowInTaskbar is cleared too; ShowMain
            // restores both.
            Hide();
            ShowInTaskbar = false;
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing and Exit both release the tray icon and the runtime, so whichever path ends the
        // app leaves no orphaned tray icon.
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
        CleanupTray();
        try { AppServices.Instance.Runtime.Dispose(); } catch { }
        Application.Current.Shutdown();
    }

    private void CleanupTray()
    {
        try { TrayIcon.Dispose(); } catch { /* ignore on shutdown */ }
        _trayIconHandle?.Dispose();
        _trayIconHandle = null;
    }

    /// <summary>
    /// Show comes before the state change, because a hidden window cannot be restored or activated.
    /// </summary>
    private void ShowMain()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
    }
}
