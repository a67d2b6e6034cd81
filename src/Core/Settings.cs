using System.IO;
using System.Text.Json;

namespace BigAmbitionsOnline.Core;

/// <summary>Сервер из списка игрока.</summary>
public class SavedServer
{
    public string address { get; set; } = "";
    public string? name { get; set; }
    public string? password { get; set; }
}

/// <summary>
/// Настройки лаунчера в settings.json: серверы, папка игры, ник, оконный режим.
/// </summary>
public class Settings
{
    public List<SavedServer> servers { get; set; } = new();
    public string? gameDir { get; set; }
    public string? nick { get; set; }
    public bool windowed { get; set; }

    private static string FilePath => Path.Combine(Paths.LauncherData, "settings.json");

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.LauncherData);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
        }
        catch { }
    }
}
