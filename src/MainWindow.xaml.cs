using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Input;
using BigAmbitionsOnline.Core;
using Microsoft.Win32;

namespace BigAmbitionsOnline;

/// <summary>Главное окно: список серверов, журнал версий, запуск игры.</summary>
public partial class MainWindow : Window
{
    private readonly Settings _settings = Settings.Load();
    private readonly ObservableCollection<ServerVm> _servers = new();

    public MainWindow()
    {
        InitializeComponent();
        // The "В окне" check box binds to the settings object itself.
        DataContext = _settings;
        VersionText.Text = "v" + ModInstaller.BundledVersion;
        ServerList.ItemsSource = _servers;
        ChangelogList.ItemsSource = Changelog.Parse(Changelog.Bundled);
        Loaded += (s, e) => Refresh();
    }

    /// <summary>Сохранённые серверы, затем найденные в локальной сети; каждый проверяется.</summary>
    private async void Refresh()
    {
        _servers.Clear();
        foreach (var sv in _settings.servers) Check(Row(sv, _servers.Count));
        foreach (var f in await LanScanner.ScanAsync())
        {
            // A LAN server that is already saved stays a single, saved row.
            if (_servers.Any(x => AccountKeys.NormAddress(x.Address) == AccountKeys.NormAddress(f.Address))) continue;
            var vm = new ServerVm { IsLan = true, Address = f.Address, Name = f.SessionName };
            _servers.Add(vm);
            Check(vm);
        }
    }

    private ServerVm Row(SavedServer sv, int at)
    {
        var vm = new ServerVm { Saved = sv, Address = sv.address, Name = sv.name, Password = sv.password ?? "" };
        _servers.Insert(at, vm);
        return vm;
    }

    private async void Check(ServerVm s)
    {
        (s.Info, s.Ping, s.Error) = await ServerQuery.InfoAsync(s.Address!);
        s.Checking = false;
        s.Update();
        // The session name is kept, so the saved row has a readable title while the server is offline.
        if (s.Saved != null && s.Info?.sessionName is { } name && name != s.Saved.name) { s.Saved.name = name; _settings.Save(); }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var address = AddressBox.Text.Trim();
        if (!ServerQuery.TryParse(address, out _, out _)) { StatusText.Text = "неверный адрес"; return; }
        var sv = new SavedServer { address = address, password = AddPassBox.Password };
        _settings.servers.Add(sv);
        _settings.Save();
        AddressBox.Text = ""; AddPassBox.Password = ""; StatusText.Text = "";
        // Saved rows come first, so the new one goes after the last saved row.
        Check(Row(sv, _servers.Count(x => x.Saved != null)));
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ServerVm { Saved: { } sv } s) return;
        _settings.servers.Remove(sv);
        _settings.Save();
        _servers.Remove(s);
    }

    private void Windowed_Click(object sender, RoutedEventArgs e) => _settings.Save();

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ServerVm s) Play(s);
    }

    /// <summary>Папка игры, мод как на сервере, аккаунт, персонаж, его сейв — и запуск игры.</summary>
    private async void Play(ServerVm s)
    {
        var address = s.Address!;
        var dir = GameLocator.Find(_settings.gameDir);
        if (dir == null)
        {
            var dlg = new OpenFolderDialog { Title = "Папка игры Big Ambitions" };
            if (dlg.ShowDialog(this) == true) dir = dlg.FolderName;
            if (!GameLocator.IsValid(dir)) { StatusText.Text = "В этой папке нет игры (Big Ambitions.exe)"; return; }
        }
        _settings.gameDir = Paths.GameDir = dir;
        _settings.Save();

        // The bundled mod is used when it is the server's; otherwise the server's own copy is fetched.
        if (!string.IsNullOrEmpty(s.Info!.modHash) && s.Info.modHash != ModInstaller.InstalledHash)
        {
            StatusText.Text = "Обновление мода…";
            var dll = ModInstaller.Bundled;
            if (ModInstaller.Hash(dll) != s.Info.modHash) dll = await ServerQuery.DownloadModAsync(address);
            ModInstaller.Install(dll!);
        }

        // A key that the server answers is kept for nick@server; its refusal reason goes to the status line.
        var nick = _settings.nick ?? "";
        var key = "";
        ServerCharacters? chars = null;
        async Task<bool> Try(string k)
        {
            string? error;
            (chars, error) = await ServerQuery.CharactersAsync(address, nick, ServerQuery.AccountHash(nick, k));
            StatusText.Text = error ?? "";
            if (chars != null) { key = k; AccountKeys.Set(nick, address, k); }
            return chars != null;
        }
        if (nick.Length > 0)
            foreach (var k in AccountKeys.Candidates(nick, address, null))
                if (await Try(k)) break;
        if (chars == null)
        {
            var w = new AuthWindow(address, s.Title, "login", nick) { Owner = this };
            if (w.ShowDialog() != true) return;
            nick = _settings.nick = w.Nick;
            _settings.Save();
            if (!await Try(w.Key)) return;
        }
        // "Напомнить позже" goes on with the old key.
        if (chars!.needEmail)
        {
            var w = new AuthWindow(address, s.Title, "bind", nick, ServerQuery.AccountHash(nick, key)) { Owner = this };
            if (w.ShowDialog() == true && !await Try(w.Key)) return;
        }

        var cw = new CharacterSelectWindow(s.Title, chars, s.Info.newCharDifficulty) { Owner = this };
        cw.ShowDialog();
        if (cw.Result == null) return;

        var hash = ServerQuery.AccountHash(nick, key);
        var args = "-mp-connect " + GameRunner.Quote(address) + " -mp-nick " + GameRunner.Quote(nick) + " -mp-account " + GameRunner.Quote(hash);
        if (s.Password.Length > 0) args += " -mp-password " + GameRunner.Quote(s.Password);
        if (cw.Result == CharacterSelectWindow.CreateNew) args += " -mp-new";
        else
        {
            var (zip, error) = await ServerQuery.DownloadSaveAsync(address, nick, hash, cw.Result);
            if (zip == null) { StatusText.Text = error; return; }
            var folder = Path.Combine(Paths.LauncherData, "saves", cw.Result);
            ZipFile.ExtractToDirectory(new MemoryStream(zip), folder, true);
            args += " -mp-save " + GameRunner.Quote(folder);
        }
        GameRunner.Start(dir!, args, _settings.windowed);
        StatusText.Text = "Игра запущена";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Head_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the button is no longer down by the time it runs.
        if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
    }
}
