/*
 * Runs one remote desktop session for the UI: it connects through the app runtime, shows incoming
 * frames, forwards mouse and keyboard input as "INP|…" messages, and moves clipboard text and
 * files both ways. A single RemoteDesktopClient does the network work, and its events are
 * marshalled onto the WPF dispatcher before they touch bound properties. After a connect succeeds,
 * ConnectAsync starts three background loops: a clipboard watcher, a frame watchdog sharing the
 * watcher's token, and a quality ramp. Outgoing transfers share one busy flag and one cancellation
 * source, so only one runs at a time. Clipboard signatures and sequence numbers stop copied
 * content from bouncing back to the side it came from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Threading;
using RenvoNex.Models;
using RenvoNex.Services;
using WpfApp = System.Windows.Application;

namespace RenvoNex.ViewModels;

public partial class SessionViewModel : ObservableObject
{
    /// <summary>
    /// The one client used for the whole session; the constructor wires its events once, and
    /// ReconnectAsync disposes it and then connects the same instance again.
    /// </summary>
    private readonly RemoteDesktopClient _client = new();
    private readonly SessionHistoryEntry _history;
    private readonly string _rawTarget;
    private readonly string _preferredQuality;

    public string[] StreamQualities { get; } = StreamQualityOptions.All;
    /// <summary>
    /// Allows one outgoing transfer at a time; set and cleared by SendClipboardPathsAsync,
    /// TransferFileAsync and TransferFolderAsync, and checked by the clipboard watcher and the
    /// paste shortcut.
    /// </summary>
    private bool _transferBusy;
    /// <summary>
    /// Its token drives both WatchLocalClipboardAsync and WatchFramesAsync, so stopping the
    /// clipboard watch also ends the frame watchdog.
    /// </summary>
    private CancellationTokenSource? _clipWatchCts;
    /// <summary>
    /// Created per send by BeginCancellableTransfer; cancelled by CancelTransfer, by a remote
    /// cancel request and by EndAsync.
    /// </summary>
    private CancellationTokenSource? _transferCts;
    /// <summary>
    /// Cancelled by EndAsync; the finally block of ConnectAsync reads it to decide whether
    /// Reconnect stays enabled.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    /// <summary>
    /// Newline-joined, non-blank paths of the last file list seen or sent; the watcher skips a list
    /// whose signature matches it.
    /// </summary>
    private string? _lastClipboardSig;
    // The files that last reached the remote clipboard; _lastClipboardSig is only the last seen.
    private string? _sentClipboardSig;
    private string? _lastLocalTextSig;
    /// <summary>
    /// Clipboard sequence number already handled; the watcher only reads text when the current
    /// number differs.
    /// </summary>
    private uint _seenLocalClipSeq;
    /// <summary>
    /// Environment.TickCount64 of the last frame; 0 means no frame yet, and the watchdog ignores
    /// that case.
    /// </summary>
    private long _lastFrameTick;

    [ObservableProperty] private string _remoteDeskId;
    [ObservableProperty] private string _remoteAlias;
    [ObservableProperty] private string _status = "Connecting…";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private bool _showChat;
    [ObservableProperty] private bool _showFiles;
    [ObservableProperty] private bool _soundEnabled = true;
    [ObservableProperty] private bool _recording;
    [ObservableProperty] private bool _whiteboard;
    [ObservableProperty] private bool _viewOnly;
    [ObservableProperty] private string _chatInput = string.Empty;
    [ObservableProperty] private ObservableCollection<string> _chatMessages = new();
    [ObservableProperty] private ObservableCollection<string> _files = new();
    [ObservableProperty] private string _viewMode = "Best fit";
    /// <summary>
    /// Set through its field in the constructor, so the session starts at "Speed" without firing
    /// OnStreamQualityChanged.
    /// </summary>
    [ObservableProperty] private string _streamQuality;
    [ObservableProperty] private BitmapImage? _remoteFrame;
    [ObservableProperty] private string _connectPassword = string.Empty;
    /// <summary>
    /// Placeholder size until ConnectAsync copies the client's reported screen size.
    /// </summary>
    [ObservableProperty] private int _remoteScreenWidth = 1920;
    [ObservableProperty] private int _remoteScreenHeight = 1080;
    [ObservableProperty] private int _streamFrameRate = 30;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _canReconnect = true;
    [ObservableProperty] private double _transferPercent;
    [ObservableProperty] private string _transferDetail = string.Empty;
    [ObservableProperty] private bool _isTransferring;
    [ObservableProperty] private bool _canCancelTransfer;

    public SessionViewModel(string remoteTarget, string alias, SessionHistoryEntry history, string? password = null)
    {
        _rawTarget = remoteTarget;
        // Keeps only the digits: "123 456 789" gives "123456789" (9 digits, at least 6), which is
        // passed to IdService.FormatDisplay; a target such as "host" has no digits and is shown as
        // typed.
        var digits = new string(remoteTarget.Where(char.IsDigit).ToArray());
        RemoteDeskId = digits.Length >= 6 ? IdService.FormatDisplay(digits) : remoteTarget;
        RemoteAlias = alias;
        _history = history;

        var settings = AppServices.Instance.Settings.Settings;
        ConnectPassword = password ?? string.Empty;
        _preferredQuality = StreamQualityOptions.Normalize(settings.Quality);
        // The preferred quality is never "Speed", because Speed is only the fast start that
        // RampToPreferredQualityAsync later leaves.
        if (string.IsNullOrWhiteSpace(_preferredQuality) || _preferredQuality == "Speed")
            _preferredQuality = "High";
        _streamQuality = "Speed";
        // A saved frame rate of zero or less falls back to 30.
        _streamFrameRate = settings.FrameRate > 0 ? settings.FrameRate : 30;
        ViewMode = string.IsNullOrWhiteSpace(settings.ViewMode) ? "Best fit" : settings.ViewMode;

        _client.FrameReceived += OnFrame;
        // Client events can arrive off the UI thread, so each handler runs through
        // Dispatcher.Invoke; with no current Application the handler does nothing.
        _client.StatusChanged += s => WpfApp.Current?.Dispatcher.Invoke(() => OnClientStatus(s));
        _client.TransferStatus += s => WpfApp.Current?.Dispatcher.Invoke(() =>
        {
            Status = s;
            ChatMessages.Add($"System: {s}");
        });
        _client.TransferProgressChanged += u => WpfApp.Current?.Dispatcher.Invoke(() =>
        {
            // Only the first update of a new transfer switches to the files panel, so the user can
            // open chat again while the transfer runs.
            if (!u.Done && !IsTransferring)
            {
                ShowFiles = true;
                ShowChat = false;
            }

            Status = u.Text;
            TransferDetail = u.Text;
            TransferPercent = u.Percent;
            // A Done update clears both the in-progress and the cancel flags before the completion
            // lines are logged.
            IsTransferring = !u.Done;
            CanCancelTransfer = !u.Done;
            if (!u.Done)
                return;

            ShowFiles = true;
            ChatMessages.Add($"System: {u.Text}");
            if (u.Text.StartsWith("Received", StringComparison.OrdinalIgnoreCase))
                ChatMessages.Add($"System: Saved in {SessionChannel.TransferFolder}");
        });
        _client.FileReceived += path => WpfApp.Current?.Dispatcher.Invoke(() =>
        {
            Files.Insert(0, $"↓ {Path.GetFileName(path)}");
        });
        // Cancels the token of the running send, so its awaited client call ends with
        // OperationCanceledException and the batch is aborted.
        _client.OutboundCancelRequested += () =>
        {
            try { _transferCts?.Cancel(); } catch { /* ignore */ }
            WpfApp.Current?.Dispatcher.Invoke(() =>
                ChatMessages.Add($"System: Remote PC cancelled the transfer."));
        };
        _client.ClipboardTextApplied += text =>
        {
            WpfApp.Current?.Dispatcher.Invoke(() =>
            {
                if (string.IsNullOrEmpty(text)) return;
                // Recording the current sequence number marks the text the remote just placed here
                // as seen, so the watcher does not send it straight back.
                _lastLocalTextSig = text;
                _seenLocalClipSeq = NativeClipboard.Sequence();
                ChatMessages.Add("System: Copied text from the remote PC. Click an app on this PC, then press Ctrl+V");
                Status = "Text copied from remote";
            });
        };
        _client.ClipboardFilesReady += paths =>
        {
            WpfApp.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    NativeClipboard.SetFiles(paths);
                    // Both signatures are set: the watcher then skips this list, and a later
                    // paste-after sync of the same list only asks the remote to paste.
                    _lastClipboardSig = string.Join("\n", paths);
                    _sentClipboardSig = _lastClipboardSig;
                    ShowFiles = true;
                    ChatMessages.Add($"System: {paths.Count} item(s) from remote ready — right‑click → Paste or Ctrl+V on this PC");
                    Status = "Remote files ready — Paste here";
                }
                catch (Exception ex)
                {
                    ChatMessages.Add($"System: Could not set local clipboard — {ex.Message}");
                }
            });
        };

        // Fire-and-forget; ConnectAsync catches its own failures and turns them into a
        // disconnected state.
        _ = ConnectAsync();
    }

    /// <summary>
    /// Every input method drops the event when view-only or not connected; apart from mouse moves,
    /// they send fire-and-forget text messages, for example SendMouseDown("L", 100, 200) sends
    /// "INP|D|L|100|200".
    /// </summary>
    public void SendMouseMove(int x, int y)
    {
        if (ViewOnly || !IsConnected) return;
        _client.SendMouseMove(x, y);
    }

    public void SendMouseDown(string button, int x, int y)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|D|{button}|{x}|{y}");
    }

    public void SendMouseUp(string button, int x, int y)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|U|{button}|{x}|{y}");
    }

    public void SendMouseWheel(int delta, int x, int y)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|W|{delta}|{x}|{y}");
    }

    public void SendKeyDown(int virtualKey)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|KD|{virtualKey}");
    }

    public void SendKeyUp(int virtualKey)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|KU|{virtualKey}");
    }

    public void SendChar(int codePoint)
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync($"INP|CH|{codePoint}");
    }

    /// <summary>
    /// Only asks the remote to copy; the copied text arrives later through the ClipboardTextApplied
    /// handler.
    /// </summary>
    public void CopyFromRemote()
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync("INP|COPY");
        Status = "Copying text from remote…";
    }

    public void SendCtrlAltDel()
    {
        if (ViewOnly || !IsConnected) return;
        _ = _client.SendInputAsync("INP|CAD");
        ChatMessages.Add("System: Sent Ctrl+Alt+Del to remote");
    }

    /// <summary>Send local clipboard text or copied files/folders to remote.</summary>
    public async Task SyncClipboardToRemoteAsync(bool pasteAfter)
    {
        // Tries text first, then a file drop list; when neither is there it reports an empty
        // clipboard, and any exception is logged instead of thrown.
        if (!IsConnected || ViewOnly) return;
        try
        {
            var text = TryGetClipboardTextPreferringText();
            if (!string.IsNullOrEmpty(text))
            {
                _lastLocalTextSig = text;
                await _client.SendClipboardTextAsync(text, pasteAfter);
                Status = pasteAfter ? "Pasted text on client" : "Sent text to client clipboard";
                ChatMessages.Add(pasteAfter
                    ? "System: Pasted clipboard text on remote"
                    : "System: Sent clipboard text to remote");
                return;
            }

            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var list = System.Windows.Clipboard.GetFileDropList();
                var sig = BuildClipSig(list);
                // If the same list already went over in a finished send and no transfer is
                // running, a paste-after request only tells the remote to paste rather than
                // sending the files again.
                if (pasteAfter
                    && !string.IsNullOrEmpty(sig)
                    && sig == _sentClipboardSig
                    && !_transferBusy)
                {
                    await _client.PasteRemoteAsync();
                    ChatMessages.Add("System: Pasted on remote");
                    Status = "Pasted on remote";
                    return;
                }

                // Stored before sending so the watcher does not pick up this same list and send it
                // a second time.
                _lastClipboardSig = sig;
                await SendClipboardPathsAsync(list, pasteAfter);
                return;
            }

            ChatMessages.Add("System: Clipboard is empty (copy a file/folder or text first).");
            Status = "Clipboard empty";
        }
        catch (Exception ex)
        {
            ChatMessages.Add($"System: Clipboard sync failed — {ex.Message}");
            Status = "Clipboard sync failed";
        }
    }

    /// <summary>Text first when the file list holds no existing file or folder.</summary>
    private static string? TryGetClipboardTextPreferringText()
    {
        // Returns null when the drop list holds any path that exists, so the caller takes the file
        // route; a list of only blank or missing paths falls through to text.
        try
        {
            if (System.Windows.Clipboard.ContainsFileDropList())
            {
                var list = System.Windows.Clipboard.GetFileDropList();
                var anyRealFile = false;
                foreach (string? p in list)
                {
                    if (string.IsNullOrWhiteSpace(p)) continue;
                    if (File.Exists(p) || Directory.Exists(p))
                    {
                        anyRealFile = true;
                        break;
                    }
                }

                if (anyRealFile)
                    return null;
            }

            if (!System.Windows.Clipboard.ContainsText())
                return null;

            // Unicode text is read first, and plain Text only when that comes back empty; any
            // clipboard exception counts as no text.
            var text = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
            if (string.IsNullOrEmpty(text))
                text = System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.Text);
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins the non-blank entries with newlines, for example ["C:\a.txt", "", "D:\b"] gives
    /// "C:\a.txt\nD:\b"; callers treat an empty result as no signature.
    /// </summary>
    private static string BuildClipSig(StringCollection list)
    {
        var parts = new List<string>();
        foreach (string? p in list)
        {
            if (!string.IsNullOrWhiteSpace(p))
                parts.Add(p);
        }

        return string.Join("\n", parts);
    }

    /// <summary>
    /// Paths go one at a time in the given order, each as its own transfer; paths that are neither
    /// a file nor a folder are skipped.
    /// </summary>
    public async Task SendDroppedPathsAsync(string[] paths)
    {
        if (!IsConnected || ViewOnly || paths.Length == 0) return;
        ShowFiles = true;
        ShowChat = false;
        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                await TransferFolderAsync(path);
            else if (File.Exists(path))
                await TransferFileAsync(path);
        }
    }

    /// <summary>
    /// Sends the whole list as one clipboard batch, wrapped in SendClipboardBeginAsync and
    /// SendClipboardEndAsync, with one TransferProgress covering every item.
    /// </summary>
    private async Task SendClipboardPathsAsync(StringCollection list, bool pasteAfter)
    {
        if (list.Count == 0) return;

        ShowFiles = true;
        ShowChat = false;
        var paths = new List<string>();
        foreach (string? p in list)
        {
            if (!string.IsNullOrWhiteSpace(p) && (Directory.Exists(p) || File.Exists(p)))
                paths.Add(p);
        }

        // Nothing is sent when no entry exists on disk, and then no Begin/End pair is sent either.
        if (paths.Count == 0) return;

        // The busy check comes after filtering, so an empty list never produces the wait message.
        if (_transferBusy)
        {
            ChatMessages.Add("System: Wait for the current transfer to finish.");
            return;
        }

        _transferBusy = true;
        var token = BeginCancellableTransfer();
        // Trailing separators are trimmed first: one path "C:\Data\" gives label "Data", three
        // paths give "3 items".
        var label = paths.Count == 1
            ? Path.GetFileName(paths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : $"{paths.Count} items";
        // The batch total size and file count are measured before anything is sent, so progress
        // percentages cover the whole batch.
        var batch = new TransferProgress(label, TransferProgress.Measure(paths), TransferProgress.CountFiles(paths));

        try
        {
            await _client.SendClipboardBeginAsync();
            var ok = 0;
            foreach (var p in paths)
            {
                // Cancellation is checked between items; inside an item the token is passed to the
                // client call.
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                try
                {
                    if (Directory.Exists(p))
                    {
                        Files.Insert(0, $"↑📁 {name}");
                        await _client.SendFolderAsync(p, batch, token);
                    }
                    else
                    {
                        Files.Insert(0, $"↑ {name}");
                        await _client.SendFileAsync(p, batch, token);
                    }

                    ok++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler aborts the whole batch, while
                    // other per-item errors are logged and the loop moves on.
                    throw;
                }
                catch (Exception ex)
                {
                    ChatMessages.Add($"System: Failed {name} — {ex.Message}");
                }
            }

            // Done is reported and the sent signature recorded only when at least one item
            // succeeded, which is what enables the later paste shortcut.
            if (ok > 0)
            {
                batch.ReportDone(_client.NewProgress(), "Sent");
                _sentClipboardSig = BuildClipSig(list);
            }

            // End is always sent, but it asks for a paste only when pasteAfter was requested and
            // something was sent.
            await _client.SendClipboardEndAsync(pasteAfter && ok > 0);
            ChatMessages.Add(pasteAfter && ok > 0
                ? $"System: Pasted {ok} item(s) on remote"
                : $"System: {ok} item(s) ready on remote — right‑click → Paste or Ctrl+V");
            Status = pasteAfter && ok > 0 ? "Pasted on remote" : "Remote clipboard ready — Paste on client";
        }
        catch (OperationCanceledException)
        {
            // After a cancel the remote is still sent End with no paste, and errors from that call
            // are ignored.
            await AbortSendAsync(batch);
            try
            {
                await _client.SendClipboardEndAsync(false);
            }
            catch
            {
                /* ignore */
            }
        }
        catch (Exception ex)
        {
            ChatMessages.Add($"System: Clipboard file sync failed — {ex.Message}");
            try
            {
                await _client.SendClipboardEndAsync(false);
            }
            catch
            {
                /* ignore */
            }
        }
        finally
        {
            // Runs on every exit path, so the cancel source is released and the next transfer is
            // not blocked.
            EndCancellableTransfer();
            _transferBusy = false;
        }
    }

    /// <summary>
    /// Disposes any earlier source before making a new one, then enables the cancel button and
    /// returns the new token.
    /// </summary>
    private CancellationToken BeginCancellableTransfer()
    {
        EndCancellableTransfer();
        _transferCts = new CancellationTokenSource();
        CanCancelTransfer = true;
        return _transferCts.Token;
    }

    private void EndCancellableTransfer()
    {
        try { _transferCts?.Dispose(); } catch { /* ignore */ }
        _transferCts = null;
        CanCancelTransfer = false;
    }

    /// <summary>
    /// Reports the batch as cancelled and tells the remote the send was aborted; a failure to
    /// notify is ignored so the status still updates.
    /// </summary>
    private async Task AbortSendAsync(TransferProgress batch)
    {
        batch.ReportCancelled(_client.NewProgress(), "");
        try
        {
            await _client.NotifySendAbortedAsync();
        }
        catch
        {
            /* ignore */
        }

        Status = "Transfer cancelled";
    }

    [RelayCommand]
    private async Task CancelTransfer()
    {
        try
        {
            _transferCts?.Cancel();
        }
        catch { /* ignore */ }

        try
        {
            await _client.CancelRemoteSendAsync();
        }
        catch
        {
            /* ignore */
        }

        CanCancelTransfer = false;
        Status = "Cancelling transfer…";
        ChatMessages.Add("System: Cancelling transfer…");
    }

    /// <summary>
    /// Restarts the loop with a fresh token, cancelling any earlier watcher first.
    /// </summary>
    private void StartClipboardWatch()
    {
        StopClipboardWatch();
        _clipWatchCts = new CancellationTokenSource();
        _ = WatchLocalClipboardAsync(_clipWatchCts.Token);
    }

    /// <summary>
    /// Cancels without disposing; the frame watchdog shares this token and stops with it.
    /// </summary>
    private void StopClipboardWatch()
    {
        try { _clipWatchCts?.Cancel(); } catch { /* ignore */ }
        _clipWatchCts = null;
    }

    /// <summary>
    /// Polls every 900 ms and skips a round while disconnected, view-only, busy with a transfer, or
    /// when clipboard sync is off in settings.
    /// </summary>
    private async Task WatchLocalClipboardAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(900, ct); }
            catch (OperationCanceledException) { break; }

            if (!IsConnected || ViewOnly || _transferBusy) continue;
            var settings = AppServices.Instance.Settings.Settings;
            if (!settings.AllowClipboard) continue;

            uint clipSeq = 0;
            string? localText = null;
            try
            {
                // The sequence number and text are read inside Dispatcher.Invoke, so the clipboard
                // is touched on the UI thread.
                WpfApp.Current?.Dispatcher.Invoke(() =>
                {
                    clipSeq = NativeClipboard.Sequence();
                    // A zero or unchanged sequence number means nothing new to read, so localText
                    // stays null.
                    if (clipSeq == 0 || clipSeq == _seenLocalClipSeq) return;
                    localText = NativeClipboard.TryReadText();
                });
            }
            catch { /* ignore */ }

            // A changed sequence with no text is still marked as seen, so it is not checked again
            // on later rounds.
            if (localText is null && clipSeq != 0)
                _seenLocalClipSeq = clipSeq;

            // New text is sent without a paste and its sequence recorded first, so a failed send
            // is not retried on the next round.
            if (!string.IsNullOrEmpty(localText) && clipSeq != _seenLocalClipSeq)
            {
                _seenLocalClipSeq = clipSeq;
                _lastLocalTextSig = localText;
                try
                {
                    await _client.SendClipboardTextAsync(localText, false);
                    ChatMessages.Add("System: Text copy detected — sent to remote clipboard");
                }
                catch (Exception ex)
                {
                    ChatMessages.Add($"System: Text clipboard sync failed — {ex.Message}");
                }
            }

            // File lists are only watched when file transfer is allowed in settings.
            if (!settings.AllowFileTransfer) continue;

            StringCollection? list = null;
            string? sig = null;
            try
            {
                WpfApp.Current?.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (System.Windows.Clipboard.ContainsFileDropList())
                            list = System.Windows.Clipboard.GetFileDropList();
                    }
                    catch
                    {
                        list = null;
                    }
                });
            }
            catch { continue; }

            if (list is null || list.Count == 0) continue;
            sig = BuildClipSig(list);
            // A list matching the last seen signature is skipped; this includes lists that came
            // from the remote or were sent by hand.
            if (string.IsNullOrEmpty(sig) || sig == _lastClipboardSig) continue;

            _lastClipboardSig = sig;
            ChatMessages.Add("System: File copy detected — sending to remote clipboard…");
            try
            {
                await SendClipboardPathsAsync(list, pasteAfter: false);
            }
            catch (Exception ex)
            {
                ChatMessages.Add($"System: Auto clipboard sync failed — {ex.Message}");
            }
        }
    }

    private void OnClientStatus(string s)
    {
        // Status text that reads as a disconnect switches the session to the disconnected state;
        // any other text is only shown.
        if (IsDisconnectStatus(s))
        {
            MarkDisconnected(FriendlyDisconnectMessage(s));
            return;
        }

        Status = s;
    }

    /// <summary>
    /// Case-insensitive substring match, so "Link lost to host" counts as a disconnect.
    /// </summary>
    private static bool IsDisconnectStatus(string s) =>
        s.Contains("disconnect", StringComparison.OrdinalIgnoreCase)
        || s.Contains("link lost", StringComparison.OrdinalIgnoreCase)
        || s.Contains("connection dropped", StringComparison.OrdinalIgnoreCase)
        || s.Contains("connection closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank or exactly "Disconnected" gives the fixed message; otherwise trailing dots are
    /// removed, so "Connection dropped." becomes "Connection dropped. Click Reconnect."
    /// </summary>
    private static string FriendlyDisconnectMessage(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || string.Equals(raw, "Disconnected", StringComparison.OrdinalIgnoreCase))
            return "Disconnected — remote PC closed the link. Click Reconnect.";

        return raw.TrimEnd('.') + ". Click Reconnect.";
    }

    private void MarkDisconnected(string message)
    {
        IsConnected = false;
        RemoteFrame = null;
        CanReconnect = true;
        Status = message;
        // Avoids logging the same message twice in a row when several paths report one disconnect.
        if (ChatMessages.Count == 0 || ChatMessages[^1] != $"System: {message}")
            ChatMessages.Add($"System: {message}");
        // Stopping the clipboard watch also ends WatchFramesAsync, which shares its token.
        StopClipboardWatch();
    }

    private void OnFrame(BitmapImage frame)
    {
        // The tick is recorded on the calling thread before dispatching, so the watchdog sees the
        // frame even if the UI is slow.
        _lastFrameTick = Environment.TickCount64;
        WpfApp.Current?.Dispatcher.Invoke(() =>
        {
            RemoteFrame = frame;
            // A frame that arrives while marked disconnected marks the session live again.
            if (!IsConnected)
            {
                IsConnected = true;
                Status = $"Live — {RemoteAlias}";
            }
        });
    }

    /// <summary>
    /// Checks every 5 s; if 30 000 ms or more have passed since the last frame, the session is
    /// marked disconnected and the loop ends. For example, a last frame at tick 100 000 checked at
    /// 131 000 gives 31 000, which is at least 30 000.
    /// </summary>
    private async Task WatchFramesAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(5000, ct); }
            catch (OperationCanceledException) { break; }

            // A zero tick means no frame has been recorded, so there is nothing to measure yet.
            if (!IsConnected || _lastFrameTick == 0) continue;
            if (Environment.TickCount64 - _lastFrameTick >= 30_000)
            {
                WpfApp.Current?.Dispatcher.Invoke(() =>
                    MarkDisconnected("No screen from remote PC — link lost. Click Reconnect."));
                break;
            }
        }
    }

    private async Task ConnectAsync()
    {
        try
        {
            IsBusy = true;
            CanReconnect = false;
            Status = "Looking up remote desk…";

            var runtime = AppServices.Instance.Runtime;
            // Cancels any earlier connect attempt before starting a new one with its own token.
            _connectCts?.Cancel();
            _connectCts = new CancellationTokenSource();
            await runtime.ConnectClientAsync(
                _client,
                _rawTarget,
                ConnectPassword,
                s => WpfApp.Current?.Dispatcher.Invoke(() => Status = s),
                _connectCts.Token);

            IsConnected = true;
            RemoteScreenWidth = _client.RemoteScreenWidth;
            RemoteScreenHeight = _client.RemoteScreenHeight;
            if (!string.IsNullOrWhiteSpace(_client.ConnectedEndpoint))
                Status = $"Live — {RemoteAlias} ({_client.ConnectedEndpoint})";
            else
                Status = $"Live — {RemoteAlias}";

            ChatMessages.Add($"System: Connected to {RemoteAlias} ({RemoteScreenWidth}x{RemoteScreenHeight})");
            ChatMessages.Add("System: Starting at Speed for fast connect — switching to normal quality next…");
            // The order matters: the Speed preference is pushed first, then the clipboard watcher
            // starts, and its token is then given to the frame watchdog.
            await PushQualityPreferenceAsync();
            StartClipboardWatch();
            // Resets the tick so the watchdog counts from this connect, not from a frame of an
            // earlier link.
            _lastFrameTick = Environment.TickCount64;
            _ = WatchFramesAsync(_clipWatchCts?.Token ?? CancellationToken.None);
            _ = RampToPreferredQualityAsync();
        }
        catch (OperationCanceledException)
        {
            MarkDisconnected("Connection cancelled");
        }
        catch (Exception ex)
        {
            // Newlines in the error are flattened so the status fits one line: "a\r\nb" becomes "a
            // b".
            var message = string.IsNullOrWhiteSpace(ex.Message)
                ? "Connection failed. Click Reconnect."
                : "Connection failed — " + ex.Message.Replace("\r\n", " ").Replace('\n', ' ');
            MarkDisconnected(message);
        }
        finally
        {
            IsBusy = false;
            // Only EndAsync cancels a connect, and it has turned Reconnect off for good.
            CanReconnect = _connectCts?.IsCancellationRequested != true;
        }
    }

    public async Task ReconnectAsync()
    {
        // Ignored while a connect is running; clearing both signatures lets the same clipboard
        // contents be sent again on the new link.
        if (IsBusy) return;
        ChatMessages.Add("System: Reconnecting…");
        Status = "Reconnecting…";
        IsConnected = false;
        RemoteFrame = null;
        StopClipboardWatch();
        _lastClipboardSig = null;
        _sentClipboardSig = null;
        try { await _client.DisposeAsync(); }
        catch { /* ignore */ }
        await ConnectAsync();
    }

    private async Task RampToPreferredQualityAsync()
    {
        try
        {
            // Waits 2.2 s after connecting and does nothing if the link has dropped by then.
            await Task.Delay(2200);
            if (!IsConnected)
                return;
            var target = StreamQualityOptions.Normalize(_preferredQuality);
            if (string.IsNullOrWhiteSpace(target) || target == "Speed")
                target = "High";
            // Nothing happens once the quality has left the Speed start, e.g. the user already chose
            // one.
            if (!string.Equals(StreamQuality, "Speed", StringComparison.OrdinalIgnoreCase))
                return;

            WpfApp.Current?.Dispatcher.Invoke(() =>
            {
                // Setting the property fires OnStreamQualityChanged, which pushes the new quality
                // to the remote and saves it.
                StreamQuality = target;
                ChatMessages.Add($"System: Quality → {target} (normal)");
            });
        }
        catch
        {
            /* best-effort ramp */
        }
    }

    private async Task PushQualityPreferenceAsync()
    {
        // Sends the current quality and frame rate together.
        await _client.SendQualityPreferenceAsync(StreamQuality, StreamFrameRate);
    }

    partial void OnStreamQualityChanged(string value)
    {
        // Changes made while disconnected are neither pushed nor saved; connected changes,
        // including the automatic ramp, are stored as the saved quality.
        if (!IsConnected)
            return;
        _ = PushQualityPreferenceAsync();
        ChatMessages.Add($"System: Display quality → {value}");
        AppServices.Instance.Settings.Settings.Quality = value;
        AppServices.Instance.Settings.Save();
    }

    [RelayCommand]
    private void ToggleChat()
    {
        // The chat and files panels are mutually exclusive: opening one closes the other.
        ShowChat = !ShowChat;
        if (ShowChat) ShowFiles = false;
    }

    [RelayCommand]
    private void ToggleFiles()
    {
        ShowFiles = !ShowFiles;
        if (ShowFiles) ShowChat = false;
    }

    [RelayCommand]
    private void ToggleSound()
    {
        SoundEnabled = !SoundEnabled;
    }

    [RelayCommand]
    private void ToggleRecord()
    {
        Recording = !Recording;
    }

    [RelayCommand]
    private void ToggleWhiteboard()
    {
        Whiteboard = !Whiteboard;
    }

    [RelayCommand]
    private void ToggleViewOnly()
    {
        ViewOnly = !ViewOnly;
    }

    [RelayCommand]
    private void SendCtrlAltDelete()
    {
        SendCtrlAltDel();
    }

    [RelayCommand]
    private void SendChat()
    {
        // Blank input is ignored; the trimmed text is added to the local chat log as a "You:" line
        // and the input is cleared.
        if (string.IsNullOrWhiteSpace(ChatInput)) return;
        ChatMessages.Add($"You: {ChatInput.Trim()}");
        ChatInput = string.Empty;
    }

    [RelayCommand]
    private async Task SendFile()
    {
        if (!IsConnected)
        {
            Status = "Not connected — connect or click Reconnect first.";
            ChatMessages.Add($"System: {Status}");
            return;
        }

        var dlg = new OpenFileDialog { Title = "Send file to remote PC", Multiselect = true };
        if (dlg.ShowDialog() != true) return;

        // Files are sent one after another, each awaited, so none of them hits the busy guard.
        foreach (var path in dlg.FileNames)
            await TransferFileAsync(path);
    }

    [RelayCommand]
    private async Task SendFolder()
    {
        if (!IsConnected)
        {
            Status = "Not connected — connect or click Reconnect first.";
            ChatMessages.Add($"System: {Status}");
            return;
        }

        var dlg = new OpenFolderDialog { Title = "Send folder to remote PC" };
        if (dlg.ShowDialog() != true) return;
        if (!string.IsNullOrWhiteSpace(dlg.FolderName))
            await TransferFolderAsync(dlg.FolderName);
    }

    /// <summary>
    /// Sends a single file as a one-file batch through the same busy guard and cancel flow as
    /// folders.
    /// </summary>
    private async Task TransferFileAsync(string path)
    {
        if (_transferBusy)
        {
            ChatMessages.Add("System: Wait for the current transfer to finish.");
            return;
        }

        _transferBusy = true;
        var token = BeginCancellableTransfer();
        var batch = new TransferProgress(Path.GetFileName(path), TransferProgress.Measure(path), 1);
        try
        {
            var name = Path.GetFileName(path);
            Files.Insert(0, $"↑ {name}");
            ChatMessages.Add($"System: Sending {name}…");
            await _client.SendFileAsync(path, batch,token);
            batch.ReportDone(_client.NewProgress(), "Sent");
            ChatMessages.Add($"System: Sent {name} → remote Documents\\NS Remote Desktop\\Transfers");
        }
        catch (OperationCanceledException)
        {
            await AbortSendAsync(batch);
        }
        catch (Exception ex)
        {
            Status = "File send failed — " + ex.Message;
            ChatMessages.Add($"System: {Status}");
        }
        finally
        {
            EndCancellableTransfer();
            _transferBusy = false;
        }
    }

    private async Task TransferFolderAsync(string path)
    {
        if (_transferBusy)
        {
            ChatMessages.Add("System: Wait for the current transfer to finish.");
            return;
        }

        _transferBusy = true;
        var token = BeginCancellableTransfer();
        // Trailing separators are trimmed so "C:\Photos\" gives the name "Photos" rather than an
        // empty string.
        var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var batch = new TransferProgress(folderName, TransferProgress.Measure(path), TransferProgress.CountFiles(path));
        try
        {
            Files.Insert(0, $"↑📁 {folderName}");
            ChatMessages.Add($"System: Sending folder {folderName}…");
            await _client.SendFolderAsync(path, batch,token);
            batch.ReportDone(_client.NewProgress(), "Sent folder");
            ChatMessages.Add($"System: Sent folder {folderName} → remote Documents\\NS Remote Desktop\\Transfers\\{folderName}");
        }
        catch (OperationCanceledException)
        {
            await AbortSendAsync(batch);
        }
        catch (Exception ex)
        {
            Status = "Folder send failed — " + ex.Message;
            ChatMessages.Add($"System: {Status}");
        }
        finally
        {
            EndCancellableTransfer();
            _transferBusy = false;
        }
    }

    /// <summary>
    /// Turns Reconnect off first, cancels any connect and transfer, stops the watchers, disposes
    /// the client, and only then ends the history entry with Sessions.End.
    /// </summary>
    public async Task EndAsync()
    {
        CanReconnect = false;
        try { _connectCts?.Cancel(); } catch { /* ignore */ }
        try { _transferCts?.Cancel(); } catch { /* ignore */ }
        StopClipboardWatch();
        await _client.DisposeAsync();
        AppServices.Instance.Sessions.End(_history);
    }
}
