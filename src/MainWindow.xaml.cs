using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using BigAmbitionsOnline.Core;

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
        Paths.GameDir = _settings.gameDir;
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

    private void Play(ServerVm s)
    {
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void Head_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws if the button is no longer down by the time it runs.
        if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
    }
}
