/*
 * Shows the characters an account has on one server and reports which one to play, whether to
 * create a new one, or nothing. The constructor picks one of two layouts. With no characters it
 * fills in a first-time introduction. Otherwise it builds one card view model per character and
 * selects one. Click handlers update the shared selection in `_selected`. Each exit sets `Result`
 * before `DialogResult`, so the caller reads a character id, the `CreateNew` marker, or null. The
 * static helpers format portraits, elapsed time, Russian plural forms and the server's rules
 * string for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ContentPresenter = System.Windows.Controls.ContentPresenter;
using Imaging = System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Core = BigAmbitionsOnline.Core;

namespace BigAmbitionsOnline;

/// <summary>Выбор персонажа на сервере.</summary>
public partial class CharacterSelectWindow : Window
{
    /// <summary>
    /// Value returned in `Result` when the user chooses to create a character; callers compare
    /// against this constant rather than a character id.
    /// </summary>
    public const string CreateNew = "*new*";
    public string? Result { get; private set; }
    private readonly List<CardVm> _cards = new();
    private CardVm? _selected;

    public CharacterSelectWindow(string serverName, Core.ServerCharacters? list, string? difficulty)
    {
        InitializeComponent();
        ServerText.Text = "· " + serverName;
        // A null list or a non-positive limit is treated as a limit of 1, which keeps the "free
        // slots" arithmetic below from dividing the text into nonsense.
        var max = Math.Max(1, list?.max ?? 1);
        var chars = list?.chars ?? new();
        if (chars.Count == 0)
        {
            SelectView.Visibility = Visibility.Collapsed;
            FirstView.Visibility = Visibility.Visible;
            FirstText.Text = "На сервере «" + serverName + "» все начинают с нуля. Создай персонажа — внешность и имя, — и он появится в Нью-Йорке мира сервера, где уже живут другие игроки.";
            FirstBullet1.Text = "•  Персонаж хранится на сервере — можно играть с любого компьютера";
            FirstBullet2.Text = "•  На аккаунте до " + max + " " + Plural(max, "персонажа", "персонажей", "персонажей") + ", у каждого своя история и свои бизнесы";
            FirstBullet3.Text = "•  " + RulesText(difficulty) + ". После создания игра сама войдёт на сервер";
            return;
        }
        var first = true;
        foreach (var c in chars)
        {
            // `IsLast` is true only for the first character in the list, and only when there are
            // at least two.
            var vm = new CardVm { C = c, Portrait = Decode(c.portrait), IsLast = first && chars.Count > 1 };
            first = false;
            _cards.Add(vm);
            // Each card is inserted just before the current last child of `Cards`, so whatever
            // element ends that panel stays at the end.
            Cards.Children.Insert(Cards.Children.Count - 1, new ContentPresenter { Content = vm, ContentTemplate = (DataTemplate)FindResource("CharCard") });
        }
        // Room can be zero or negative if the server reports more characters than its limit;
        // either way the new-character card is disabled.
        var room = max - chars.Count;
        NewCard.IsEnabled = room > 0;
        NewCard.Tag = room > 0 ? "свободно " + room + " из " + max : "все " + max + " " + Plural(max, "место", "места", "мест") + " заняты";
        SelectText.Text = "Персонажи твоего аккаунта на этом сервере. Двойной щелчок — сразу в игру.";
        // The list is non-empty here, so `_cards[0]` exists; the first character with a server
        // save is preferred.
        Select(_cards.FirstOrDefault(x => x.C.hasSave) ?? _cards[0]);
    }

    private void Select(CardVm vm)
    {
        _selected = vm;
        var border = (System.Windows.Media.Brush)FindResource("GreenBg");
        foreach (var x in _cards) x.Border = ReferenceEquals(x, vm) ? border : Brushes.Transparent;
        // `CardVm` raises no change notifications, so each presenter's content is cleared and
        // reassigned to force its template to rebind and show the new `Border`.
        foreach (var p in Cards.Children.OfType<ContentPresenter>()) { var c = p.Content; p.Content = null; p.Content = c; }
        PlayButton.IsEnabled = vm != null && vm.C.hasSave;
        Hint.Text = vm == null ? "" : vm.C.hasSave ? "Выбран: " + vm.Name : vm.Name + " ещё не сохранялся на сервере — им пока нельзя войти.";
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as System.Windows.FrameworkElement)?.DataContext is CardVm vm) Select(vm);
    }

    private void Card_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Characters without a server save cannot be entered, so a double click on them does
        // nothing.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is CardVm vm && vm.C.hasSave) { Result = vm.C.charId; DialogResult = true; }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_selected == null || !_selected.C.hasSave) return;
        Result = _selected.C.charId;
        DialogResult = true;
    }

    private void New_Click(object sender, RoutedEventArgs e) { Result = CreateNew; DialogResult = true; }
    private void Cancel_Click(object sender, RoutedEventArgs e) { Result = null; DialogResult = false; }
    private void Head_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Any exception from `DragMove` is swallowed, so a failed drag just leaves the window in
        // place.
        if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
    }

    /// <summary>
    /// Turns a base64 image into a frozen bitmap, or returns null for empty, invalid base64 or
    /// undecodable data.
    /// </summary>
    private static System.Windows.Media.ImageSource? Decode(string? b64)
    {
        if (string.IsNullOrEmpty(b64)) return null;
        try
        {
            var bmp = new Imaging.BitmapImage();
            // OnLoad reads the whole stream during `EndInit`, so the `MemoryStream` is not needed
            // afterwards. `Freeze` makes the image immutable and usable across threads.
            bmp.BeginInit(); bmp.CacheOption = Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = new MemoryStream(Convert.FromBase64String(b64));
            bmp.DecodePixelWidth = 220; bmp.EndInit(); bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Formats a timestamp relative to now: under 2 minutes is "just now", then minutes, hours and
    /// days. From 30 days on it shows a local "day month" date. For example, 90 minutes gives "1 ч
    /// назад" and 45 days gives a date. Empty or unparsable input yields a fixed fallback word.
    /// </summary>
    private static string Ago(string iso)
    {
        if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)) return "давно";
        var ago = DateTime.UtcNow - t.ToUniversalTime();
        if (ago.TotalMinutes < 2) return "только что";
        if (ago.TotalMinutes < 60) return (int)ago.TotalMinutes + " мин назад";
        if (ago.TotalHours < 24) return (int)ago.TotalHours + " ч назад";
        if (ago.TotalDays < 30) return (int)ago.TotalDays + " " + Plural((int)ago.TotalDays, "день", "дня", "дней") + " назад";
        return t.ToLocalTime().ToString("d MMMM", new CultureInfo("ru-RU"));
    }

    /// <summary>
    /// Picks the Russian noun form from the last two digits. With 11–19 it is `many`, and otherwise
    /// the last digit decides. For example, 21 gives `one`, 23 gives `few`, 12 gives `many` and 25
    /// gives `many`.
    /// </summary>
    private static string Plural(int n, string one, string few, string many)
    {
        n = Math.Abs(n) % 100; var d = n % 10;
        if (n > 10 && n < 20) return many;
        if (d == 1) return one;
        if (d >= 2 && d <= 4) return few;
        return many;
    }

    /// <summary>
    /// Expects "difficulty;key=value;…". For example, "hard;custom=1;money=50000;rivals=0.25" gives
    /// a custom-game line with the hard name, a start of "50 000 $" and "25%". Segments without
    /// exactly one '=' are ignored, and a repeated key makes `ToDictionary` throw.
    /// </summary>
    private static string RulesText(string? spec)
    {
        var parts = (spec ?? "").Split(';');
        var map = parts.Skip(1).Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
        string s = map.TryGetValue("custom", out var c) && c == "1" ? "Своя игра, сложность как «" + DifficultyName(parts[0]) + "»" : "Сложность: " + DifficultyName(parts[0]);
        if (map.TryGetValue("money", out var m) && int.TryParse(m, out var mm)) s += " · старт " + mm.ToString("N0", new CultureInfo("ru-RU")) + " $";
        if (map.TryGetValue("rivals", out var r) && double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var rr)) s += " · нападения конкурентов " + Math.Round(rr * 100) + "%";
        return s;
    }
    /// <summary>
    /// Matches by substring, so any name containing "easy" counts as easy. An empty name counts as
    /// normal, and an unrecognised name is returned unchanged.
    /// </summary>
    private static string DifficultyName(string? d) { var x = (d ?? "").ToLowerInvariant(); if (x.Contains("easy")) return "лёгкая"; if (x.Contains("hard")) return "сложная"; if (x.Contains("normal") || x.Length == 0) return "обычная"; return d!; }

    public class CardVm
    {
        public Core.ServerCharacter C { get; set; } = null!;
        public string Name => string.IsNullOrWhiteSpace(C.name) ? "Без имени" : C.name;
        /// <summary>
        /// Takes the upper-cased first letters of at most the first two space-separated words of
        /// `Name`, which always has content because of its fallback.
        /// </summary>
        public string Initials { get { var p = Name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); return p.Length == 0 ? "?" : string.Concat(p.Take(2).Select(x => char.ToUpper(x[0]))); } }
        public string Line1 => "День " + C.day;
        public string Money => C.money.ToString("N0", new CultureInfo("ru-RU")) + " $";
        public string Line2 => C.hasSave ? "в игре " + Ago(C.lastSeen) : "ещё не сохранялся на сервере —\nзайди и дождись сохранения";
        public System.Windows.Media.ImageSource? Portrait { get; set; }
        public Visibility PortraitVisibility => Portrait == null ? Visibility.Collapsed : Visibility.Visible;
        public bool IsLast { get; set; }
        public Visibility LastVisibility => IsLast ? Visibility.Visible : Visibility.Collapsed;
        public System.Windows.Media.Brush Border { get; set; } = Brushes.Transparent;
    }
}
