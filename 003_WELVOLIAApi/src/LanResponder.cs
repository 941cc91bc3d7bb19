using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using WELVOLIA.Infrastructure;
using WELVOLIA.Lan;

namespace WELVOLIA.Api;

/// <summary>
/// Klinik ağındaki ağ taraması isteklerini karşılayan arka plan hizmeti (UDP).
/// Özel ağdan gelen bir bulma isteği aldığında bilgisayarın adını, kliniğini,
/// cihaz kimliğini ve http portunu yanıtlar. Bir kez başlar, gelen istekleri
/// sürekli bekler ve yanıtlar.
/// </summary>
public sealed class LanResponder(
    IConfiguration configuration,
    IServiceScopeFactory scopes,
    LicenseService license,
    IServer server,
    ILogger<LanResponder> log) : BackgroundService
{
    /// <summary>
    /// Runs once per host lifetime; every exit path ends the service without stopping the rest of
    /// the application.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        int port = configuration.GetValue("Network:DiscoveryPort", 51870);
        UdpClient udp;
        try
        {
            udp = new UdpClient(AddressFamily.InterNetwork);
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException e)
        {
            // Port başkası tarafından dinleniyorsa ağ bulma kullanılmaz; elle adres
            // girmek yine de çalışır. Uygulamanın açılışını engellemeyiz.
            log.LogWarning("Ağ bulma hizmeti başlatılamadı (UDP {Port}): {Message}. " +
                "Ek bilgisayarlar adresi elle girerek bağlanabilir.", port, e.Message);
            return;
        }

        using (udp)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation surfaces here as OperationCanceledException, which ends the
                    // loop below.
                    UdpReceiveResult packet = await udp.ReceiveAsync(ct);
                    // Only the exact payload "WELVOLIA?1" from a private address gets an answer;
                    // anything else, including trailing bytes or another casing, is silently
                    // dropped.
                    if (Encoding.UTF8.GetString(packet.Buffer) != "WELVOLIA?1" ||
                        !LanDiscovery.IsPrivate(packet.RemoteEndPoint.Address)) continue;

                    string machine = Environment.MachineName;
                    // The clinic name is read per probe, so a rename shows up without a restart; a
                    // read failure yields "" rather than dropping the reply.
                    string clinic = await ClinicAsync(ct);
                    // Anonymous properties become JSON keys as named, e.g.
                    // {"machine":…,"clinic":…,"machineId":…,"port":5187}; clients depend on these
                    // names.
                    byte[] answer = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        machine,
                        clinic,
                        machineId = license.MachineId,
                        port = HttpPort()
                    });
                    await udp.SendAsync(answer, answer.Length, packet.RemoteEndPoint);
                }
                catch (OperationCanceledException) { return; }
                catch (SocketException) { /* diğer uçlarda sorun yaşanırsa sessizce geç */ }
            }
        }
    }

    /// <summary>Kestrel'in şu an dinlediği http portu. Hiçbir yerde elle
    /// yazılmaz ki, farklı bir bilgisayarda farklı port ayarı varsa bile doğru
    /// dinlenen port bildirilsin.</summary>
    private int HttpPort() =>
        server.Features.Get<IServerAddressesFeature>()?.Addresses
            .Select(a => Uri.TryCreate(a.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"),
                         UriKind.Absolute, out Uri? u) ? u.Port : 0)
            .FirstOrDefault(p => p > 0) is int listening and > 0 ? listening : 5187;

    /// <summary>Kiracı filtreleri atlanır ve ilk kaydın adı alınır; kayıt yoksa
    /// veya veritabanı okunamıyorsa hata vermez, boş döner.</summary>
    private async Task<string> ClinicAsync(CancellationToken ct)
    {
        try
        {
            using IServiceScope scope = scopes.CreateScope();
            AppDbContext db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Filters are bypassed because no request tenant exists in this background scope.
            return await db.Tenants.IgnoreQueryFilters().Select(t => t.Name).FirstOrDefaultAsync(ct) ?? "";
        }
        catch (Exception e) when (e is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            return "";
        }
    }
}
