using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// Counts and limits how many computers one licence can reach.
///
/// <para>Each connecting computer identifies itself with its own identifier
/// (LicensedDevice.DeviceId), and the licence's seat count includes the main computer.</para>
///
/// <para>Only traffic that did not start on the server itself counts: a loopback connection
/// is the programme talking to its own service.</para>
public sealed class SeatService
{
    private readonly LicenseService license;
    private readonly IConfiguration configuration;
    private readonly IHostEnvironment environment;

    /// Sent by the desktop programme on every request.
    public const string IdHeader = "X-Welvolia-Device";
    public const string NameHeader = "X-Welvolia-Device-Name";

    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps a device id to its last admission time. Ids are lowercased on reading.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _admitted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A device admitted within this window skips the gate and the database, so its LastSeenUtc
    /// moves at most about once per window in this process.
    /// </summary>
    private static readonly TimeSpan SeenEvery = TimeSpan.FromMinutes(5);

    public SeatService(LicenseService license, IConfiguration configuration, IHostEnvironment environment)
    {
        this.license = license;
        this.configuration = configuration;
        this.environment = environment;
    }

    /// How many computers the current licence allows, or null when no licence is enforced
    /// or the licence gives no usable seat count — in which case nothing is counted
    /// and nothing refused.
    public int? Seats
    {
        get
        {
            // In development, Seats:Limit overrides the licence.
            if (environment.IsDevelopment() && configuration.GetValue<int?>("Seats:Limit") is { } dev) return dev;
            if (!license.Enforced) return null;
            var status = license.Status();
            // An unusable status, or a missing, zero or negative seat count, turns counting off.
            return status is { Usable: true } && status.Seats is { } seats && seats > 0 ? seats : null;
        }
    }

    /// True for anything other than the studio computer's own programme.
    public bool IsRemote(HttpContext http)
    {
        // Lets loopback testing act as a remote computer, but only for requests carrying one of
        // these headers.
        if (environment.IsDevelopment() && configuration.GetValue("Seats:TreatLoopbackAsRemote", false))
            return http.Request.Headers.ContainsKey(IdHeader) || http.Request.Headers.ContainsKey("X-Welvolia-Remote");

        var ip = http.Connection.RemoteIpAddress;
        // An unknown remote address is treated as the studio's own.
        return ip is not null && !IPAddress.IsLoopback(ip);
    }

    /// The identifier the desktop programme sent, or null when it sent none or an invalid one.
    public static string? ReadId(HttpContext http)
    {
        var id = http.Request.Headers[IdHeader].ToString().Trim();
        // Must be 16–64 ASCII letters or digits. Lowercasing makes ids that differ only in case
        // the same device.
        return id.Length is >= 16 and <= 64 && id.All(char.IsAsciiLetterOrDigit) ? id.ToLowerInvariant() : null;
    }

    private static string ReadName(HttpContext http)
    {
        var raw = http.Request.Headers[NameHeader].ToString();
        // The name arrives percent-encoded. Malformed encoding leaves the raw text.
        try { raw = Uri.UnescapeDataString(raw); }
        catch (UriFormatException) { }

        var name = new string(raw.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // Control characters are dropped, an empty name becomes the placeholder, and the result is
        // capped at 60 characters.
        return name.Length == 0 ? "Adsız bilgisayar" : name[..Math.Min(name.Length, 60)];
    }

    /// Seat check for one remote request. The returned string is sent back to the client
    /// unchanged, so it is written for the studio's manager — not for a developer.
    public async Task<string?> AdmitAsync(HttpContext http, AppDbContext db, CancellationToken ct)
    {
        if (Seats is not { } seats) return null;

        var id = ReadId(http);
        if (id is null)
            return "Bu bilgisayardaki WELVOLIA programı güncel değil. Ana bilgisayardaki sürümün kurulum dosyasını bu bilgisayarda da çalıştırın.";

        var now = DateTime.UtcNow;
        if (_admitted.TryGetValue(id, out var seen) && now - seen < SeenEvery) return null;

        // Without the gate two concurrent requests from new computers could both pass
        // under the limit and both be added.
        await _gate.WaitAsync(ct);
        try
        {
            // Removed devices are ignored, so a removed computer comes back as new and needs a
            // free seat.
            var device = await db.LicensedDevices.FirstOrDefaultAsync(d => d.DeviceId == id && d.RemovedUtc == null, ct);
            if (device is null)
            {
                var inUse = await db.LicensedDevices.CountAsync(d => d.RemovedUtc == null, ct);
                // For example, 3 seats leave 2 for other computers. With 1 seat every new remote
                // computer is refused.
                var free = Math.Max(seats - 1, 0); // one computer is always the studio's own
                if (inUse >= free)
                {
                    var turnedAway = ReadName(http);
                    // id[..8] cannot overrun, since ReadId admits only ids of 16 or more
                    // characters.
                    license.ReportSeatOverflow($"Lisans {seats} bilgisayar; {inUse + 1} bilgisayar bağlı. Reddedilen: {turnedAway} ({id[..8]})");
                    return seats == 1
                        ? "Lisansınız tek bilgisayar içindir; ek bilgisayar bağlanamaz. Daha fazla bilgisayar için lisansınızı yükseltin."
                        : $"Lisansınız {seats} bilgisayar içindir (ana bilgisayar dahil) ve hepsi kullanımda. Yönetici, ana bilgisayarda Ayarlar > Bağlı Bilgisayarlar'dan birini çıkarabilir; daha fazla bilgisayar için lisansınızı yükseltin.";
                }

                device = new LicensedDevice { DeviceId = id, Name = ReadName(http), FirstSeenUtc = now };
                db.LicensedDevices.Add(device);
            }
            else
            {
                // The computer's name is sent on every request so a rename is picked up;
                // only a reading that says something is kept.
                var name = ReadName(http);
                // The placeholder never overwrites a stored name.
                if (name != "Adsız bilgisayar") device.Name = name;
            }

            device.LastSeenUtc = now;
            await db.SaveChangesAsync(ct);
            // The device is cached only after the save succeeds, so a failed save means the next
            // request is checked again.
            _admitted[id] = now;
            return null;
        }
        finally { _gate.Release(); }
    }

    /// Drops a computer from the admission cache so its next request is checked again.
    public void Forget(string deviceId) => _admitted.TryRemove(deviceId, out _);

}
