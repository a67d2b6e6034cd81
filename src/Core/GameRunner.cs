/*
 * Starts "Big Ambitions.exe" from the game folder with the given arguments. It adds a windowed
 * flag when asked and appends the token that follows --game-args on the launcher's own command
 * line.
 */
using System.Diagnostics;
using System.IO;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Запуск игры с нужными аргументами.
/// </summary>
public static class GameRunner
{
    public static void Start(string gameDir, string args, bool windowed)
    {
        if (windowed) args += " -screen-fullscreen 0";

        // Лишние аргументы игры можно передать лаунчеру через --game-args.
        var own = Environment.GetCommandLineArgs();
        int at = Array.IndexOf(own, "--game-args");
        // Only the single token after --game-args is appended, so several game arguments must
        // reach the launcher as one quoted argument.
        if (at >= 0 && at + 1 < own.Length) args = args + " " + own[at + 1];

        var p = new ProcessStartInfo(Path.Combine(gameDir, "Big Ambitions.exe"), args)
        {
            WorkingDirectory = gameDir,
            UseShellExecute = true,
        };
        Process.Start(p);
    }

    /// <summary>
    /// Значение в кавычках для аргументов игры; кавычки внутри убираются.
    /// </summary>
    public static string Quote(string s) => "\"" + (s ?? "").Replace("\"", "") + "\"";
}
