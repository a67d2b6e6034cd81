/*
 * Talks to a game server over TCP before the game itself connects, covering status, mod download,
 * character list, save download and account authentication. Each call parses the address with
 * TryParse, then RequestAsync opens a fresh connection, sends one frame and returns the first
 * reply frame whose type is not 14 or 15. A frame is a 4-byte length from BitConverter, counting
 * the type byte and payload, then the one-byte type, then the payload, which is usually UTF-8
 * JSON. All public requests except DownloadModAsync turn bad addresses, wrong reply types and
 * exceptions into error text instead of throwing.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;

namespace BigAmbitionsOnline.Core;

public class ServerInfo
{
    public string sessionName { get; set; }
    public string hostNick { get; set; }
    public string gameVersion { get; set; }
    public string modVersion { get; set; }
    public string modHash { get; set; }
    public string modSig { get; set; }
    public string changelog { get; set; }
    public int protocol { get; set; }
    public int players { get; set; }
    public int maxPlayers { get; set; }
    public int day { get; set; }
    public int port { get; set; }
    public bool dedicated { get; set; }
    public bool password { get; set; }
    public long modSize { get; set; }
    public string newCharDifficulty { get; set; }
    public int maxCharacters { get; set; }
    public List<string> nicks { get; set; } = new();
}

public class ServerCharacter
{
    public string charId { get; set; }
    public string name { get; set; }
    public int day { get; set; }
    public float money { get; set; }
    public bool hasSave { get; set; }
    public string lastSeen { get; set; }
    public string portrait { get; set; }
}

public class ServerCharacters
{
    public int max { get; set; }
    public bool firstVisit { get; set; }
    public bool needEmail { get; set; }
    public List<ServerCharacter> chars { get; set; } = new();
}

public class AuthReply
{
    public bool ok { get; set; }
    public string error { get; set; }
    public string step { get; set; }
    public string nick { get; set; }
    public string email { get; set; }
    public string key { get; set; }
    public string purpose { get; set; }
}

/// <summary>
/// Запросы к серверу напрямую, до соединения с игрой: статус для списка,
/// выкачка мода. Формат зеркалит сервер (TCP 27420, кадры с заголовком
/// длины и однобайтным кодом).
/// </summary>
public static class ServerQuery
{
    public const int DefaultPort = 27420;
    /// <summary>
    /// Case-insensitive matching lets the lowercase properties of the reply classes bind JSON names
    /// in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Request codes; a successful reply comes back with the same code, and Reject signals a
    /// refusal.
    /// </summary>
    private const byte LauncherInfo = 40;
    private const byte LauncherFile = 41;
    private const byte LauncherSave = 42;
    private const byte LauncherChars = 43;
    private const byte LauncherAuth = 44;
    private const byte Reject = 3;

    /// <summary>
    /// Accepts "host" or "host:port". Only a single colon counts as a separator, so "::1" is taken
    /// whole as the host with the default port. A port that is not a number or lies outside
    /// 1..65535 fails; e.g. "srv:0" fails and "srv:27500" gives srv and 27500.
    /// </summary>
    public static bool TryParse(string address, out string host, out int port)
    {
        host = null;
        port = DefaultPort;
        if (string.IsNullOrWhiteSpace(address)) return false;
        address = address.Trim();
        int colon = address.LastIndexOf(':');
        if (colon > 0 && address.IndexOf(':') == colon)
        {
            if (!int.TryParse(address.Substring(colon + 1), out port) || port <= 0 || port > 65535) return false;
            host = address.Substring(0, colon);
        }
        else host = address;
        return host.Length > 0;
    }

    /// <summary>
    /// Запрос статуса: (info, pingMs, error). При ошибке info == null, ping == -1.
    /// </summary>
    public static async Task<(ServerInfo info, int pingMs, string error)> InfoAsync(string address, int timeoutMs = 2500)
    {
        if (!TryParse(address, out var host, out var port)) return (null, -1, "неверный адрес");
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var (type, body) = await RequestAsync(host, port, LauncherInfo, timeoutMs);
            // The ping covers the connect and the whole exchange, not only the network round trip.
            int ping = (int)sw.ElapsedMilliseconds;
            // A reply of another type means the server does not handle the status request; the
            // measured ping is still returned.
            if (type != LauncherInfo) return (null, ping, "старая версия мода на сервере");
            var info = JsonSerializer.Deserialize<ServerInfo>(Encoding.UTF8.GetString(body), Json);
            return (info, ping, null);
        }
        catch (TimeoutException) { return (null, -1, "сервер не отвечает"); }
        catch (SocketException) { return (null, -1, "сервер выключен"); }
        catch (EndOfStreamException) { return (null, -1, "старая версия мода на сервере"); }
        catch (Exception ex) { return (null, -1, ex.Message); }
    }

    /// <summary>Выкачать файл мода с сервера.</summary>
    public static async Task<byte[]> DownloadModAsync(string address, int timeoutMs = 30000)
    {
        if (!TryParse(address, out var host, out var port)) throw new Exception("неверный адрес");
        var (type, body) = await RequestAsync(host, port, LauncherFile, timeoutMs);
        // Replies shorter than 1024 bytes are treated as no mod.
        if (type != LauncherFile || body.Length < 1024) throw new Exception("сервер не отдал мод");
        return body;
    }

    /// <summary>Персонажи с прогрессом для выбора при входе.</summary>
    public static async Task<(ServerCharacters info, string error)> CharactersAsync(string address, string nick, string accountHash, int timeoutMs = 10000)
    {
        if (!TryParse(address, out var host, out var port)) return (null, "неверный адрес");
        try
        {
            // The request body is JSON with nick and accountHash fields; the hash comes from
            // AccountHash.
            var req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { nick, accountHash }));
            var (type, body) = await RequestAsync(host, port, LauncherChars, timeoutMs, req);
            if (type == LauncherChars) return (JsonSerializer.Deserialize<ServerCharacters>(Encoding.UTF8.GetString(body), Json), null);
            if (type == Reject)
            {
                string r = null;
                // A Reject body may carry a JSON "reason"; if it is absent or does not parse, a
                // generic refusal message is used.
                try { r = JsonNode.Parse(Encoding.UTF8.GetString(body))?["reason"]?.GetValue<string>(); } catch { }
                return (null, r ?? "сервер отказал");
            }
            // Any other reply type is reported as an outdated server.
            return (null, "сервер старой версии — обнови его");
        }
        catch (TimeoutException) { return (null, "сервер не ответил"); }
        catch (EndOfStreamException) { return (null, "сервер старой версии — обнови его"); }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Архив сейва аккаунта с сервера.</summary>
    public static async Task<(byte[] zip, string error)> DownloadSaveAsync(string address, string nick, string accountHash,
        string? charId = null, int timeoutMs = 30000)
    {
        if (!TryParse(address, out var host, out var port)) return (null, "неверный адрес");
        try
        {
            // charId is sent even when it is null.
            var req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { nick, accountHash, charId }));
            var (type, body) = await RequestAsync(host, port, LauncherSave, timeoutMs, req);
            // The body is returned unchanged as the save archive.
            if (type == LauncherSave) return (body, null);
            if (type == Reject)
            {
                string r = null;
                try { r = JsonNode.Parse(Encoding.UTF8.GetString(body))?["reason"]?.GetValue<string>(); } catch { }
                return (null, r ?? "сервер отказал");
            }
            return (null, "старая версия сервера");
        }
        catch (TimeoutException) { return (null, "сервер не ответил"); }
        catch (EndOfStreamException) { return (null, "старая версия сервера"); }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>Вход, регистрация и подтверждения — через сервер, не через файлы.</summary>
    public static async Task<AuthReply> AuthAsync(string address, object request, int timeoutMs = 10000)
    {
        if (!TryParse(address, out var host, out var port))
            return new AuthReply { error = "неверный адрес" };
        try
        {
            // The request object is serialized as-is, so its property names are the field names
            // the server sees.
            var req = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request));
            var (type, body) = await RequestAsync(host, port, LauncherAuth, timeoutMs, req);
            if (type == LauncherAuth)
                return JsonSerializer.Deserialize<AuthReply>(Encoding.UTF8.GetString(body), Json) ?? new AuthReply { error = "пустой ответ" };
            return new AuthReply { error = "сервер старой версии — регистрация появится после его обновления" };
        }
        catch (TimeoutException) { return new AuthReply { error = "сервер не ответил" }; }
        catch (EndOfStreamException) { return new AuthReply { error = "сервер старой версии — регистрация появится после его обновления" }; }
        catch (Exception ex) { return new AuthReply { error = ex.Message }; }
    }

    // SHA256 от префикса и пароля, base64.
    public static string PassPrehash(string password)
    {
        // An empty password gives an empty string, with no hashing.
        if (string.IsNullOrEmpty(password)) return "";
        // The fixed prefix differs from the one in AccountHash, so the same text gives different
        // results in the two hashes.
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("BAOnline-pass:" + password)));
    }

    // Хэш аккаунта: ник + ключ, выданный сервером при входе.
    public static string AccountHash(string nick, string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        // The nick is trimmed and lowercased as in AccountKeys, so "Bob " and "bob" give the same
        // hash; the key is used exactly as given.
        return Convert.ToBase64String(SHA256.HashData(
            Encoding.UTF8.GetBytes("BAOnline-account:" + (nick ?? "").Trim().ToLowerInvariant() + ":" + key)));
    }

    private static async Task<(byte type, byte[] body)> RequestAsync(string host, int port, byte type, int timeoutMs, byte[] payload = null)
    {
        // One token covers the connect, the write and every read, so timeoutMs limits the whole
        // exchange.
        using var cts = new CancellationTokenSource(timeoutMs);
        using var tcp = new TcpClient { NoDelay = true };
        // Cancellation during the connect becomes TimeoutException, which callers report as no
        // response.
        try { await tcp.ConnectAsync(host, port, cts.Token); }
        catch (OperationCanceledException) { throw new TimeoutException(); }

        using var s = tcp.GetStream();
        payload ??= Array.Empty<byte>();
        var frame = new byte[5 + payload.Length];
        // The length counts the type byte; e.g. a 3-byte payload gives an 8-byte frame whose
        // length field is 4, and an empty payload gives length 1.
        BitConverter.GetBytes(payload.Length + 1).CopyTo(frame, 0);
        frame[4] = type;
        payload.CopyTo(frame, 5);
        await s.WriteAsync(frame, cts.Token);

        try
        {
            // служебные кадры 14 и 15 пропускаем до ответа
            while (true)
            {
                var len = BitConverter.ToInt32(await ReadExact(s, 4, cts.Token), 0);
                // A length below 1 cannot hold a type byte, and anything over 32 MiB is refused;
                // both cases raise IOException, which callers report through their general catch.
                if (len < 1 || len > 32 * 1024 * 1024) throw new IOException("bad frame");
                var frm = await ReadExact(s, len, cts.Token);
                // Frames of type 14 and 15 are skipped, and reading continues until another frame
                // arrives.
                if (frm[0] == 14 || frm[0] == 15) continue;
                // The reply is split into its type byte and a copy of the remaining bytes.
                return (frm[0], frm.AsSpan(1).ToArray());
            }
        }
        catch (OperationCanceledException) { throw new TimeoutException(); }
    }

    /// <summary>
    /// Loops because one read may return fewer bytes than asked. A read of zero means the server
    /// closed the connection, and it raises EndOfStreamException, which callers report as an
    /// outdated server.
    /// </summary>
    private static async Task<byte[]> ReadExact(NetworkStream s, int count, CancellationToken ct)
    {
        var buf = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = await s.ReadAsync(buf.AsMemory(read, count - read), ct);
            if (n <= 0) throw new EndOfStreamException();
            read += n;
        }
        return buf;
    }
}
