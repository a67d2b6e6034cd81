/*
 * Runs a single-instance desktop launcher and its built-in account window. A named mutex claimed
 * in OnStartup marks the running copy, and a second copy only brings that copy's window to the
 * front. Two developer switches open the character-select or auth windows directly without the
 * main window. AuthWindow rebuilds one panel for each step (login, register, reset, bind, then the
 * e-mail code). Every step sends a request through ServerQuery.AuthAsync, and Done either moves to
 * the code step or closes the dialog with Nick and Key set.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BigAmbitionsOnline.Core;

namespace BigAmbitionsOnline;

public partial class App : Application
{
    /// <summary>
    /// Holds the mutex for the life of the process. ReleaseSingle disposes it and clears it, so
    /// later calls do nothing.
    /// </summary>
    private static Mutex? _single;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int cmd);

    /// <summary>Отпускает мьютекс ДО перезапуска: иначе новая копия сочтёт, что лаунчер уже запущен.</summary>
    public static void ReleaseSingle()
    {
        // Errors are swallowed so a restart path is never blocked by a mutex this thread does not
        // own or has already disposed.
        try { _single?.ReleaseMutex(); _single?.Dispose(); _single = null; } catch { }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The first copy creates the mutex as its owner and gets created = true. Any later copy
        // gets false and takes the branch below.
        _single = new Mutex(true, "BigAmbitionsOnline_Launcher", out bool created);
        if (!created)
        {
            // Повторный запуск: не новое окно, а переключение к уже запущенному.
            try
            {
                var me = Process.GetCurrentProcess();
                // Matches on process name, skips itself, and takes only a process that has a main
                // window. A copy still starting up is ignored.
                var other = Process.GetProcessesByName(me.ProcessName)
                    .FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != System.IntPtr.Zero);
                if (other != null) { ShowWindow(other.MainWindowHandle, 9); SetForegroundWindow(other.MainWindowHandle); }
            }
            catch { }
            Shutdown(); return;
        }
        // Setting Handled keeps the launcher running after any UI-thread exception, including ones
        // that escape the async void handlers below. The user gets a message box instead.
        DispatcherUnhandledException += (s, a) => { MessageBox.Show("Ошибка лаунчера: " + a.Exception.Message, "Big Ambitions Online", MessageBoxButton.OK, MessageBoxImage.Error); a.Handled = true; };
        base.OnStartup(e);
        int di = Array.IndexOf(e.Args, "--dev-charselect");
        // The switch needs three values after it. For example, with args "--dev-charselect addr
        // nick key", di = 0 and 0 + 3 < 4, so indexes 1 to 3 exist.
        if (di >= 0 && di + 3 < e.Args.Length) { DevCharSelect(e.Args[di + 1], e.Args[di + 2], e.Args[di + 3]); return; }
        int idx = Array.IndexOf(e.Args, "--dev-auth");
        // The switch needs an address and a mode. A fourth value, when present, prefills the nick;
        // otherwise the nick is empty.
        if (idx >= 0 && idx + 2 < e.Args.Length)
        {
            // Explicit shutdown keeps the process alive after the dialog closes, so the result
            // message box can still show before Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var w = new AuthWindow(e.Args[idx + 1], "Тест", e.Args[idx + 2], idx + 3 < e.Args.Length ? e.Args[idx + 3] : "") { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            MessageBox.Show(w.ShowDialog() == true ? "Вход: " + w.Nick + ", ключ получен" : "Отмена");
            Shutdown();
            return;
        }
        new MainWindow().Show();
    }

    /// <summary>Превью-режим: лаунчер + выбор персонажа одного сервера без запуска игры.</summary>
    private async void DevCharSelect(string address, string nick, string key)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Only the info part of the reply is used. When it is null, the address stands in for the
        // session name and no difficulty is passed.
        var info = (await ServerQuery.InfoAsync(address, 4000)).info;
        var (chars, err) = await ServerQuery.CharactersAsync(address, nick, ServerQuery.AccountHash(nick, key), 10000);
        // A null list means the request failed. The returned error text is shown and the preview
        // ends.
        if (chars == null) { MessageBox.Show("Ошибка: " + err); Shutdown(); return; }
        var w = new CharacterSelectWindow(info?.sessionName ?? address, chars, info?.newCharDifficulty) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        w.ShowDialog();
        // первый визит (персонажей ещё нет) — отдельной диалог-настройкой
        var onb = new CharacterSelectWindow(info?.sessionName ?? address, new ServerCharacters { max = chars.max, firstVisit = true }, info?.newCharDifficulty) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
        onb.ShowDialog();
        MessageBox.Show("Выбор: " + (w.Result ?? "отмена") + " / " + (onb.Result ?? "отмена"));
        Shutdown();
    }
}

/// <summary>Окно входа/регистрации — встроено в лаунчер: один аккаунт,
/// общий для лаунчера, игры и сайта.</summary>
public class AuthWindow : Window
{
    /// <summary>
    /// _legacyHash is sent only by Bind. _address is the target of every request made through Call.
    /// </summary>
    private readonly string _address, _serverName, _legacyHash;
    /// <summary>
    /// Show and ShowCode set this each time the panel is rebuilt.
    /// </summary>
    private string _mode; // login | register | code | reset | bind
    /// <summary>
    /// Copied from the server reply that starts the code step. It is then sent by both Verify and
    /// resend.
    /// </summary>
    private string? _pendingNick;
    private string? _prefillNick;
    /// <summary>
    /// The server's purpose value, echoed back unchanged in the verify request.
    /// </summary>
    private string? _purpose;

    /// <summary>
    /// These input fields are reassigned whenever a mode builds its own controls. _pass2 is set by
    /// every mode that calls CheckPass.
    /// </summary>
    private TextBox _nick;
    private TextBox _email;
    private PasswordBox _pass;
    private PasswordBox? _pass2;
    private TextBox _code;
    private Button _go;

    /// <summary>
    /// Filled only on a successful reply just before DialogResult becomes true, so callers should
    /// read them only after ShowDialog returns true.
    /// </summary>
    public string Nick { get; private set; }
    public string Key { get; private set; }

    private readonly StackPanel _body;
    private readonly TextBlock _error;

    public AuthWindow(string address, string serverName, string mode, string nick, string? legacyHash = null)
    {
        _address = address; _serverName = serverName; _mode = mode; _prefillNick = nick; _legacyHash = legacyHash;
        Title = "Аккаунт"; Width = 460; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        // A borderless transparent window. The rounded Border below draws the visible frame, and
        // the close button and drag handling replace the system ones.
        AllowsTransparency = true; Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        FontFamily = (System.Windows.Media.FontFamily)Application.Current.Resources["Font"];

        _body = new StackPanel();
        _error = new TextBlock { Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x7A, 0x8C)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), FontWeight = FontWeights.SemiBold };

        var close = new Button
        {
            Content = "✕", Style = (System.Windows.Style)Application.Current.Resources["BtnWindow"],
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Width = 36, Height = 30,
        };
        // Setting DialogResult ends ShowDialog with false.
        close.Click += (s, e) => DialogResult = false;

        var shell = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x12, 0x1C, 0x31)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x32, 0x4F)),
            BorderThickness = new Thickness(1),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 4, Opacity = 0.6 },
        };
        var cgrid = new Grid();
        cgrid.Children.Add(new Border { Padding = new Thickness(28, 24, 28, 24), Child = _body });
        cgrid.Children.Add(close);
        shell.Child = cgrid;
        // DragMove is wrapped because it throws when the left button is no longer pressed.
        shell.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
        Content = shell;

        // The constructor's mode string picks the first panel. A value other than the four handled
        // cases shows only the header and the error line.
        Show(_mode);
    }

    // ---------- разметка по режимам ----------

    private void Show(string mode)
    {
        _mode = mode;
        // The reused _error TextBlock is removed with everything else. That is why it is added
        // again as the last child.
        _body.Children.Clear();
        _error.Text = "";

        _body.Children.Add(new TextBlock { Text = "BIG AMBITIONS ONLINE · " + (_serverName ?? "").ToUpperInvariant(), Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Gold"], FontSize = 11, FontWeight = FontWeights.Black, Margin = new Thickness(0, 0, 40, 6), TextTrimming = TextTrimming.CharacterEllipsis });

        switch (mode)
        {
            case "login":
            {
                Head("Вход", "Один аккаунт — для лаунчера, игры и сайта сервера.");
                _nick = Text("Ник или почта", _prefillNick);
                _pass = Pass("Пароль");
                Go("ВОЙТИ", Login);
                Links(("Нет аккаунта? Регистрация", () => Show("register")),
                      ("Забыли пароль?", () => Show("reset")));
                break;
            }
            case "register":
            {
                Head("Регистрация", "На почту придёт 6-значный код подтверждения.");
                _nick = Text("Ник в игре", _prefillNick);
                _email = Text("Почта", "");
                _pass = Pass("Пароль (от 6 символов)");
                _pass2 = Pass("Пароль ещё раз");
                Go("ПОЛУЧИТЬ КОД", Register);
                Links(("Уже есть аккаунт? Вход", () => Show("login")));
                break;
            }
            case "reset":
            {
                Head("Новый пароль", "Укажите ник или почту и новый пароль — на почту придёт код.");
                _nick = Text("Ник или почта", _prefillNick);
                _pass = Pass("Новый пароль (от 6 символов)");
                _pass2 = Pass("Новый пароль ещё раз");
                Go("ПОЛУЧИТЬ КОД", Reset);
                Links(("Вспомнили? Вход", () => Show("login")));
                break;
            }
            case "bind":
            {
                Head("Привяжите почту", "Аккаунт «" + _prefillNick + "» создан до регистрации по почте. Задайте почту и пароль — так вы сможете входить с любого ПК, на сайт и восстановить пароль. Персонажи останутся на месте.");
                _email = Text("Почта", "");
                _pass = Pass("Пароль (от 6 символов)");
                _pass2 = Pass("Пароль ещё раз");
                Go("ПОЛУЧИТЬ КОД", Bind);
                Links(("Напомнить позже", () => DialogResult = false));
                break;
            }
        }
        _body.Children.Add(_error);
        // Focus is queued at Input priority so the new controls are in the visual tree first. It
        // lands on the first TextBox or PasswordBox found, for example the nick box in login mode.
        Dispatcher.BeginInvoke(new Action(() => _body.Children.OfType<FrameworkElement>().SelectMany(Inputs).FirstOrDefault()?.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Recurses only into StackPanel children, so the button and the link WrapPanel never take
    /// focus.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.Controls.Control> Inputs(FrameworkElement e)
        => e is StackPanel sp ? sp.Children.OfType<FrameworkElement>().SelectMany(Inputs) :
           e is System.Windows.Controls.TextBox || e is System.Windows.Controls.PasswordBox ? new[] { (System.Windows.Controls.Control)e } :
           Enumerable.Empty<System.Windows.Controls.Control>();

    private void ShowCode(string email)
    {
        _mode = "code";
        _body.Children.Clear();
        _error.Text = "";
        Head("Код из письма", $"Мы отправили 6-значный код на {email ?? "вашу почту"}. Он действует 15 минут. Не пришло — проверьте «Спам».");
        _code = new TextBox { FontSize = 30, FontWeight = FontWeights.Black, TextAlignment = TextAlignment.Center,
            MaxLength = 6, Margin = new Thickness(0, 14, 0, 0), Height = 56 };
        // Blocks typed non-digit characters. Verify filters the text to digits again anyway.
        _code.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(char.IsDigit);
        // Submits as soon as six characters are present. The IsEnabled check stops a second submit
        // while Call has the button disabled for a request already in flight.
        _code.TextChanged += async (s, e) => { if (_code.Text.Length == 6 && _go.IsEnabled) await Verify(); };
        _body.Children.Add(_code);
        Go("ПОДТВЕРДИТЬ", Verify);
        Links(("Отправить код ещё раз", async () => {
            // Call resets the error colour to red. Only after the reply is it switched to the
            // positive brush on success.
            var r = await Call(new { req = "resend", nick = _pendingNick });
            _error.Foreground = r.ok ? (System.Windows.Media.Brush)Application.Current.Resources["Positive"]
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x7A, 0x8C));
            _error.Text = r.ok ? "Новый код отправлен" : r.error;
        }));
        _body.Children.Add(_error);
        Dispatcher.BeginInvoke(new Action(() => _code.Focus()), System.Windows.Threading.DispatcherPriority.Input);
    }

    // ---------- элементы разметки ----------

    private void Head(string title, string text)
    {
        _body.Children.Add(new TextBlock { Text = title, Style = (Style)Application.Current.Resources["H1"], Margin = new Thickness(0, 0, 30, 4) });
        _body.Children.Add(new TextBlock { Text = text, Style = (Style)Application.Current.Resources["Muted"], TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
    }

    private System.Windows.Controls.TextBox Text(string label, string value)
    {
        _body.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["Label"], Margin = new Thickness(0, 12, 0, 4) });
        var t = new System.Windows.Controls.TextBox { Text = value ?? "" };
        _body.Children.Add(t);
        return t;
    }

    private System.Windows.Controls.PasswordBox Pass(string label)
    {
        _body.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["Label"], Margin = new Thickness(0, 12, 0, 4) });
        var p = new System.Windows.Controls.PasswordBox();
        _body.Children.Add(p);
        return p;
    }

    private void Go(string text, Func<Task> act)
    {
        // IsDefault lets Enter trigger the action. _go is replaced on every rebuild, and Call
        // always disables the current one.
        _go = new Button { Content = text, Style = (Style)Application.Current.Resources["BtnGreen"], Margin = new Thickness(0, 18, 0, 0), IsDefault = true, Height = 44 };
        _go.Click += async (s, e) => await act();
        _body.Children.Add(_go);
    }

    private void Links(params (string text, Action act)[] links)
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (text, act) in links)
        {
            var t = new TextBlock { Text = text, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["Gold"], Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 18, 0), TextDecorations = System.Windows.TextDecorations.Underline };
            // Links react on button release and run their action directly: either a mode switch,
            // closing the dialog, or the resend request.
            t.MouseLeftButtonUp += (s, e) => act();
            wrap.Children.Add(t);
        }
        _body.Children.Add(wrap);
    }

    // ---------- запросы ----------

    private async Task<AuthReply> Call(object req)
    {
        // Disables the submit button and clears the previous error before the request is sent.
        _go.IsEnabled = false; _error.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x7A, 0x8C)); _error.Text = "";
        // The finally block re-enables the button even when AuthAsync throws. The exception still
        // goes to the caller.
        try { return await ServerQuery.AuthAsync(_address, req, 10000); } finally { _go.IsEnabled = true; }
    }

    private bool CheckPass()
    {
        // Rejects passwords shorter than six characters, for example "12345". The match check runs
        // only when a second box exists.
        if (_pass.Password.Length < 6) { _error.Text = "Пароль — не меньше 6 символов"; return false; }
        if (_pass2 != null && _pass.Password != _pass2.Password) { _error.Text = "Пароли не совпадают"; return false; }
        return true;
    }

    private async Task Login()
    {
        var nick = _nick.Text.Trim(); if (nick.Length == 0) { _error.Text = "Введите ник или почту"; return; }
        var r = await Call(new { req = "login", nick = nick.Contains('@') ? null : nick, email = nick.Contains('@') ? nick : null, hash = ServerQuery.PassPrehash(_pass.Password) });
        Done(r);
    }

    private async Task Register()
    {
        if (!CheckPass()) return;
        var r = await Call(new { req = "register", nick = _nick.Text.Trim(), email = _email.Text.Trim(), hash = ServerQuery.PassPrehash(_pass.Password) });
        Done(r);
    }

    private async Task Reset()
    {
        if (!CheckPass()) return;
        var r = await Call(new { req = "reset", nick = _nick.Text.Trim(), hash = ServerQuery.PassPrehash(_pass.Password) });
        Done(r);
    }

    private async Task Bind()
    {
        if (!CheckPass()) return;
        // The nick comes from the constructor, not from an input, because bind mode shows no nick
        // field.
        var r = await Call(new { req = "bind", nick = _prefillNick, email = _email.Text.Trim(), hash = ServerQuery.PassPrehash(_pass.Password), legacy = _legacyHash });
        Done(r);
    }

    private async Task Verify()
    {
        // Non-digits are dropped before the length check, so "12 34-56" becomes "123456" and
        // passes.
        var code = new string((_code.Text ?? "").Where(char.IsDigit).ToArray());
        if (code.Length != 6) { _error.Text = "Введите все 6 цифр"; return; }
        var r = await Call(new { req = "verify", nick = _pendingNick, code, purpose = _purpose });
        // Clearing the box after a failure raises TextChanged with length 0, so the auto-submit
        // does not fire again.
        if (!r.ok) { _code.Text = ""; _code.Focus(); }
        Done(r);
    }

    private void Done(AuthReply r)
    {
        if (!r.ok) { _error.Text = r.error ?? "Ошибка"; return; }
        // A reply with step "code" means the server sent an e-mail code. The nick and purpose are
        // kept for Verify and resend, and the panel switches to code entry.
        if (r.step == "code") { _pendingNick = r.nick; _purpose = r.purpose; ShowCode(r.email); return; }
        // A success without a key is treated as an error, so the dialog never returns true with an
        // empty Key.
        if (string.IsNullOrEmpty(r.key)) { _error.Text = "Сервер не выдал ключ входа"; return; }
        Nick = r.nick; Key = r.key;
        DialogResult = true;
    }
}
