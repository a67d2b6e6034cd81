/*
 * Finds servers on the local network by sending a fixed UDP request to port 27421. The request
 * goes to the limited broadcast address and to each IPv4 interface's subnet broadcast. JSON
 * replies are then collected until the wait time runs out. Results are keyed by address, so a
 * server that answers several times or through several interfaces appears once, holding its last
 * reply. Any failure, from socket setup to a malformed reply, only shortens the list; no exception
 * reaches the caller.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BigAmbitionsOnline.Core;

/// <summary>
/// Поиск серверов в локальной сети: сервер слушает UDP 27421 и отзывается на
/// запрос. Ищем широковещательными запросами.
/// </summary>
public static class LanScanner
{
    public class Found
    {
        public string Address { get; set; }
        public string SessionName { get; set; }
        public string HostNick { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; }
        public bool Password { get; set; }
        public int Day { get; set; }
    }

    public static async Task<List<Found>> ScanAsync(int waitMs = 1200)
    {
        var result = new Dictionary<string, Found>();
        try
        {
            // Port 0 lets the system pick a free local port, and servers reply to that port.
            using var udp = new UdpClient(0) { EnableBroadcast = true };
            var req = Encoding.UTF8.GetBytes("BATOGETHER_DISCOVER_V1");

            var targets = new List<IPAddress> { IPAddress.Broadcast };
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork || addr.IPv4Mask == null) continue;
                    var ipb = addr.Address.GetAddressBytes();
                    var mask = addr.IPv4Mask.GetAddressBytes();
                    var brd = new byte[4];
                    for (int i = 0; i < 4; i++) brd[i] = (byte)(ipb[i] | ~mask[i]);
                    targets.Add(new IPAddress(brd));
                }

            // Interfaces on the same subnet give the same target, which is sent to once.
            foreach (var t in targets.Distinct())
            {
                // A failed send to one target does not stop the others.
                try { await udp.SendAsync(req, req.Length, new IPEndPoint(t, 27421)); } catch { }
            }

            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < until)
            {
                var wait = until - DateTime.UtcNow;
                var recv = udp.ReceiveAsync();
                // Each receive races the remaining time; when the delay finishes first, scanning
                // ends.
                if (await Task.WhenAny(recv, Task.Delay(wait)) != recv) break;
                var res = recv.Result;
                try
                {
                    // A reply that is not JSON, or has a field of the wrong type, is skipped by
                    // the catch below.
                    var j = JsonDocument.Parse(Encoding.UTF8.GetString(res.Buffer)).RootElement;
                    int port = j.TryGetProperty("port", out var p) ? p.GetInt32() : ServerQuery.DefaultPort;
                    var addr = res.RemoteEndPoint.Address?.ToString() + (port != ServerQuery.DefaultPort ? ":" + port : "");
                    result[addr] = new Found
                    {
                        Address = addr,
                        SessionName = j.TryGetProperty("sessionName", out var sn) ? sn.GetString() : "?",
                        HostNick = j.TryGetProperty("hostNick", out var hn) ? hn.GetString() : "?",
                        Players = j.TryGetProperty("players", out var pl) ? pl.GetInt32() : 0,
                        MaxPlayers = j.TryGetProperty("maxPlayers", out var mp) ? mp.GetInt32() : 0,
                        Password = j.TryGetProperty("password", out var pw) && pw.GetBoolean(),
                        Day = j.TryGetProperty("day", out var dd) ? dd.GetInt32() : 0,
                    };
                }
                catch { }
            }
        }
        catch { }
        return result.Values.ToList();
    }
}
