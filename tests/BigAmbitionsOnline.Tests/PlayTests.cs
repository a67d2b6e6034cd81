using System.IO;
using BigAmbitionsOnline.Core;

namespace BigAmbitionsOnline.Tests;

public class PlayTests
{
    /// <summary>Папка игры со стенд-ином исполняемого файла игры.</summary>
    private static string GameCopy()
    {
        var dir = Directory.CreateTempSubdirectory("bao-game").FullName;
        var stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/game/Big Ambitions.exe"));
        File.Copy(stub, Path.Combine(dir, "Big Ambitions.exe"));
        return dir;
    }

    [Fact]
    public void SavedGameFolderIsFoundAndTheModGoesIntoIt()
    {
        var dir = GameCopy();
        Assert.Equal(dir, GameLocator.Find(dir));
        Assert.False(GameLocator.IsValid(Path.GetTempPath()));

        Paths.GameDir = dir;
        Assert.Null(ModInstaller.InstalledHash);
        ModInstaller.Install(new byte[] { 1, 2, 3 });
        var mod = File.ReadAllBytes(typeof(PlayTests).Assembly.Location);
        ModInstaller.Install(mod);
        Assert.Equal(Path.Combine(dir, "BepInEx", "plugins", "BATogether.dll"), Paths.ModDll);
        Assert.Equal(ModInstaller.Hash(mod), ModInstaller.InstalledHash);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GameGetsTheLauncherArguments(bool windowed)
    {
        var dir = GameCopy();
        var args = "-mp-connect " + GameRunner.Quote("127.0.0.1:27420") + " -mp-nick " + GameRunner.Quote("Ivan \"Big\" Petrov") + " -mp-new";
        GameRunner.Start(dir, args, windowed);
        var launch = Path.Combine(dir, "launch.txt");
        for (int i = 0; i < 100 && !File.Exists(launch); i++) await Task.Delay(50);
        var expected = new List<string> { "-mp-connect", "127.0.0.1:27420", "-mp-nick", "Ivan Big Petrov", "-mp-new" };
        if (windowed) expected.AddRange(new[] { "-screen-fullscreen", "0" });
        Assert.Equal(expected, File.ReadAllLines(launch));
    }
}
