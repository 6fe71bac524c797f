/*
 * Tests the file-backed stores under AppPaths. Each test deletes its own file first to exercise
 * first-run creation, then builds a second store to prove the saved data reloads. Settings, the
 * desk ID and session history are covered.
 */
using System.Text.RegularExpressions;
using RenvoNex.Services;

namespace RenvoNex.Tests;

public class StoresTests
{
    [Fact]
    public void Settings_FirstRunGeneratesAndSavesPassword_ExistingFileNormalisesLegacyQuality()
    {
        AppPaths.Ensure();
        File.Delete(AppPaths.SettingsFile);

        var first = new SettingsStore();
        var password = first.Settings.UnattendedPassword;
        // A fresh store makes an 8-character password, leaves unattended access off and writes the
        // file at once.
        Assert.Equal(8, password.Length);
        Assert.False(PasswordGenerator.IsWeakOrEmpty(password));
        Assert.False(first.Settings.AllowUnattendedAccess);
        Assert.True(File.Exists(AppPaths.SettingsFile));
        Assert.Equal(password, new SettingsStore().Settings.UnattendedPassword);

        File.WriteAllText(AppPaths.SettingsFile,
            """{ "AllowUnattendedAccess": false, "UnattendedPassword": "kept-pass", "Quality": "Ultra" }""");
        var legacy = new SettingsStore().Settings;
        Assert.Equal("Original", legacy.Quality);
        Assert.False(legacy.AllowUnattendedAccess);
        Assert.Equal("kept-pass", legacy.UnattendedPassword);
    }

    [Fact]
    public void DeskId_IsKeptAcrossRestarts()
    {
        AppPaths.Ensure();
        File.Delete(AppPaths.IdFile);

        var id = new IdService().DeskId;
        // Nine digits, the first never zero.
        Assert.Matches(new Regex(@"^[1-9]\d{8}$"), id);
        var again = new IdService();
        Assert.Equal(id, again.DeskId);
        // DisplayId groups the ID as three, three and three digits.
        Assert.Equal($"{id[..3]} {id[3..6]} {id[6..]}", again.DisplayId);
    }

    [Fact]
    public void SessionHistory_NewestFirst_EndSurvivesReload()
    {
        AppPaths.Ensure();
        File.Delete(AppPaths.SessionsFile);

        var store = new SessionHistoryStore();
        var older = store.Start("111222333", "", incoming: false);
        // The pause gives the two starts different timestamps, so their order is fixed.
        Thread.Sleep(5);
        store.Start("444555666", "Bob", incoming: true);
        Assert.Equal("444555666", store.Sessions[0].RemoteDeskId);
        Assert.Null(older.EndedAt);
        store.End(older);
        Assert.NotNull(older.EndedAt);

        var reloaded = new SessionHistoryStore().Sessions;
        Assert.Equal(["444555666", "111222333"], reloaded.Select(s => s.RemoteDeskId));
        // An empty alias is saved as the desk ID.
        Assert.Equal("111222333", reloaded[1].Alias);
        // The end time set by End survives a reload, while the session that was never ended still
        // reads null.
        Assert.Equal(older.EndedAt, reloaded[1].EndedAt);
        Assert.Null(reloaded[0].EndedAt);
    }
}
