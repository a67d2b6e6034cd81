/*
 * View models for list rows, sharing a minimal `INotifyPropertyChanged` base. `ServerVm` holds
 * plain fields with no per-field notification; after changing them, callers call `Update`, which
 * raises a change for every property at once. `CharVm` and `ColorVm` raise only the one derived
 * property that depends on their selection flag.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Media = System.Windows.Media;

namespace BigAmbitionsOnline;

/// <summary>Строка сервера (сохранённый или найденный в локальной сети).</summary>
public class ServerVm : Vm
{
    public Core.SavedServer? Saved;
    public bool IsLan;
    public string? Address;
    public string? Name;
    public string Password = "";
    public Core.ServerInfo? Info;
    /// <summary>
    /// Starts at -1 and is shown as-is in `Line1` once checking ends.
    /// </summary>
    public int Ping = -1;
    /// <summary>
    /// Starts true, so `Line1` and `StatusBrush` show the checking state until a caller clears it
    /// and calls `Update`.
    /// </summary>
    public bool Checking = true;
    public string? Error;
    public string Title => Info?.sessionName ?? Name ?? Address;
    public string Line1 => Checking ? "Проверка…" : (Info != null ? "Хост: " + Info.hostNick + "  ·  игроков " + Info.players + "/" + Info.maxPlayers + "  ·  день " + Info.day + "  ·  пинг " + Ping + " мс" : "Не в сети: " + Error);
    public string Line2 => Address + (Info?.nicks is { Count: > 0 } n ? "  ·  в игре: " + string.Join(", ", n) : "") + (Info != null && !string.IsNullOrEmpty(Info.modVersion) ? "  ·  мод " + Info.modVersion : "");
    /// <summary>
    /// Gray while checking. Otherwise one of two fixed colours, depending on whether server info
    /// was received.
    /// </summary>
    public Media.Brush StatusBrush => Checking ? Media.Brushes.Gray : Info == null ? new Media.SolidColorBrush(Media.Color.FromRgb(239, 122, 140)) : new Media.SolidColorBrush(Media.Color.FromRgb(76, 195, 138));
    /// <summary>
    /// Playable only when info was received and the server is not full.
    /// </summary>
    public bool CanPlay => Info != null && Info.players < Info.maxPlayers;
    public Visibility LockVisibility => Info?.password == true ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LanVisibility => IsLan ? Visibility.Visible : Visibility.Collapsed;
    public Visibility SavedVisibility => IsLan ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// A null property name tells WPF bindings that all properties of this object changed.
    /// </summary>
    public void Update() => RaiseAll();
}

/// <summary>Персонаж в списке с выделением.</summary>
public class CharVm : Vm
{
    public Core.ServerCharacter C { get; set; } = null!;
    private bool _sel;
    public bool Selected { get => _sel; set { _sel = value; Raise("SelectedBrush"); } }
    public Media.Brush SelectedBrush => _sel ? (Media.Brush)Application.Current.Resources["GreenBg"] : Media.Brushes.Transparent;
}

/// <summary>Вариант цвета с отметкой выбора.</summary>
public class ColorVm : Vm
{
    public Media.Brush Brush { get; set; } = null!;
    public int Index;
    private bool _on;
    public bool On { get => _on; set { _on = value; Raise("RingVisibility"); } }
    /// <summary>
    /// Hidden, unlike Collapsed, keeps the ring's layout space, so toggling selection does not
    /// shift neighbouring items.
    /// </summary>
    public Visibility RingVisibility => _on ? Visibility.Visible : Visibility.Hidden;
}

public abstract class Vm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// `CallerMemberName` fills in the calling property's name when no name is passed.
    /// </summary>
    protected void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
