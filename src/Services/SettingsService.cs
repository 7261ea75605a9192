using System.IO;
using System.Text.Json;
using ScreenLock.Models;

namespace ScreenLock.Services;

/// <summary>
/// Loads and saves AppSettings as JSON in %APPDATA%\ScreenLock\settings.json.
/// </summary>
public class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;

    /// <summary>
    /// The path is for tests; the app keeps the default place.
    /// </summary>
    public SettingsService(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ScreenLock", "settings.json");
    }

    public AppSettings Load()
    {
        // A missing or unreadable file starts the app as a fresh install.
        try
        {
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
