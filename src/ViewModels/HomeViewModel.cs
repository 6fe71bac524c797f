/*
 * Backs the home screen of a remote desktop client. It shows this PC's Desk ID, password,
 * endpoints and host status, keeps a list of recent desks, and checks whether a remote desk is
 * present. The constructor fills everything once, then starts three fire-and-forget tasks that run
 * for the object's lifetime: a one-off public IP lookup, a status poll that reruns
 * RefreshStatusOnly on the UI dispatcher, and an 8-second presence loop. Setting toggles are
 * written back to settings through the generated change hooks. The connect commands end by raising
 * ConnectRequested for the owner to act on.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvoNex.Models;
using RenvoNex.Services;
using RenvoNex.Views.Dialogs;

namespace RenvoNex.ViewModels;

public partial class HomeViewModel : ObservableObject
{
    /// <summary>
    /// Each [ObservableProperty] field gets a generated public property with a capitalised name
    /// that raises change notification, so the code sets the properties, not these fields.
    /// </summary>
    [ObservableProperty] private string deskIdDisplay = string.Empty;
    [ObservableProperty] private string alias = string.Empty;
    [ObservableProperty] private string passwordMasked = "••••••••";
    [ObservableProperty] private string passwordVisible = string.Empty;
    [ObservableProperty] private bool showPassword;
    [ObservableProperty] private bool requireAccept = true;
    [ObservableProperty] private bool allowUnattendedAccess = true;
    [ObservableProperty] private string remoteId = string.Empty;
    [ObservableProperty] private string remotePassword = string.Empty;
    [ObservableProperty] private string remotePresenceLabel = string.Empty;
    [ObservableProperty] private bool remotePresenceVisible;
    [ObservableProperty] private bool isRemoteOnline;
    [ObservableProperty] private bool isRemoteOffline;
    [ObservableProperty] private string localIp = string.Empty;
    /// <summary>
    /// "…" means the lookup is still pending and "(unavailable)" means it failed; RefreshStatusOnly
    /// treats both as having no WAN address.
    /// </summary>
    [ObservableProperty] private string publicIp = "…";
    [ObservableProperty] private string listenEndpoint = string.Empty;
    [ObservableProperty] private string internetEndpoint = string.Empty;
    [ObservableProperty] private string internetStatus = "Checking internet…";
    [ObservableProperty] private string hostStatus = "Starting…";
    [ObservableProperty] private ObservableCollection<RecentDeskItem> recent = new();

    /// <summary>
    /// These fields are shared by every RefreshRemotePresenceAsync call: each call cancels the
    /// previous token and takes a new version, so only the newest check may write results.
    /// </summary>
    private CancellationTokenSource? _presenceCts;
    private int _presenceVersion;

    /// <summary>
    /// Arguments are the remote Desk ID, the alias (null from Connect), and the password typed in
    /// the remote password box.
    /// </summary>
    public event Action<string, string?, string>? ConnectRequested;

    public HomeViewModel()
    {
        // Refresh runs synchronously first so the bindings have values before the discarded
        // background tasks begin.
        Refresh();
        _ = RefreshPublicIpAsync();
        _ = PollInternetStatusAsync();
        _ = PollRemotePresenceLoopAsync();
    }

    private void RefreshStatusOnly()
    {
        var svc = AppServices.Instance;
        DeskIdDisplay = svc.Id.DisplayId;
        PasswordVisible = svc.Settings.Settings.UnattendedPassword;
        // The mask has at least four dots and hides the real length of short passwords. For
        // example, "abc" gives 4 dots, a 10-character password gives 10, and an empty one gives 4.
        PasswordMasked = new string('•', Math.Max(4, PasswordVisible.Length));
        RequireAccept = svc.Settings.Settings.RequireAccept;
        AllowUnattendedAccess = svc.Settings.Settings.AllowUnattendedAccess;
        LocalIp = svc.Runtime.LocalIpAddress;

        // A BoundPort of 0 or less means the host has not bound yet, so the configured ListenPort
        // is shown instead.
        var port = svc.Runtime.Host.BoundPort > 0
            ? svc.Runtime.Host.BoundPort
            : svc.Settings.Settings.ListenPort;
        // The router's external IP from UPnP is preferred over the address from the public IP
        // lookup.
        var wanIp = !string.IsNullOrWhiteSpace(svc.Runtime.Upnp.RouterExternalIp)
            ? svc.Runtime.Upnp.RouterExternalIp
            : PublicIp;
        ListenEndpoint = $"{LocalIp}:{port}";
        InternetEndpoint = string.IsNullOrWhiteSpace(wanIp)
            || wanIp is "…" or "(unavailable)"
            ? $"?:{port}"
            : $"{wanIp}:{port}";
        HostStatus = svc.Runtime.Host.IsListening
            ? svc.Runtime.Host.RelayOnline
                ? $"Ready — LAN {ListenEndpoint} · NS relay online"
                : $"Ready — LAN {ListenEndpoint} · {svc.Runtime.Host.RelayStatus}"
            : $"Not listening (port {port})";

        // The sources are checked in priority order. If none has text, InternetStatus keeps its
        // previous value, which starts as "Checking internet…".
        if (svc.Runtime.Host.RelayOnline)
        {
            InternetStatus = "Internet OK via NS relay (Desk ID works) — UPnP not required";
        }
        else if (!string.IsNullOrWhiteSpace(svc.Runtime.Host.RelayStatus))
        {
            InternetStatus = svc.Runtime.Host.RelayStatus;
        }
        else if (!string.IsNullOrWhiteSpace(svc.Runtime.InternetStatus))
        {
            InternetStatus = svc.Runtime.InternetStatus;
        }
    }

    public void Refresh()
    {
        // Only here, not on each status poll, so an alias being typed is not put back.
        Alias = AppServices.Instance.Settings.Settings.Alias;
        RefreshStatusOnly();
        RebuildRecent(AppServices.Instance);
    }

    private void RebuildRecent(AppServices svc)
    {
        // Sessions are grouped by their digits only, so formatted and unformatted forms of one ID
        // merge. Keys shorter than 6 digits, including those from null IDs, are dropped.
        var items = svc.Sessions.Sessions
            .GroupBy(s => Digits(s.RemoteDeskId))
            .Where(g => g.Key.Length >= 6)
            .Select(g =>
            {
                var latest = g.OrderByDescending(x => x.StartedAt).First();
                // Presence flags are carried over from the current list so badges don't reset
                // before the next check. A desk new to the list starts not online and offline.
                var currentlyOnline = Recent.FirstOrDefault(r => r.DeskId == g.Key)?.IsOnline ?? false;
                var currentlyOffline = Recent.FirstOrDefault(r => r.DeskId == g.Key)?.IsOffline ?? true;
                return new RecentDeskItem
                {
                    DeskId = g.Key,
                    DisplayId = IdService.FormatDisplay(g.Key),
                    Alias = string.IsNullOrWhiteSpace(latest.Alias)
                        ? IdService.FormatDisplay(g.Key)
                        : latest.Alias!,
                    LastAt = latest.StartedAt,
                    History = g.OrderByDescending(x => x.StartedAt).ToList(),
                    IsOnline = currentlyOnline,
                    IsOffline = currentlyOffline
                };
            })
            .OrderByDescending(x => x.LastAt)
            .Take(12)
            .ToList();

        // Replacing the whole collection notifies the Recent binding. The presence check is
        // started without waiting so this method stays synchronous.
        Recent = new ObservableCollection<RecentDeskItem>(items);
        _ = RefreshRecentPresenceAsync();
    }

    /// <summary>
    /// For example, "12-34 56" becomes "123456", and null becomes "".
    /// </summary>
    private static string Digits(string? s) =>
        new((s ?? "").Where(char.IsDigit).ToArray());

    private async Task PollInternetStatusAsync()
    {
        while (true)
        {
            // The poll runs every 3 s while the relay is online and every 1 s otherwise. If
            // Application.Current is null, as during shutdown, the update is skipped and the loop
            // goes on.
            await Task.Delay(AppServices.Instance.Runtime.Host.RelayOnline ? 3000 : 1000);
            Application.Current?.Dispatcher.Invoke(RefreshStatusOnly);
        }
    }

    private async Task RefreshPublicIpAsync()
    {
        try
        {
            PublicIp = "…";
            var ip = await NetworkHelper.GetPublicIpAsync();
            // A blank result is treated the same as a thrown exception.
            PublicIp = string.IsNullOrWhiteSpace(ip) ? "(unavailable)" : ip;
        }
        catch
        {
            PublicIp = "(unavailable)";
        }
        // A full Refresh runs afterwards so InternetEndpoint is rebuilt with the new PublicIp.
        Application.Current?.Dispatcher.Invoke(Refresh);
    }

    [RelayCommand]
    private void CopyId()
    {
        // This copies the raw DeskId, not the formatted DisplayId.
        Clipboard.SetText(AppServices.Instance.Id.DeskId);
    }

    [RelayCommand]
    private void CopyIp()
    {
        Clipboard.SetText(ListenEndpoint);
    }

    [RelayCommand]
    private void CopyInternet()
    {
        Clipboard.SetText(AppServices.Instance.Id.DeskId);
        // The status text passes through RelayEndpoints.HideInfrastructure before it is shown.
        NsDialog.Show(
            "Copied your Desk ID.\n\nFor internet connect, the other PC uses this Desk ID (NS relay).\nKeep this PC on Ready.\n\nStatus: " + RelayEndpoints.HideInfrastructure(InternetStatus),
            "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    [RelayCommand]
    private void TogglePassword() => ShowPassword = !ShowPassword;

    [RelayCommand]
    private void CopyPassword()
    {
        var pwd = AppServices.Instance.Settings.Settings.UnattendedPassword;
        // A whitespace-only password counts as unset.
        if (string.IsNullOrWhiteSpace(pwd))
        {
            NsDialog.Show("No password set yet.", "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Clipboard.SetText(pwd);
    }

    [RelayCommand]
    private void ChangePassword()
    {
        var dlg = new RenvoNex.Views.Dialogs.ChangePasswordDialog(
            AppServices.Instance.Settings.Settings.UnattendedPassword)
        {
            Owner = Application.Current.MainWindow
        };
        if (dlg.ShowDialog() == true)
        {
            AppServices.Instance.Settings.Settings.UnattendedPassword = dlg.NewPassword;
            // The password is saved before registration. Any exception from EnsureRegistered is
            // swallowed, so the local change stays saved even when registration throws.
            AppServices.Instance.Settings.Save();
            try
            {
                MachineRegistrationService.EnsureRegistered(
                    AppServices.Instance.Id.DeskId, dlg.NewPassword);
            }
            catch { }
            Refresh();
        }
    }

    private async Task PollRemotePresenceLoopAsync()
    {
        while (true)
        {
            // The delay comes first, so the first presence check runs about 8 s after
            // construction. The remote box is checked only when it has text, and recent desks are
            // checked on every pass.
            await Task.Delay(8000);
            if (!string.IsNullOrWhiteSpace(RemoteId))
                await RefreshRemotePresenceAsync();

            await RefreshRecentPresenceAsync();
        }
    }

    private async Task RefreshRecentPresenceAsync()
    {
        // An empty list skips the network call.
        if (Recent.Count == 0)
            return;

        try
        {
            var waiting = await DeskPresenceService.GetWaitingHostsAsync();
            // Flags are written on the UI thread. If an exception occurs, the catch leaves every
            // flag at its previous value.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                foreach (var r in Recent)
                {
                    var online = waiting.Contains(r.DeskId);
                    r.IsOnline = online;
                    r.IsOffline = !online;
                }
            });
        }
        catch { }
    }

    private async Task RefreshRemotePresenceAsync()
    {
        // For example, call A takes version 1, then call B takes version 2 and cancels A's token.
        // If A's CheckAsync still returns, 1 != 2, so A writes nothing.
        var version = Interlocked.Increment(ref _presenceVersion);
        _presenceCts?.Cancel();
        _presenceCts = new CancellationTokenSource();
        var ct = _presenceCts.Token;
        var input = RemoteId?.Trim() ?? "";

        // The length is counted after trimming, and all characters count, not only digits.
        if (input.Length < 6)
        {
            RemotePresenceVisible = false;
            RemotePresenceLabel = string.Empty;
            IsRemoteOnline = false;
            IsRemoteOffline = false;
            return;
        }

        RemotePresenceVisible = true;
        RemotePresenceLabel = "Checking…";
        IsRemoteOnline = false;
        IsRemoteOffline = false;

        try
        {
            // This delay debounces typing: each keystroke starts a new call through
            // OnRemoteIdChanged, which cancels the pending delay of the previous call.
            await Task.Delay(350, ct);
            var (presence, label) = await DeskPresenceService.CheckAsync(input, ct);
            if (version != _presenceVersion)
                return;

            RemotePresenceLabel = label;
            IsRemoteOnline = presence == DeskPresenceService.Presence.Online;
            IsRemoteOffline = presence == DeskPresenceService.Presence.Offline;
            // A blank label from the service hides the badge even when the check succeeded.
            RemotePresenceVisible = !string.IsNullOrWhiteSpace(label);
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (version != _presenceVersion)
                return;
            RemotePresenceLabel = "Status unavailable";
            IsRemoteOnline = false;
            IsRemoteOffline = false;
        }
    }

    partial void OnRequireAcceptChanged(bool value)
    {
        var s = AppServices.Instance.Settings.Settings;
        // Prevents a redundant save when the property is set to the value already stored in
        // settings.
        if (s.RequireAccept == value)
            return;
        s.RequireAccept = value;
        AppServices.Instance.Settings.Save();
    }

    partial void OnAllowUnattendedAccessChanged(bool value)
    {
        var s = AppServices.Instance.Settings.Settings;
        if (s.AllowUnattendedAccess == value)
            return;
        s.AllowUnattendedAccess = value;
        AppServices.Instance.Settings.Save();
    }

    partial void OnRemoteIdChanged(string value)
    {
        // This also fires when ConnectRecent sets RemoteId in code.
        _ = RefreshRemotePresenceAsync();
    }

    [RelayCommand]
    private async Task Connect()
    {
        if (string.IsNullOrWhiteSpace(RemoteId))
        {
            NsDialog.Show("Enter a remote Desk ID.", "NS Remote Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Awaiting the check makes IsRemoteOffline reflect the current ID, after the 350 ms
        // debounce. A failed or non-offline result leaves IsRemoteOffline false, so the connect
        // goes ahead without the warning.
        await RefreshRemotePresenceAsync();
        if (IsRemoteOffline)
        {
            var go = NsDialog.Show(
                "Remote PC is Offline.\n\nNS Remote Desktop is not running on that PC, or the PC is off / has no internet.\n\nAsk them to open NS Remote Desktop and keep Home on Ready.\n\nTry to connect anyway?",
                "Client Offline",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (go != MessageBoxResult.Yes)
                return;
        }

        ConnectRequested?.Invoke(RemoteId, null, RemotePassword);
    }

    [RelayCommand]
    private async Task ConnectRecent(RecentDeskItem? desk)
    {
        if (desk == null)
            return;

        // Setting RemoteId starts a fresh check for the input box. The offline prompt below uses
        // the desk's flags from the last recent poll.
        RemoteId = desk.DeskId;
        if (desk.IsOffline)
        {
            var go = NsDialog.Show(
                desk.Alias + " is Offline (not on NS relay).\n\nNS Remote Desktop is not running on that PC, or it is not Ready.\n\nTry to connect anyway?",
                "Client Offline",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (go != MessageBoxResult.Yes)
                return;
        }

        ConnectRequested?.Invoke(desk.DeskId, desk.Alias, RemotePassword);
    }

    [RelayCommand]
    private void ShowRecentHistory(RecentDeskItem? desk)
    {
        if (desk == null)
            return;
        new RenvoNex.Views.Dialogs.DeskHistoryDialog(desk)
        {
            Owner = Application.Current?.MainWindow
        }.ShowDialog();
    }

    [RelayCommand]
    private void RemoveRecent(RecentDeskItem? desk)
    {
        if (desk == null)
            return;
        var store = AppServices.Instance.Sessions;
        // Removes every session grouped under this desk at the last rebuild. The following Refresh
        // rebuilds the list, so the desk drops out.
        foreach (var entry in desk.History.ToList())
            store.Remove(entry);
        Refresh();
    }

    [RelayCommand]
    private void SaveAlias()
    {
        // Alias is written to settings only here. Refresh and RefreshPublicIpAsync reload it from
        // settings.
        AppServices.Instance.Settings.Settings.Alias = Alias;
        AppServices.Instance.Settings.Save();
    }
}
