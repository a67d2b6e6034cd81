using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using BigAmbitionsOnline.Core;
using BigAmbitionsOnline.Stubs;

namespace BigAmbitionsOnline.Tests;

/// <summary>Один стенд-ин сервера на весь прогон, в процессе тестов, на свободном порту.</summary>
internal static class Stand
{
    internal static readonly GameServer Server = Start();
    internal static string Address => "127.0.0.1:" + Server.Port;
    internal const string Session = "Нью-Йорк на районе";

    private static GameServer Start()
    {
        var s = new GameServer(World.Load(Path.Combine(AppContext.BaseDirectory, "world.json")), File.ReadAllBytes(typeof(GameServer).Assembly.Location));
        s.Start(0);
        return s;
    }

    /// <summary>Адрес порта, который только что освободили: там никто не слушает.</summary>
    internal static string ClosedAddress()
    {
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        return "127.0.0.1:" + port;
    }
}

public class ServerTests
{
    private static string AnnaHash => ServerQuery.AccountHash("Anna", "anna-key-1");

    [Fact]
    public async Task StatusComesFromTheServerOrSaysWhyNot()
    {
        var (info, ping, error) = await ServerQuery.InfoAsync(Stand.Address);
        Assert.Null(error);
        Assert.True(ping >= 0);
        Assert.Equal((Stand.Session, 2, 8), (info.sessionName, info.players, info.maxPlayers));

        Assert.Equal((null, -1, "сервер выключен"), await ServerQuery.InfoAsync(Stand.ClosedAddress()));
        Assert.Equal("неверный адрес", (await ServerQuery.InfoAsync("127.0.0.1:0")).error);
    }

    [Fact]
    public async Task LanScanFindsTheServerWithItsPort()
    {
        _ = Stand.Server;
        var found = Assert.Single(await LanScanner.ScanAsync(), f => f.Address == Stand.Address);
        Assert.Equal((Stand.Session, "Host", 2, 42), (found.SessionName, found.HostNick, found.Players, found.Day));
    }

    [Fact]
    public async Task RegisterWithTheMailedCodeThenLogInByMail()
    {
        var hash = ServerQuery.PassPrehash("newbie-pass");
        var step = await ServerQuery.AuthAsync(Stand.Address, new { req = "register", nick = "Newbie", email = "new@example.org", hash });
        Assert.Equal((true, "code", "Newbie", "register"), (step.ok, step.step, step.nick, step.purpose));
        Assert.True((await ServerQuery.AuthAsync(Stand.Address, new { req = "resend", nick = "Newbie" })).ok);
        var code = GameServer.LastCodes["newbie"];
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal("неверный код", (await ServerQuery.AuthAsync(Stand.Address, new { req = "verify", nick = "Newbie", code = wrong, purpose = "register" })).error);

        var done = await ServerQuery.AuthAsync(Stand.Address, new { req = "verify", nick = "Newbie", code, purpose = "register" });
        Assert.True(done.ok, done.error);
        Assert.False(string.IsNullOrEmpty(done.key));
        var login = await ServerQuery.AuthAsync(Stand.Address, new { req = "login", nick = (string?)null, email = "NEW@example.org", hash });
        Assert.Equal((true, "Newbie", done.key), (login.ok, login.nick, login.key));
        var bad = await ServerQuery.AuthAsync(Stand.Address, new { req = "login", nick = "Newbie", email = (string?)null, hash = ServerQuery.PassPrehash("wrong") });
        Assert.False(bad.ok);
        Assert.False(string.IsNullOrEmpty(bad.error));

        var (chars, error) = await ServerQuery.CharactersAsync(Stand.Address, "Newbie", ServerQuery.AccountHash("Newbie", done.key));
        Assert.Null(error);
        Assert.True(chars.firstVisit);
    }

    [Fact]
    public async Task CharactersNeedTheAccountKey()
    {
        var (chars, error) = await ServerQuery.CharactersAsync(Stand.Address, "anna", AnnaHash);
        Assert.Null(error);
        Assert.Equal((3, false, false), (chars.max, chars.firstVisit, chars.needEmail));
        Assert.Equal(new[] { "c-anna-1", "c-anna-2" }, chars.chars.Select(c => c.charId));
        Assert.True((await ServerQuery.CharactersAsync(Stand.Address, "Oldtimer", ServerQuery.AccountHash("Oldtimer", "old-key-1"))).info.needEmail);

        Assert.Equal((null, "ключ аккаунта не подходит — войдите заново"), await ServerQuery.CharactersAsync(Stand.Address, "Anna", ServerQuery.AccountHash("Anna", "other-key")));
    }

    [Fact]
    public async Task DownloadedModMatchesTheAdvertisedHash()
    {
        var info = (await ServerQuery.InfoAsync(Stand.Address)).info;
        var mod = await ServerQuery.DownloadModAsync(Stand.Address);
        Assert.Equal((info.modHash, info.modSize), (ModInstaller.Hash(mod), (long)mod.Length));
    }

    [Fact]
    public async Task SaveComesAsZipOnlyForACharacterWithASave()
    {
        var (zip, error) = await ServerQuery.DownloadSaveAsync(Stand.Address, "Anna", AnnaHash, "c-anna-1");
        Assert.Null(error);
        using var archive = new ZipArchive(new MemoryStream(zip));
        using var text = new StreamReader(Assert.Single(archive.Entries).Open());
        Assert.Contains("Anna Smith", text.ReadToEnd());

        Assert.Equal((null, "у персонажа нет сейва на сервере"), await ServerQuery.DownloadSaveAsync(Stand.Address, "Anna", AnnaHash, "c-anna-2"));

        // сервер выключен: ошибка приходит в ответе, а не исключением
        var down = await ServerQuery.DownloadSaveAsync(Stand.ClosedAddress(), "Anna", AnnaHash, "c-anna-1");
        Assert.Null(down.zip);
        Assert.NotEmpty(down.error);
    }
}
