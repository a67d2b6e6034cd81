/*
 * Finds the game folder by testing candidate folders for "Big Ambitions.exe" in priority order.
 * The saved path wins if it holds the executable. Otherwise Candidates yields, in order: the
 * launcher folder and up to three parents, then install locations from uninstall registry entries
 * whose display name contains "Big Ambitions", then the Steam folder and each library path in
 * libraryfolders.vdf. Because Candidates is a lazy iterator, Find stops reading the registry and
 * Steam files at the first folder that matches.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Где лежит игра: запомненный путь, рядом с лаунчером, реестр установщика,
/// Steam. Без Steam-логина — только установленные файлы.
/// </summary>
public static class GameLocator
{
    private const string Exe = "Big Ambitions.exe";

    public static bool IsValid(string? dir)
        => !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, Exe));

    // Точки: запомненная, рядом с лаунчером и вверх по нему,
    // реестр установщика и Steam.
    public static string? Find(string? saved)
    {
        if (IsValid(saved)) return saved;

        foreach (var dir in Candidates())
            if (IsValid(dir)) return dir;
        return null;
    }

    private static IEnumerable<string> Candidates()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Yields the base folder plus at most three parents; the loop stops early at the drive
        // root, where Parent is null.
        for (int i = 0; i < 4 && dir != null; i++, dir = dir.Parent!)
            yield return dir.FullName;

        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            foreach (var sub in new[] {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                // Paths are gathered into a list and yielded after the try, because C# does not
                // allow yield inside a try that has a catch.
                var locations = new List<string>();
                try
                {
                    using var uninstall = root.OpenSubKey(sub);
                    // Skips only this root and subkey pair; the other registry roots are still
                    // searched.
                    if (uninstall == null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using var app = uninstall.OpenSubKey(name);
                        var display = app?.GetValue("DisplayName") as string;
                        if (display == null || display.IndexOf("Big Ambitions", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var loc = app!.GetValue("InstallLocation") as string;
                        // Trailing backslashes and quote marks are stripped before the path is
                        // combined with the executable name.
                        if (!string.IsNullOrEmpty(loc)) locations.Add(loc.TrimEnd('\\', '"'));
                    }
                }
                catch { }
                foreach (var loc in locations) yield return loc;
            }

        string? steam = null;
        try { steam = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string; }
        catch { }
        if (steam != null)
        {
            var steamDirs = new List<string> { steam };
            try
            {
                var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                if (File.Exists(vdf))
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        steamDirs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            }
            catch { }
            foreach (var d in steamDirs)
                yield return Path.Combine(d, "steamapps", "common", "Big Ambitions");
        }
    }

    /// <summary>
    /// The process name is given without the .exe extension, as GetProcessesByName expects.
    /// </summary>
    public static bool GameRunning() => Process.GetProcessesByName("Big Ambitions").Length > 0;
}
