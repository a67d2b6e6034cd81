using System.IO;
using System.Runtime.CompilerServices;
using BigAmbitionsOnline.Core;

namespace BigAmbitionsOnline.Tests;

internal static class TempData
{
    /// <summary>LauncherData follows LocalApplicationData, which follows XDG_DATA_HOME: the tests keep their files in a temporary folder.</summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("bao-tests").FullName);
}

public class LauncherTests
{
    [Fact]
    public void BundledChangelogGivesTheVersionAndItsEntries()
    {
        var entries = Changelog.Parse(Changelog.Bundled);
        Assert.NotEmpty(entries);
        Assert.NotEqual("?", ModInstaller.BundledVersion);
        Assert.Equal(entries[0].Version, ModInstaller.BundledVersion);
        Assert.StartsWith("Версия " + entries[0].Version + " — ", entries[0].Header);
        Assert.NotEmpty(entries[0].Items);
    }

    [Fact]
    public void ChangelogTakesHeadersAndItemsOnly()
    {
        var e = Changelog.Parse("# Журнал\n- до первой версии\n## 1.3.10 — загадочное название\r\n- пункт один\n- пункт два\nтекст\n## 1.3.9\n- старое");
        Assert.Equal(new[] { "1.3.10", "1.3.9" }, e.Select(x => x.Version));
        Assert.Equal("Версия 1.3.10 — загадочное название", e[0].Header);
        Assert.Equal(new[] { "пункт один", "пункт два" }, e[0].Items);
        Assert.Equal("Версия 1.3.9", e[1].Header);
        Assert.Equal("?", Changelog.LatestVersion(""));
    }

    [Fact]
    public void AccountKeysAreKeptPerNickAndServerAndTriedInOrder()
    {
        AccountKeys.Set("Ivan", "Keys.example", "k-ivan");
        AccountKeys.Set("petr", "keys.example:27420", "k-petr");
        AccountKeys.Set("ivan", "other.example:1234", "k-other");
        Assert.Equal("k-ivan", AccountKeys.Get(" IVAN ", "keys.example:27420"));
        Assert.Null(AccountKeys.Get("ivan", "keys.example:1"));
        var c = AccountKeys.Candidates("ivan", "keys.example", new[] { "k-extra", "k-ivan" });
        Assert.Equal(new[] { "k-ivan", "k-petr", "k-extra" }, c.Take(3));
        Assert.Contains("k-other", c);
        Assert.Equal(c.Count, c.Distinct().Count());
        Assert.Contains("k-ivan", File.ReadAllText(Path.Combine(Paths.LauncherData, "accounts.json")));
    }

    [Theory]
    [InlineData("example.org", true, "example.org", ServerQuery.DefaultPort)]
    [InlineData(" 127.0.0.1:28000 ", true, "127.0.0.1", 28000)]
    [InlineData("::1", true, "::1", ServerQuery.DefaultPort)]
    [InlineData("example.org:0", false, null, 0)]
    [InlineData("example.org:65536", false, null, 65536)]
    [InlineData("example.org:port", false, null, 0)]
    [InlineData(" ", false, null, ServerQuery.DefaultPort)]
    public void AddressesAreParsedWithTheDefaultPort(string address, bool ok, string? host, int port)
    {
        Assert.Equal(ok, ServerQuery.TryParse(address, out var h, out var p));
        Assert.Equal(host, h);
        Assert.Equal(port, p);
    }

    [Fact]
    public void SettingsKeepSavedServersAndChoices()
    {
        var s = Settings.Load();
        s.servers.Add(new SavedServer { address = "example.org:28000", name = "Сессия", password = "pw" });
        s.nick = "Ivan"; s.windowed = true;
        s.Save();
        var r = Settings.Load();
        Assert.Equal(("example.org:28000", "Сессия", "pw"), (r.servers[^1].address, r.servers[^1].name, r.servers[^1].password));
        Assert.Equal(("Ivan", true), (r.nick, r.windowed));
    }
}
