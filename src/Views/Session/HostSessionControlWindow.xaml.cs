/*
 * Host-side panel for a remote session. It shows who is connected, the granted permissions, the
 * elapsed time and a file-transfer log. Whoever opens it passes callbacks to disconnect, send a
 * path and cancel a transfer. Later it pushes progress through ShowTransferProgress and ends the
 * window with CloseFromSessionEnd. _closingFromSession decides whether closing the window still
 * calls the disconnect callback, and _sending lets only one send run at a time.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenvoNex.Models;
using RenvoNex.Services;

namespace RenvoNex.Views.Session;

public partial class HostSessionControlWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// The start time is taken when the window is constructed; the timer measures from it.
    /// </summary>
    private readonly DateTime _started = DateTime.Now;
    private readonly Action _onDisconnect;
    private readonly Func<string, Task>? _sendFileAsync;
    private readonly Action? _onCancelTransfer;
    /// <summary>
    /// True once the session end is already known, either because the remote closed or Disconnect
    /// was clicked. Window_Closing then does not call _onDisconnect a second time.
    /// </summary>
    private bool _closingFromSession;
    /// <summary>
    /// Blocks a second send while one is still awaited; it is reset in finally.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Drives the permission tiles and is checked again before every send.
    /// </summary>
    private readonly SessionPermissions _grant;

    public HostSessionControlWindow(string remoteAlias, string remoteId, Action onDisconnect, SessionPermissions? grant = null, Func<string, Task>? sendFileAsync = null, Action? onCancelTransfer = null)
    {
        InitializeComponent();
        _onDisconnect = onDisconnect;
        _sendFileAsync = sendFileAsync;
        _onCancelTransfer = onCancelTransfer;
        // With no grant supplied, the "Full Access" profile is used, with Control, Clipboard,
        // Files and Lock turned on.
        _grant = grant ?? new SessionPermissions
        {
            Profile = "Full Access",
            Control = true,
            Clipboard = true,
            Files = true,
            Lock = true,
        };

        AliasText.Text = remoteAlias;
        IdText.Text = remoteId;
        ApplyGrant(remoteAlias);
        ChatLog.Text = $"{remoteAlias} — Session request received\nSYSTEM — Session started / accepted\nProfile — {_grant.Profile}";
        FileLog.Text = _grant.Files
            ? "Transfers save to Documents\\NS Remote Desktop\\Transfers"
            : "File transfer is off for this session.";
        SendFileButton.IsEnabled = _grant.Files;
        SendFolderButton.IsEnabled = _grant.Files;

        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        // Each tick recomputes the time from _started instead of counting ticks. For example, 3725
        // seconds shows "Connected 01:02:05".
        _timer.Tick += (_, _) =>
        {
            var elapsed = DateTime.Now - _started;
            TimerText.Text = $"Connected {elapsed:hh\\:mm\\:ss}";
        };
        _timer.Start();
    }

    private void ApplyGrant(string remoteAlias)
    {
        // Any profile other than the two named ones, including "Full Access", gets the full-access
        // text.
        ProfileText.Text = _grant.Profile switch
        {
            "View Only" => "View only — they can see this screen and nothing else.",
            "Custom" => "Custom — Security settings on this PC.",
            _ => "Full access — control, clipboard, and files.",
        };

        SessionStatusText.Text = _grant.Control
            ? $"{remoteAlias} can control this PC"
            : $"{remoteAlias} can view this PC only";

        SetPerm(PermControl, PermControlState, _grant.Control);
        SetPerm(PermClip, PermClipState, _grant.Clipboard);
        SetPerm(PermFile, PermFileState, _grant.Files);
        SetPerm(PermAudio, PermAudioState, _grant.Audio);
        SetPerm(PermLock, PermLockState, _grant.Lock);
        SetPerm(PermPriv, PermPrivState, _grant.Privacy);
        // These last two tiles always show as unavailable, whatever the grant says.
        SetPerm(PermCam, PermCamState, false, unavailable: true);
        SetPerm(PermBoard, PermBoardState, false, unavailable: true);
    }

    private void SetPerm(System.Windows.Controls.Border tile, TextBlock state, bool on, bool unavailable = false)
    {
        // Unavailable tiles are only dimmed and keep their current background and text colour.
        if (unavailable)
        {
            state.Text = "Off";
            tile.Opacity = 0.55;
            return;
        }

        state.Text = on ? "On" : "Off";
        // If the resource is not a Brush, the existing brush is kept.
        tile.Background = FindResource(on ? "AccentSoftBrush" : "BgElevated") as System.Windows.Media.Brush ?? tile.Background;
        state.Foreground = FindResource(on ? "SuccessBrush" : "TextMuted") as System.Windows.Media.Brush ?? state.Foreground;
        tile.Opacity = 1;
    }

    public void AppendTransfer(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        // The newest message goes at the top of the log.
        FileLog.Text = message + "\n" + FileLog.Text;
    }

    public void ShowTransferProgress(TransferUpdate update)
    {
        // Updates with blank text are ignored, even when Done is set.
        if (string.IsNullOrWhiteSpace(update.Text))
            return;

        // A finished update hides the panel, resets the bar and moves its text into the log.
        // Otherwise the panel shows the text and percent, and Cancel is enabled again.
        if (update.Done)
        {
            ProgressPanel.Visibility = Visibility.Collapsed;
            ProgressBarXfer.Value = 0;
            AppendTransfer(update.Text);
        }
        else
        {
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressText.Text = update.Text;
            ProgressBarXfer.Value = update.Percent;
            CancelXferButton.IsEnabled = true;
        }
    }

    private void CancelTransfer_Click(object sender, RoutedEventArgs e)
    {
        if (_onCancelTransfer == null)
            return;
        // Stays disabled until the next in-progress update, so a repeated click cannot request a
        // second cancel.
        CancelXferButton.IsEnabled = false;
        AppendTransfer("Cancelling transfer…");
        _onCancelTransfer();
    }

    public void CloseFromSessionEnd()
    {
        // The status is shown first, and the close waits 2.5 seconds so the message can be read.
        ShowDisconnected("Disconnected — remote closed the session.");
        // Set before Close runs, so Window_Closing does not report a disconnect that the remote
        // already caused.
        _closingFromSession = true;
        _timer.Stop();
        var delayClose = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2.5),
        };
        delayClose.Tick += (_, _) =>
        {
            // The one-shot timer is stopped first so it cannot tick again; errors from Close are
            // ignored.
            delayClose.Stop();
            try { Close(); } catch { }
        };
        delayClose.Start();
    }

    public void ShowDisconnected(string message)
    {
        // A blank message falls back to "Disconnected", and the status line is also added to the
        // top of the chat log.
        SessionStatusText.Text = string.IsNullOrWhiteSpace(message) ? "Disconnected" : message;
        // Falls back to orange when the lookup throws or does not return a Brush.
        try { SessionStatusText.Foreground = FindResource("WarningBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Orange; }
        catch { SessionStatusText.Foreground = System.Windows.Media.Brushes.Orange; }
        TimerText.Text = "Session ended";
        ChatLog.Text = SessionStatusText.Text + "\n" + ChatLog.Text;
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no send callback, a send is already running, or files are off
        // for this session.
        if (_sendFileAsync == null || _sending || !_grant.Files)
            return;

        var dlg = new OpenFileDialog
        {
            Title = "Send file to remote client",
            Multiselect = false,
        };

        // A cancelled dialog returns false or null.
        if (dlg.ShowDialog(this) != true)
            return;

        _sending = true;
        try
        {
            // Start and result lines are logged around the awaited callback. A thrown error is
            // logged with its message instead of escaping this async void handler.
            AppendTransfer($"Sending {Path.GetFileName(dlg.FileName)}…");
            await _sendFileAsync(dlg.FileName);
            AppendTransfer($"Sent {Path.GetFileName(dlg.FileName)}");
        }
        catch (Exception ex)
        {
            AppendTransfer($"Send failed: {ex.Message}");
        }
        finally
        {
            _sending = false;
        }
    }

    private async void SendFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_sendFileAsync == null || _sending || !_grant.Files)
            return;

        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Send folder to remote client",
        };

        if (dlg.ShowDialog(this) != true)
            return;

        var folderPath = dlg.FolderName;
        if (string.IsNullOrWhiteSpace(folderPath))
            return;

        _sending = true;
        try
        {
            // Trailing separators are trimmed so GetFileName returns the folder's own name;
            // "C:\Data\Photos\" gives "Photos".
            var name = Path.GetFileName(folderPath.TrimEnd('\\', '/'));
            AppendTransfer($"Sending folder {name}…");
            // Folders go through the same callback as single files.
            await _sendFileAsync(folderPath);
            AppendTransfer($"Sent folder {name}");
        }
        catch (Exception ex)
        {
            AppendTransfer($"Send failed: {ex.Message}");
        }
        finally
        {
            _sending = false;
        }
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // The callback runs first, then the flag is set, so the Closing event raised by Close
        // skips a second call.
        _onDisconnect();
        _closingFromSession = true;
        _timer.Stop();
        Close();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _timer.Stop();
        // A close from the title bar counts as a disconnect and calls the callback.
        if (!_closingFromSession)
        {
            _onDisconnect();
        }
    }
}
