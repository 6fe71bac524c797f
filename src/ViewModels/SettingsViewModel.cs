/*
 * Backs a settings screen: it shows the shared AppSettings from the store, tracks the selected
 * section and saves or resets the values. Save writes locally first, then tries to register the
 * machine id with the unattended password; if that throws, the local save stays and only the
 * status message differs. Reset keeps the alias and unattended password, takes every other value
 * from AppSettings defaults and saves at once, without registering.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvoNex.Models;
using RenvoNex.Services;

namespace RenvoNex.ViewModels;

public partial class SettingsViewModel : ObservableObject {
    [ObservableProperty]
    private string _selectedSection = "General";

    [ObservableProperty]
    private AppSettings _settings = new();

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public string[] Languages { get; } = ["English", "Urdu", "Arabic", "German", "French", "Spanish"];
    public string[] PermissionProfiles { get; } = ["Full Access", "View Only", "Custom"];
    public string[] Qualities { get; } = StreamQualityOptions.All;
    public string[] ViewModes { get; } = ["Original", "Best fit", "Stretch"];
    public string[] AudioQualities { get; } = ["Low", "Medium", "High"];
    public string[] ConnectionModes { get; } = ["Automatic", "Prefer Direct", "Prefer Relay"];
    public string[] RecordingFormats { get; } = ["MP4", "AVI", "MKV"];
    public int[] FrameRates { get; } = [10, 15, 20, 24, 30, 60];

    public SettingsViewModel() {
        RefreshFromStore();
    }

    public void RefreshFromStore() {
        Settings = AppServices.Instance.Settings.Settings;
        // Raised explicitly because the generated setter may skip notification when the assigned
        // value equals the current one, as on a repeated refresh.
        OnPropertyChanged(nameof(Settings));
        StatusMessage = string.Empty;
    }

    [RelayCommand]
    private void SelectSection(string section) => SelectedSection = section;

    [RelayCommand]
    private void Save() {
        // The edited settings are put back into the store before writing, so the file reflects
        // what the form shows.
        AppServices.Instance.Settings.Settings = Settings;
        AppServices.Instance.Settings.Save();
        // Any exception from registration is caught here; the early return keeps the success
        // message from replacing the warning.
        try {
            MachineRegistrationService.EnsureRegistered(
                AppServices.Instance.Id.DeskId,
                Settings.UnattendedPassword);
        } catch {
            StatusMessage = "Settings saved on this PC. Password was not synced to the license server.";
            return;
        }
        StatusMessage = "Settings saved.";
    }

    [RelayCommand]
    private void ResetDefaults() {
        // Alias and unattended password are read from the store before it is overwritten, so they
        // survive the reset.
        Settings = new AppSettings {
            Alias = AppServices.Instance.Settings.Settings.Alias,
            UnattendedPassword = AppServices.Instance.Settings.Settings.UnattendedPassword
        };
        AppServices.Instance.Settings.Settings = Settings;
        AppServices.Instance.Settings.Save();
        StatusMessage = "Defaults restored.";
        // Notifies again so bindings refresh even if the new defaults compare equal to the
        // previous settings.
        OnPropertyChanged(nameof(Settings));
    }
}
