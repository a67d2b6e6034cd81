/*
 * Stores account keys in a JSON file accounts.json under Paths.LauncherData. Each key is filed
 * under a lowercase nick and a normalized address, and every key ever seen also goes into a flat
 * known list. The file is loaded lazily on the first access to D and rewritten whole after each
 * change. Read and write errors are swallowed, so an unreadable file behaves as an empty store.
 * Candidates orders the stored keys so the likeliest ones are tried first.
 */
using System.IO;
using System.Text.Json;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Ключ-пароль аккаунта. Где мы видели правильный ключ — запоминаем
/// (адрес + персонаж), чтобы когда смена имени отрезает старый ключ
/// от имени, идти на сервер сразу с нужным, без промахов.
/// </summary>
public static class AccountKeys
{
    private class Data
    {
        public Dictionary<string, string> keys { get; set; } = new();
        public List<string> known { get; set; } = new();
    }

    /// <summary>
    /// Cached store; stays null until D first loads it.
    /// </summary>
    private static Data? _d;

    private static string FilePath => Path.Combine(Paths.LauncherData, "accounts.json");

    private static Data D
    {
        get
        {
            if (_d != null) return _d;
            try
            {
                if (File.Exists(FilePath))
                    _d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
            }
            catch { }
            // Also covers a file that is missing or deserializes to null.
            return _d ??= new Data();
        }
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.LauncherData);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(D, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
        }
        catch { }
    }

    /// <summary>
    /// Parsed addresses become host:port with the default port filled in, so "Srv" and "srv:27420"
    /// share a key; input that fails to parse is only trimmed and lowercased.
    /// </summary>
    public static string NormAddress(string address)
        => ServerQuery.TryParse(address, out var host, out var port)
            ? $"{host.Trim().ToLowerInvariant()}:{port}"
            : (address ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Gives "nick@host:port"; e.g. nick " Bob " with address "Srv" yields "bob@srv:27420".
    /// </summary>
    private static string Key(string nick, string address)
        => $"{(nick ?? "").Trim().ToLowerInvariant()}@{NormAddress(address)}";

    public static string? Get(string nick, string address)
        => D.keys.TryGetValue(Key(nick, address), out var k) && !string.IsNullOrEmpty(k) ? k : null;

    public static void Set(string nick, string address, string key)
    {
        // Empty keys are never stored or remembered.
        if (string.IsNullOrEmpty(key)) return;
        D.keys[Key(nick, address)] = key;
        Remember(key);
        Save();
    }

    public static void Remember(string key)
    {
        if (string.IsNullOrEmpty(key) || D.known.Contains(key)) return;
        D.known.Add(key);
        Save();
    }

    /// <summary>
    /// Ключи для прохода: сперва точный (ник@адрес), потом все известные
    /// на этом сервере, потом остальные. Дубликаты убираем.
    /// </summary>
    public static List<string> Candidates(string nick, string address, IEnumerable<string>? extra)
    {
        var list = new List<string>();
        // Keeps the first occurrence and drops later duplicates, so list order is the priority
        // order.
        void add(string? k) { if (!string.IsNullOrEmpty(k) && !list.Contains(k)) list.Add(k); }
        add(Get(nick, address));
        var suffix = "@" + NormAddress(address);
        // Keys saved for other nicks on the same server come second, which covers a renamed
        // character on that server.
        foreach (var kv in D.keys) if (kv.Key.EndsWith(suffix)) add(kv.Value);
        foreach (var k in extra ?? System.Linq.Enumerable.Empty<string>()) add(k);
        // After the caller's extra keys come keys from every server, then the known list, which
        // may hold keys never tied to an address.
        foreach (var kv in D.keys) add(kv.Value);
        foreach (var k in D.known) add(k);
        return list;
    }
}
