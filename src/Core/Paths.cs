using System.IO;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Папки лаунчера и игры: данные лаунчера в LocalApplicationData,
/// мод — в плагинах BepInEx в папке игры.
/// </summary>
public static class Paths
{
    public static string LauncherData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BigAmbitionsOnline");
    public static string? GameDir { get; set; }
    public static string ModFolder => Path.Combine(GameDir ?? "", "BepInEx", "plugins");
    public static string ModDll => Path.Combine(ModFolder, "BATogether.dll");
}
