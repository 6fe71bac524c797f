/*
 * Style settings are made in the constructor. The extended window styles wait for
 * SourceInitialized, the first point where the native handle exists, so they are applied before
 * the cover is first shown.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace RenvoNex.Views.Session;

/// <summary>
/// Local privacy cover: a black scrim over the whole virtual desktop,
/// non-activating and click-through.
/// </summary>
public sealed class PrivacyCoverWindow : Window
{
    /// <summary>
    /// The GWL_EXSTYLE index and the three extended-style bits that MakeClickThrough adds.
    /// </summary>
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x00000020;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExNoActivate = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    public PrivacyCoverWindow()
    {
        Title = "NS Remote Desktop — screen hidden";
        WindowStyle = WindowStyle.None;
        // Windows passes mouse input through WS_EX_TRANSPARENT only on a layered window, and a
        // layered window is also left out of the host's screen capture.
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Normal;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        Topmost = true;
        Background = System.Windows.Media.Brushes.Black;
        // Virtual-screen coordinates cover all monitors, and Left or Top is negative when a
        // monitor sits left of or above the primary one.
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;

        var text = new TextBlock
        {
            Text = "NS Remote Desktop\nThis screen is hidden during the session",
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        Content = text;

        SourceInitialized += (_, _) => MakeClickThrough();
    }

    private void MakeClickThrough()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
            return;
        // Reads the current extended styles and adds the three bits, so styles WPF already set,
        // such as the layered style from AllowsTransparency, are kept.
        var ex = GetWindowLongPtr(hwnd, GwlExStyle).ToInt64();
        ex |= WsExTransparent | WsExToolWindow | WsExNoActivate;
        SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(ex));
    }
}
