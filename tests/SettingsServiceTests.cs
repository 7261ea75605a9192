/*
 * Saves AppSettings through SettingsService and loads them back in a temporary folder made per
 * test, and checks that a missing or truncated file loads the defaults.
 */
using ScreenLock.Models;
using ScreenLock.Services;

namespace ScreenLock.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID per test instance keeps tests from sharing a file; Dispose deletes the folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "screenlock-" + Guid.NewGuid());
    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose()
    {
        // The missing-file case never creates the folder.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var (hash, salt) = PinHasher.Hash("2468");
        // Every field differs from its default, so a property that fails to save and load back
        // would show up as a mismatch.
        var saved = new AppSettings
        {
            PinHash = hash,
            PinSalt = salt,
            MessageText = "Back soon",
            LockImagePath = "/tmp/lock.png",
            LockAllScreens = false,
            Hotkey = "Ctrl+Shift+K",
            StartWithWindows = true,
            MasterCode = "OPEN",
            Osc = new OscSettings { Enabled = true, ListenPort = 9100, LockAddress = "/a", UnlockAddress = "/b", AllowRemoteUnlock = true },
        };

        // Save creates the missing folder.
        new SettingsService(SettingsPath).Save(saved);
        var loaded = new SettingsService(SettingsPath).Load();

        Assert.Equal(
            (saved.PinHash, saved.PinSalt, saved.MessageText, saved.LockImagePath, saved.LockAllScreens, saved.Hotkey, saved.StartWithWindows, saved.MasterCode),
            (loaded.PinHash, loaded.PinSalt, loaded.MessageText, loaded.LockImagePath, loaded.LockAllScreens, loaded.Hotkey, loaded.StartWithWindows, loaded.MasterCode));
        Assert.Equal(
            (true, 9100, "/a", "/b", true),
            (loaded.Osc.Enabled, loaded.Osc.ListenPort, loaded.Osc.LockAddress, loaded.Osc.UnlockAddress, loaded.Osc.AllowRemoteUnlock));
        // Verifying the PIN shows that the Base64 hash and salt came back unchanged.
        Assert.True(PinHasher.Verify("2468", loaded.PinHash, loaded.PinSalt));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"PinHash\": ")]
    public void MissingOrCorruptFileLoadsDefaults(string? content)
    {
        if (content != null)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(SettingsPath, content);
        }

        var loaded = new SettingsService(SettingsPath).Load();

        var defaults = new AppSettings();
        // A null hash leaves CanLock false until a PIN is set.
        Assert.Null(loaded.PinHash);
        Assert.Equal((defaults.Hotkey, defaults.LockAllScreens, defaults.Osc.ListenPort), (loaded.Hotkey, loaded.LockAllScreens, loaded.Osc.ListenPort));
    }
}
