/*
 * Shows a remote session and turns local input into calls on the SessionViewModel it creates and
 * binds as DataContext. Keys without a text meaning, and printable keys pressed with Ctrl or Alt,
 * go to the remote as virtual-key down/up pairs tracked in _keysDown. Plain or shifted printable
 * keys reach it as characters through PreviewTextInput. Mouse points on RemoteImage are converted
 * to remote pixels by TryMap, and a LocalCursor overlay follows the pointer. Keyboard, focus and
 * file-drop handlers ignore input while the session is view-only or not connected, and both
 * closing paths run EndSessionAsync, whose body runs only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenvoNex.Models;
using RenvoNex.ViewModels;

namespace RenvoNex.Views.Session;

public partial class SessionWindow : Window
{
    public SessionWindow(string remoteTarget, string alias, SessionHistoryEntry history, string? password = null)
    {
        InitializeComponent();
        _vm = new SessionViewModel(remoteTarget, alias, history, password);
        DataContext = _vm;
        Title = "NS Remote Desktop — " + alias;

        // Preview (tunnelling) events reach the window before any child control, so keys can be
        // taken for the remote before a focused element consumes them.
        PreviewKeyDown += SessionWindow_PreviewKeyDown;
        PreviewKeyUp += SessionWindow_PreviewKeyUp;
        PreviewTextInput += SessionWindow_PreviewTextInput;
        Deactivated += SessionWindow_Deactivated;

        // File drops are accepted on the whole window, not just the image; DragOver decides the
        // allowed effect.
        AllowDrop = true;
        DragOver += SessionWindow_DragOver;
        Drop += SessionWindow_Drop;
    }

    private readonly SessionViewModel _vm;
    private bool _ended;
    /// <summary>
    /// Virtual-key codes whose key-down has been sent and whose key-up has not. Add returning false
    /// filters out auto-repeat, so a held key sends one key-down, and the set is what gets released
    /// on deactivation.
    /// </summary>
    private readonly HashSet<int> _keysDown = new();

    /// <summary>
    /// Each activation returns keyboard focus to the remote image so typed keys go to the session.
    /// </summary>
    private void Window_Activated(object? sender, EventArgs e)
    {
        FocusRemoteSurface();
    }

    private void FocusRemoteSurface()
    {
        // Focus is not moved while input cannot be sent, leaving it wherever the user put it.
        if (_vm.ViewOnly || !_vm.IsConnected)
            return;

        RemoteImage.Focus();
        Keyboard.Focus(RemoteImage);
    }

    /// <summary>
    /// While a local text box, password box or combo box has focus, keystrokes stay in that control
    /// instead of going to the remote.
    /// </summary>
    private bool IsTypingInLocalUi()
    {
        return Keyboard.FocusedElement is TextBox
            or PasswordBox
            or ComboBox;
    }

    private async void SessionWindow_PreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm.ViewOnly || !_vm.IsConnected)
            return;
        if (IsTypingInLocalUi())
            return;

        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt+F4 is
        // seen as F4.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // IME and dead-key presses are skipped here because their composed result arrives later as
        // text in PreviewTextInput.
        if (key is Key.None or Key.ImeProcessed or Key.DeadCharProcessed)
            return;

        // Ctrl+C and Ctrl+V are not forwarded as keystrokes; any modifier already sent down is
        // released first so the remote does not keep Ctrl held.
        if (IsPlainCtrl(key, Key.C))
        {
            e.Handled = true;
            ReleaseRemoteModifiers();
            _vm.CopyFromRemote();
            return;
        }

        if (IsPlainCtrl(key, Key.V))
        {
            e.Handled = true;
            ReleaseRemoteModifiers();
            // pasteAfter: true pushes the local clipboard to the remote and then pastes there; the
            // toolbar button uses false to only sync.
            await _vm.SyncClipboardToRemoteAsync(pasteAfter: true);
            return;
        }

        // Let WPF TextInput produce shifted symbols (:, ;, etc.) correctly.
        if (IsPrintableKey(key) && Keyboard.Modifiers == ModifierKeys.None)
            return;

        // Shift itself is not printable, so its key-down was already forwarded on its own press;
        // the shifted character then arrives through text input.
        if (IsPrintableKey(key) && Keyboard.Modifiers == ModifierKeys.Shift)
            return;

        // Keys with no virtual-key mapping give 0 and are dropped.
        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
            return;

        if (_keysDown.Add(vk))
            _vm.SendKeyDown(vk);

        // Handled is set even for an auto-repeat that sent nothing, so WPF does not act on the key
        // locally.
        e.Handled = true;
    }

    private void SessionWindow_PreviewKeyUp(object? sender, KeyEventArgs e)
    {
        if (_vm.ViewOnly || !_vm.IsConnected)
            return;

        if (IsTypingInLocalUi())
            return;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var vk = KeyInterop.VirtualKeyFromKey(key);
        if (vk == 0)
            return;

        // Only keys whose down was sent get an up. A plain "a" went as text, so its key-up finds
        // nothing in the set and sends nothing.
        if (_keysDown.Remove(vk))
            _vm.SendKeyUp(vk);

        e.Handled = true;
    }

    /// <summary>
    /// Keys still held when the window loses focus (Alt+Tab) are released on the remote now, since
    /// their key-up goes to another window.
    /// </summary>
    private void SessionWindow_Deactivated(object? sender, EventArgs e)
    {
        foreach (var vk in _keysDown)
            _vm.SendKeyUp(vk);
        _keysDown.Clear();
    }

    /// <summary>
    /// Carries the printable keys the key-down handler let through, plus IME and dead-key results,
    /// as characters.
    /// </summary>
    private void SessionWindow_PreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        if (_vm.ViewOnly || !_vm.IsConnected)
            return;
        if (IsTypingInLocalUi())
            return;
        if (string.IsNullOrEmpty(e.Text))
            return;
        // With Ctrl or Alt held the key-down path has already sent the virtual key (Ctrl+A
        // forwards A as a key), so the text is skipped to avoid a double.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            return;

        foreach (var ch in e.Text)
        {
            // Control characters are dropped except carriage return, line feed and tab.
            if (!char.IsControl(ch) || ch == '\r' || ch == '\n' || ch == '\t')
                _vm.SendChar(ch);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Exactly Ctrl without Alt or Shift; Ctrl+Shift+C falls through and is forwarded as ordinary
    /// keys.
    /// </summary>
    private static bool IsPlainCtrl(Key key, Key match)
        => key == match
           && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
           && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
           && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

    /// <summary>
    /// These keys are routed through text input when unmodified or shifted; the Oem ranges follow
    /// the order of WPF's Key enum, and number-pad digits and Space are included.
    /// </summary>
    private static bool IsPrintableKey(Key key)
    {
        return key is >= Key.A and <= Key.Z
            or >= Key.D0 and <= Key.D9
            or >= Key.Oem1 and <= Key.Oem3
            or >= Key.Oem4 and <= Key.Oem102
            or >= Key.NumPad0 and <= Key.NumPad9
            or Key.Space;
    }

    /// <summary>
    /// Sends key-up for Ctrl (17), Shift (16) and Alt (18), or their left/right codes (162/163,
    /// 160/161, 164/165) that WPF reports, if they are tracked as down, so a local shortcut does
    /// not leave them stuck on the remote.
    /// </summary>
    private void ReleaseRemoteModifiers()
    {
        foreach (var vk in new[] { 17, 16, 18, 162, 163, 160, 161, 164, 165 })
        {
            if (_keysDown.Remove(vk))
                _vm.SendKeyUp(vk);
        }
    }

    private void SessionWindow_DragOver(object? sender, DragEventArgs e)
    {
        if (_vm.ViewOnly || !_vm.IsConnected)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // A Copy effect is shown only when the drag carries files; any other data shows the
        // no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void SessionWindow_Drop(object? sender, DragEventArgs e)
    {
        if (_vm.ViewOnly || !_vm.IsConnected)
            return;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;

        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0)
            return;

        // Handled is set before the await because the event finishes at the first await.
        e.Handled = true;
        await _vm.SendDroppedPathsAsync(paths);
    }

    private async void Reconnect_Click(object sender, RoutedEventArgs e) => await _vm.ReconnectAsync();
    private async void End_Click(object sender, RoutedEventArgs e)
    {
        await EndSessionAsync();
        Close();
    }

    /// <summary>
    /// Closing is cancelled the first time so the async end can complete; Close is then called
    /// again, finds _ended set and lets the window close.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_ended)
            return;

        e.Cancel = true;
        await EndSessionAsync();
        Close();
    }

    private async Task EndSessionAsync()
    {
        if (_ended)
            return;
        // Set before the await so a second close or End click arriving during EndAsync returns at
        // once.
        _ended = true;

        _keysDown.Clear();
        await _vm.EndAsync();
    }

    private async void Clipboard_Click(object sender, RoutedEventArgs e)
        => await _vm.SyncClipboardToRemoteAsync(pasteAfter: false);

    private void Cad_Click(object sender, RoutedEventArgs e) => _vm.SendCtrlAltDel();

    /// <summary>
    /// The overlay is updated for every move, but a move is only sent while the pointer is over the
    /// picture itself, not the letterbox bars.
    /// </summary>
    private void RemoteImage_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);

        if (!TryMap(pos, out var x, out var y))
            return;
        _vm.SendMouseMove(x, y);
    }

    private void RemoteImage_MouseLeave(object sender, MouseEventArgs e)
    {
        // While a button holds mouse capture the overlay stays visible after the pointer leaves
        // the image.
        if (!RemoteImage.IsMouseCaptured)
            LocalCursor.Visibility = Visibility.Collapsed;
    }

    private void RemoteImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Capture makes sure the button-up reaches this image even if released outside it, where
        // TryMap clamps it to the edge.
        RemoteImage.CaptureMouse();
        FocusRemoteSurface();
        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        if (!TryMap(pos, out var x, out var y))
            return;
        // A move is sent before the press so the remote pointer is at the click point when the
        // button goes down.
        _vm.SendMouseMove(x, y);
        _vm.SendMouseDown("L", x, y);
    }

    private void RemoteImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (RemoteImage.IsMouseCaptured)
            RemoteImage.ReleaseMouseCapture();

        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        // Releases use clampToEdge so a press that started inside the picture always gets its
        // matching release.
        if (!TryMap(pos, out var x, out var y, clampToEdge: true))
            return;
        _vm.SendMouseUp("L", x, y);
    }

    private void RemoteImage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        RemoteImage.CaptureMouse();
        FocusRemoteSurface();
        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        if (!TryMap(pos, out var x, out var y))
            return;
        _vm.SendMouseMove(x, y);
        _vm.SendMouseDown("R", x, y);
    }

    private void RemoteImage_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (RemoteImage.IsMouseCaptured)
            RemoteImage.ReleaseMouseCapture();

        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        if (!TryMap(pos, out var x, out var y, clampToEdge: true))
            return;
        _vm.SendMouseUp("R", x, y);
    }

    /// <summary>
    /// Left and right buttons have their own handlers, so only the middle button is handled here;
    /// it takes no mouse capture.
    /// </summary>
    private void RemoteImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        FocusRemoteSurface();
        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        if (!TryMap(pos, out var x, out var y))
            return;
        _vm.SendMouseMove(x, y);
        _vm.SendMouseDown("M", x, y);
        e.Handled = true;
    }

    private void RemoteImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
            return;

        var pos = e.GetPosition(RemoteImage);
        UpdateLocalCursor(pos);
        if (!TryMap(pos, out var x, out var y, clampToEdge: true))
            return;
        _vm.SendMouseUp("M", x, y);
        e.Handled = true;
    }

    private void RemoteImage_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var pos = e.GetPosition(RemoteImage);
        if (!TryMap(pos, out var x, out var y))
            return;
        // The wheel delta is passed through unchanged, and scrolling over the letterbox bars is
        // ignored.
        _vm.SendMouseWheel(e.Delta, x, y);
    }

    private void UpdateLocalCursor(Point pos)
    {
        // The overlay is hidden whenever input is not forwarded or no frame has arrived yet.
        if (_vm.ViewOnly || !_vm.IsConnected || _vm.RemoteFrame == null)
        {
            LocalCursor.Visibility = Visibility.Collapsed;
            return;
        }

        if (!TryMap(pos, out _, out _))
        {
            LocalCursor.Visibility = Visibility.Collapsed;
            return;
        }

        var displayW = RemoteImage.ActualWidth;
        var displayH = RemoteImage.ActualHeight;
        if (RemoteImage.Source is not System.Windows.Media.Imaging.BitmapSource || displayW <= 0 || displayH <= 0)
        {
            LocalCursor.Visibility = Visibility.Collapsed;
            return;
        }

        // The image's top-left corner is converted into the overlay canvas's coordinates, so the
        // cursor lands on the pointer wherever the image sits in the layout.
        var origin = RemoteImage.TransformToVisual(CursorOverlay).Transform(new Point(0, 0));
        Canvas.SetLeft(LocalCursor, origin.X + pos.X);
        Canvas.SetTop(LocalCursor, origin.Y + pos.Y);
        LocalCursor.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Maps a point on the Uniform-stretched image to remote screen pixels and returns false in the
    /// letterbox bars. Example: a 1000×500 image area showing a 1920×1080 frame gives scale 0.4630,
    /// fit 888.9×500, offsetX 55.6; a point at x 500 is relX 0.5, so remoteX = round(0.5×1919) =
    /// 960. With clampToEdge, a point outside the picture maps to its nearest edge instead (a
    /// button released there must still reach the remote).
    /// </summary>
    private bool TryMap(Point pos, out int remoteX, out int remoteY, bool clampToEdge = false)
    {
        remoteX = 0;
        remoteY = 0;

        var bmp = RemoteImage.Source as System.Windows.Media.Imaging.BitmapSource;
        if (bmp == null)
            return false;

        var displayW = RemoteImage.ActualWidth;
        var displayH = RemoteImage.ActualHeight;
        if (displayW <= 0 || displayH <= 0)
            return false;

        var pixW = bmp.PixelWidth;
        var pixH = bmp.PixelHeight;

        var scale = Math.Min(displayW / pixW, displayH / pixH);
        var fitW = pixW * scale;
        var fitH = pixH * scale;
        var offsetX = (displayW - fitW) / 2;
        var offsetY = (displayH - fitH) / 2;

        if (!clampToEdge && (pos.X < offsetX || pos.Y < offsetY || pos.X > offsetX + fitW || pos.Y > offsetY + fitH))
            return false;

        var relX = (pos.X - offsetX) / fitW;
        var relY = (pos.Y - offsetY) / fitH;

        // Math.Max keeps the range non-empty when the remote size is still 0, so every point then
        // maps to pixel 0.
        var rw = Math.Max(1, _vm.RemoteScreenWidth);
        var rh = Math.Max(1, _vm.RemoteScreenHeight);
        // Scaling by rw − 1 sends the right edge to the last pixel: relX 1.0 on a 1920 screen
        // gives 1919. The clamp matters for clampToEdge, where relX −0.1 gives round(−191.9) =
        // −192 and is pulled back to 0.
        remoteX = (int)Math.Clamp(Math.Round(relX * (rw - 1)), 0, rw - 1);
        remoteY = (int)Math.Clamp(Math.Round(relY * (rh - 1)), 0, rh - 1);
        return true;
    }
}
