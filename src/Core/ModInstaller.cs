/*
 * Holds the mod DLL embedded in the launcher and writes it into the game's mod folder. It also
 * reports lowercase hex SHA-256 hashes for the installed file and for any byte array.
 * BundledVersion comes from the bundled changelog, not from the DLL itself.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Мод в папке игры: то что зашито в сборку лаунчера.
/// </summary>
public static class ModInstaller
{
    public static byte[]? Bundled
    {
        get
        {
            using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream("BATogether.dll");
            if (res == null) return null;
            using var ms = new MemoryStream();
            res.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public static string? InstalledHash => File.Exists(Paths.ModDll) ? Hash(File.ReadAllBytes(Paths.ModDll)) : null;
    public static bool Installed => File.Exists(Paths.ModDll);
    /// <summary>
    /// Null hashes to an empty string instead of throwing; InstalledHash returns null when no file
    /// is installed.
    /// </summary>
    public static string Hash(byte[]? b) => b == null ? "" : Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();

    /// <summary>
    /// Версия сборки, которую лаунчер носит с собой: из её же журнала.
    /// </summary>
    public static string BundledVersion => Changelog.LatestVersion(Changelog.Bundled);

    public static void Install(byte[] dll)
    {
        // Installing is refused while a game process is running, and an exception is thrown
        // instead.
        if (GameLocator.GameRunning())
            throw new Exception("Закройте игру — мод обновляется, пока она выключена.");
        Directory.CreateDirectory(Paths.ModFolder);
        // The bytes go to a ".new" file first and then replace the DLL with one overwriting move,
        // so an interrupted write leaves the previous DLL in place.
        var tmp = Paths.ModDll + ".new";
        File.WriteAllBytes(tmp, dll);
        File.Move(tmp, Paths.ModDll, true);
    }
}
