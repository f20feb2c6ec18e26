using System.Text.Json;

namespace RuneterraVault.Core.Services;

/// <summary>用户设置（settings.json）。</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "Dark";
    public string ServerBaseUrl { get; set; } = "http://localhost:5080";
    public string HolosUsername { get; set; } = "";
    public string HolosDisplayName { get; set; } = "";
    public string HolosAccessToken { get; set; } = "";
    public string DefaultGameDataPath { get; set; } = "";
    public string LastExportDirectory { get; set; } = "";
    public string WhisperModel { get; set; } = "small";
    public string WhisperDevice { get; set; } = "auto";
    public string PythonExecutable { get; set; } = "";
    public string VgmstreamPath { get; set; } = "";
    public string VgmstreamDownloadUrl { get; set; } = "https://github.com/vgmstream/vgmstream/releases/latest/download/vgmstream-win64.zip";
}

/// <summary>设置与本地数据目录（默认 %AppData%/RuneterraVault）。</summary>
public sealed class AppSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _root;

    public AppSettingsStore(string? rootDirectory = null)
    {
        _root = rootDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RuneterraVault");
        Current = Load(SettingsPath);
    }

    public AppSettings Current { get; }
    public string HashDirectory => Path.Combine(_root, "hashes");
    public string CacheDirectory => Path.Combine(_root, "cache");
    public string ToolsDirectory => Path.Combine(_root, "tools");
    private string SettingsPath => Path.Combine(_root, "settings.json");

    public void Save()
    {
        Directory.CreateDirectory(_root);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Current, JsonOptions));
    }

    private static AppSettings Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings() : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }
}
