/*
 * Finds WELVOLIA hosts on the local network by broadcasting a fixed UDP request and collecting
 * JSON replies until a timeout, and classifies addresses as private or not. FindAsync sends to the
 * global broadcast address, to loopback and to each active card's subnet broadcast, which
 * Broadcast computes from Unicast's addresses. Each reply is then turned into a LanServer by
 * Parse. Errors are swallowed at every step, so a machine without networking simply gets fewer
 * results or none.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WELVOLIA.Lan;

/// <summary>Ağda bulunan bir ana bilgisayar (LanResponder'ın yanıtı).</summary>
public sealed record LanServer(string Url, string Id, string Clinic, string Name);

/// <summary>Klinik ağındaki WELVOLIA sunucularını UDP ile bulur; özel ağ adreslerini tanır.</summary>
public static class LanDiscovery
{
    private const string Request = "WELVOLIA?1";

    /// <summary>Özel ağ (10/8, 172.16/12, 192.168/16), link-local, IPv6 ULA ve geri döngü adresleri.</summary>
    public static bool IsPrivate(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address)) return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal;
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254);
    }

    /// <summary>Bu bilgisayarın açık ağ kartlarındaki özel IPv4 adresleri (geri döngü hariç).</summary>
    public static IReadOnlyList<IPAddress> LocalAddresses() =>
        Unicast().Select(u => u.Address).Distinct().ToList();

    /// <summary>
    /// "WELVOLIA?1" isteğini ağa (ve bu bilgisayara) yayınlar, süre dolana dek gelen yanıtları toplar.
    /// Hata atmaz; bulunamazsa boş liste döner.
    /// </summary>
    public static async Task<IReadOnlyList<LanServer>> FindAsync(int timeoutMs, int udpPort)
    {
        var found = new List<LanServer>();
        try
        {
            using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
            // Port 0 lets the system choose a free local port, and replies come back to that port.
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            var request = Encoding.UTF8.GetBytes(Request);
            var targets = new List<IPAddress> { IPAddress.Broadcast, IPAddress.Loopback };
            targets.AddRange(Unicast().Select(Broadcast));
            // Distinct removes repeated targets, for example when two cards share a subnet.
            foreach (var target in targets.Distinct())
            {
                try { await udp.SendAsync(request, request.Length, new IPEndPoint(target, udpPort)); }
                catch (SocketException) { /* bu kart yayın yapamıyor; diğerleri denenir */ }
            }

            // The timeout covers only the receive phase, which starts after all sends have been
            // made.
            using var cts = new CancellationTokenSource(timeoutMs);
            while (!cts.IsCancellationRequested)
            {
                UdpReceiveResult packet;
                try { packet = await udp.ReceiveAsync(cts.Token); }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { continue; }
                if (Parse(packet) is not { } server) continue;
                // Aynı sunucu hem geri döngüden hem ağdan yanıt verebilir: ağ adresi ağdaki diğerleri için geçerli olduğundan o kalır.
                var index = found.FindIndex(s => s.Id == server.Id && s.Id.Length > 0 || s.Url == server.Url);
                // A duplicate replaces the stored entry only when the new reply came from a
                // non-loopback address and the stored entry points at 127.0.0.1.
                if (index < 0) found.Add(server);
                else if (IPAddress.IsLoopback(packet.RemoteEndPoint.Address) is false
                         && found[index].Url.Contains("127.0.0.1", StringComparison.Ordinal)) found[index] = server;
            }
        }
        catch (SocketException) { /* ağ yok */ }
        // Everything gathered before a socket failure is still returned.
        return found;
    }

    private static LanServer? Parse(UdpReceiveResult packet)
    {
        try
        {
            using var doc = JsonDocument.Parse(packet.Buffer);
            var root = doc.RootElement;
            // Non-object JSON and replies without an integer port are ignored by returning null,
            // and so are buffers that fail to parse.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("port", out var portValue) || !portValue.TryGetInt32(out var port)) return null;
            var host = packet.RemoteEndPoint.Address;
            if (host.IsIPv4MappedToIPv6) host = host.MapToIPv4();
            return new LanServer($"http://{host}:{port}", Text(root, "machineId"), Text(root, "clinic"), Text(root, "machine"));
        }
        catch (JsonException) { return null; }
    }

    private static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static IEnumerable<UnicastIPAddressInformation> Unicast()
    {
        NetworkInterface[] cards;
        try { cards = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { yield break; }
        foreach (var card in cards)
        {
            // Only cards that are up and not loopback are considered, and only their private IPv4
            // addresses are yielded; if the interface list cannot be read, nothing is yielded.
            if (card.OperationalStatus != OperationalStatus.Up || card.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            IPInterfaceProperties properties;
            try { properties = card.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }
            foreach (var u in properties.UnicastAddresses)
                if (u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address) && IsPrivate(u.Address))
                    yield return u;
        }
    }

    /// <summary>Kartın alt ağ yayın adresi (ör. 192.168.1.255).</summary>
    private static IPAddress Broadcast(UnicastIPAddressInformation u)
    {
        var address = u.Address.GetAddressBytes();
        // A card that reports no IPv4 mask is treated as /24.
        var mask = u.IPv4Mask?.GetAddressBytes() ?? [255, 255, 255, 0];
        var result = new byte[4];
        for (var i = 0; i < 4; i++) result[i] = (byte)(address[i] | ~mask[i]);
        return new IPAddress(result);
    }
}
