/*
 * Keeps this installation's license in lisans.json, bound to the machine id and sealed with an
 * HMAC whose key is derived from that id, and turns it into a View for callers. ActivateAsync and
 * RefreshAsync ask the license server for a grant, verify its signed lease with the embedded
 * public key, and write the result through Save. Status combines the stored dates with the lease,
 * the clock-rollback checks and any server block into one state. Status, NeedsCheck, Touch and the
 * update steps of ActivateAsync and RefreshAsync work on the stored record under _gate, while the
 * network calls run outside it. The static members seed a clinic's default vaccine protocols and
 * services and create or rename the tenant the license belongs to.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using WELVOLIA.Licensing;

namespace WELVOLIA.Api;

/// <summary>
/// Programın lisansı, kurulduğu bilgisayara bağlanır. Lisans, lisans sunucusunun imzaladığı belgede yazan şirket,
/// şube sayısı ve süre kadar kullanılır; uzatma ve iptal sunucuda yapılır. Lisans dosyası "lisans.json" bilgisayara
/// bağlı olarak imzalanıp saklanır; tarih geri alma, başka bilgisayara kopyalama ya da elle düzenleme algılanır.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Result of Status. State is one of none, blocked, verify, invalid, clock, pending, expired,
    /// offline, expiring or active. Usable is true only for active and expiring while Enforced is
    /// set, and Key holds the masked key, not the full one.
    /// </summary>
    public sealed record View(bool Enforced, string State, bool Usable, string? Company, DateOnly? EndDate,
        int? DaysLeft, string? Key, string MachineId, string? Message, int? Seats);

    /// <summary>
    /// Contents of lisans.json. Every property except Signature goes into Sign in a fixed order.
    /// Any change to a field, including LastSeenUtc, therefore needs a new signature through Save,
    /// or the next Load rejects the file.
    /// </summary>
    private sealed class Stored
    {
        public string Key { get; set; } = "";
        public string Company { get; set; } = "";
        public int Seats { get; set; }
        public DateOnly StartDate { get; set; }
        public DateOnly EndDate { get; set; }
        public string MachineId { get; set; } = "";
        public DateTime ActivatedAtUtc { get; set; }
        public DateTime LastCheckUtc { get; set; }
        /// <summary>Bilgisayarın gördüğü en ileri zaman; tarih geri alındığında algılanır.</summary>
        public DateTime LastSeenUtc { get; set; }
        /// <summary>Sunucunun kesin reddinin (iptal...) mesajı; doluysa program çalışmaz.</summary>
        public string? Blocked { get; set; }
        /// <summary>Lisans sunucusunun imzaladığı belge (kısa süreli vardiya). Bilgisayar burada yazanla çalışır.</summary>
        public string? Lease { get; set; }
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Web defaults give camelCase property names when lisans.json is read and written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// WarnDays is measured against the license end date and LeaseWarnDays against the lease
    /// expiry; 10 days left on the license or 2 days left on the lease both give the expiring
    /// state.
    /// </summary>
    public const int WarnDays = 15;
    public const int LeaseWarnDays = 3;

    private readonly string _path;
    private readonly string _dataFolder;
    private readonly object _gate = new();
    private readonly HashSet<string> _reported = [];   // Sahte denemeleri süreç başına bir kez sunucuya bildir
    private readonly string _serverUrl;
    private readonly string _publicKey;
    private readonly IHttpClientFactory _clients;
    private readonly ILogger<LicenseService> _log;
    private Stored? _stored;
    /// <summary>
    /// Cache for LeaseOf: the last lease token verified and its decoded result, which is null when
    /// verification failed. The signature is then checked once per token rather than on each Status
    /// call.
    /// </summary>
    private string? _checkedToken;
    private LicenseLease? _checkedLease;

    public bool Enforced { get; }
    public string MachineId { get; }

    /// <summary>Lisans sunucusuyla yeniden doğrulama gerekip gerekmediği: belge yoksa ya da bitmesine az kaldıysa.</summary>
    public bool NeedsCheck
    {
        get
        {
            lock (_gate)
            {
                var s = _stored;
                // No record or a server block means there is nothing to renew. Otherwise a missing
                // or unverifiable lease, or one within LeaseWarnDays of expiry, asks for a check;
                // a lease ending in 2.5 days returns true and one ending in 5 days returns false.
                if (s is null || s.Blocked is not null) return false;
                return LeaseOf(s) is not { } lease || (lease.LeaseUntilUtc - DateTime.UtcNow).TotalDays <= LeaseWarnDays;
            }
        }
    }

    public LicenseService(IConfiguration configuration, IHostEnvironment environment, IHttpClientFactory clients,
        ILogger<LicenseService> log)
    {
        // The dependencies used by Report and Http are set before Load at the end, because Load
        // may already report a copied or edited file from inside the constructor.
        _clients = clients; _log = log;
        _dataFolder = DependencyInjection.DataFolder(configuration);
        _path = Path.Combine(_dataFolder, "lisans.json");
        MachineId = MachineIdentity.Get(_dataFolder);
        // Program HER ortamda lisans ister: yerelde/denemede de (tüm güvenlik özellikleriyle test edilebilsin diye),
        // kurulu halde de. Uygulama çalışırken Lisanslar menüsünden etkinleştirilir.
        Enforced = true;
        _serverUrl = configuration["License:ServerUrl"] ?? "https://lisans.example";
        // Sunucunun özel anahtarıyla imzalanır; burada sadece imzayı doğrulayan açık anahtar olur.
        _publicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECdpS3RxQB0yxMhghSl1X7e+75GwLCAI8nkCYC7vn+GCgASwMsoB2cXtuh++QzNOUJWKPS4LDdMO8GszKDawh4Q==";
        // Load returns null for a missing, foreign or edited file, which leaves the service in the
        // none state until ActivateAsync succeeds.
        _stored = Load();
    }

    /// <summary>Sahte/sarkmış lisans denemesini lisans sunucusuna bildirir (süreç başına bir kez olsun).</summary>
    private void Report(string code, string detail, string? key = null)
    {
        // The HashSet check runs under _gate, so only the first report of a given code in this
        // process is logged and sent. Later reports with the same code return here even if their
        // detail differs.
        lock (_gate) { if (!_reported.Add(code)) return; }
        _log.LogWarning("Lisans güvenlik olayı: {Code} {Detail}", code, detail);
        // When no key is passed, the stored key is used. Load passes its key explicitly because
        // _stored is not yet set while the constructor runs.
        LicenseServer.ReportAsync(Http, _serverUrl, key ?? _stored?.Key, MachineId, code, detail);
    }

    /// <summary>Lisansın izin verdiğinden fazla bilgisayar bağlanmak istedi (süreç başına bir kez bildirilir).</summary>
    public void ReportSeatOverflow(string detail) => Report("koltuk_asimi", detail);

    /// <summary>Bu kurulumun kayıtlı (normalleştirilmiş) lisans anahtarı; lisans yoksa null.</summary>
    public string? StoredKey { get { lock (_gate) return _stored?.Key; } }

    /// <summary>
    /// Lisans sunucusunun imzaladığı vardiyayı döndürür — yalnız bu anahtara ve BU bilgisayara aitse. Geçersizse null.
    /// </summary>
    private LicenseLease? LeaseOf(Stored s)
    {
        if (s.Lease is null) return null;
        // Verification runs only when the token differs from the cached one. Callers hold _gate,
        // which keeps the two cache fields consistent with each other.
        if (!ReferenceEquals(s.Lease, _checkedToken) && s.Lease != _checkedToken)
        {
            var checkedToken = s.Lease;
            var decoded = LicenseServer.VerifyLease(s.Lease, _publicKey);
            _checkedToken = checkedToken;
            _checkedLease = decoded;
        }
        var belge = _checkedLease;
        // A cached lease is still checked against the current key and this machine on every call,
        // so a valid lease issued for another key or computer yields null.
        return belge is not null && belge.Key == s.Key && belge.MachineId == MachineId ? belge : null;
    }

    /// <summary>
    /// The HMAC key is the SHA-256 of a string that includes this machine's id, so a file signed on
    /// one computer fails the check on another. Fields are joined with '|' in a fixed order, with
    /// dates as yyyy-MM-dd, so adding, removing or reordering a field invalidates existing files.
    /// </summary>
    private string Sign(Stored s)
    {
        var data = string.Join('|', s.Key, s.Company, s.Seats,
            s.StartDate.ToString("yyyy-MM-dd"), s.EndDate.ToString("yyyy-MM-dd"), s.MachineId,
            s.ActivatedAtUtc.Ticks, s.LastCheckUtc.Ticks, s.LastSeenUtc.Ticks, s.Blocked ?? "", s.Lease ?? "");
        return Convert.ToHexString(HMACSHA256.HashData(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes("WELVOLIA·lisans·" + MachineId + "·LICENSE_FILE_SALT")), Encoding.UTF8.GetBytes(data)));
    }

    private Stored? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Json);
            // A file that cannot be deserialized, or whose key fails the format check, is dropped
            // without a report.
            if (s is null || !LicenseServer.IsValidKey(s.Key)) return null;
            if (s.MachineId != MachineId) { Report("dosya_degisti", "Lisans dosyası başka bir bilgisayardan kopyalanmış.", s.Key); return null; }
            // FixedTimeEquals returns false when the lengths differ, so a truncated or empty
            // signature is rejected just like a wrong one.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(s.Signature), Encoding.ASCII.GetBytes(Sign(s))))
            { Report("imza_bozuk", $"Lisans dosyası elle değiştirilmiş (bitiş {s.EndDate:yyyy-MM-dd}).", s.Key); return null; }
            return s;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    private void Save(Stored s)
    {
        // The signature is recomputed on every save, so callers change the fields first and save
        // afterwards.
        s.Signature = Sign(s);
        // The file is written under a temporary name and then moved over lisans.json, so a write
        // that fails part way leaves the previous file in place.
        var tmp = _path + ".yeni";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        File.Move(tmp, _path, overwrite: true);
        // The in-memory record is replaced only after the file has been written; callers hold
        // _gate.
        _stored = s;
    }

    /// <summary>
    /// The calendar date comes from UTC shifted by Seed.Istanbul rather than from the machine's
    /// local time zone, so day counts do not depend on the computer's zone setting.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Seed.Istanbul);

    public View Status()
    {
        lock (_gate)
        {
            var s = _stored;
            if (s is null)
                return new View(Enforced, "none", !Enforced, null, null, null, null, MachineId,
                    "Program etkinleştirilmemiş. Lisans anahtarınızı girin.", null);

            var key = LicenseServer.Mask(s.Key);
            var now = DateTime.UtcNow;
            var lease = LeaseOf(s);                 // vardiya YALNIZ bu bilgisayara imzalanmış belgedir
            // Program, belgenin sınırları DIŞINA çıkmaz; sunucunun kesin kararı (iptal) her ikisinden öncedir.
            var startDate = lease is null || lease.StartDate <= s.StartDate ? s.StartDate : lease.StartDate;
            var effEnd = lease is null || lease.EndDate >= s.EndDate ? s.EndDate : lease.EndDate;
            var company = lease?.Company is { Length: > 0 } c ? c : s.Company;
            var daysLeft = effEnd.DayNumber - Today.DayNumber;
            // A clock rollback is assumed when now is more than two days behind the latest time
            // seen, or more than one day before the lease was issued. With LastSeenUtc at day 100,
            // a clock at day 97 triggers it and a clock at day 99 does not.
            var clockBack = now < s.LastSeenUtc.AddDays(-2) ||
                            (lease is not null && now < lease.IssuedAtUtc.AddDays(-1));

            // Lisans sunucusunun verdiği belge kısa süreli; çevrimdışı kalınca süresi biter, program durur.
            var leaseLeft = lease is null ? 0.0 : (lease.LeaseUntilUtc - now).TotalDays;

            // The branches are checked in this order, so a server block hides everything else and
            // a clock rollback is reported before pending or expired. A stored record with no
            // lease asks for verification, while a lease that is present but fails LeaseOf is
            // invalid. A daysLeft of 0 still counts as expiring, with the "today" message, and -1
            // is expired.
            var (state, message) =
                s.Blocked is { Length: > 0 } blocked ? ("blocked", blocked)
                : Enforced && lease is null && s.Lease is null
                    ? ("verify", "Lisansın lisans sunucusuyla yeniden doğrulanması gerekiyor. İnternete bağlıyken “Lisansı Yenile”ye basın.")
                : Enforced && lease is null ? ("invalid", "Lisans belgesi doğrulanamadı. Lisans anahtarınızla programı yeniden etkinleştirin.")
                : clockBack ? ("clock", "Bilgisayarın tarihi geri alınmış görünüyor. Tarihi düzeltin ya da internete bağlanıp lisansı yeniden doğrulayın.")
                : Today < startDate ? ("pending", $"Lisans {startDate:dd.MM.yyyy} tarihinde başlayacak.")
                : daysLeft < 0 ? ("expired", $"Lisans süresi {effEnd:dd.MM.yyyy} tarihinde doldu. Yeni lisans anahtarınızı girin.")
                : Enforced && leaseLeft <= 0 ? ("offline", $"Lisans {Math.Max(1, (int)(now - s.LastCheckUtc).TotalDays)} gündür lisans sunucusuyla doğrulanamadı. Programı kullanmaya devam etmek için internete bağlanıp “Lisansı Yenile”ye basın.")
                : daysLeft <= WarnDays ? ("expiring", daysLeft == 0 ? "Lisans süresi bugün doluyor." : $"Lisans süresinin dolmasına {daysLeft} gün kaldı.")
                : Enforced && leaseLeft <= LeaseWarnDays ? ("expiring", $"Lisans {Math.Max(1, (int)Math.Ceiling(leaseLeft))} gün içinde lisans sunucusuyla doğrulanmalı. İnternet bağlantısını denetleyin.")
                : ("active", (string?)null);

            // Both reports go through Report, so repeated Status calls in the same state send
            // nothing new after the first.
            if (state == "invalid") Report("belge_sahte", "Lisans belgesinin imzası tutmuyor.");
            if (state == "clock") Report("saat_geri", $"Bilgisayar saati {now:yyyy-MM-dd HH:mm} UTC; program en son {s.LastSeenUtc:yyyy-MM-dd HH:mm} UTC görmüştü.");
            // Enforced is set to true in the constructor, so only the active and expiring states
            // are usable.
            var usable = !Enforced || state is "active" or "expiring";
            // Seats come from the lease when there is one, otherwise from the file.
            return new View(Enforced, state, usable, company, effEnd, daysLeft, key, MachineId, message,
                lease?.Seats ?? s.Seats);
        }
    }

    // Lisans sunucusuyla konuşur.
    private HttpClient Http => _clients.CreateClient("license");

    /// <summary>
    /// Lisans anahtarını lisans sunucusunda bu bilgisayar için etkinleştirir; sunucunun imzaladığı belge doğrulanırsa
    /// lisans dosyasına yazılır.
    /// </summary>
    public async Task<(bool ok, string message, LicenseGrant? grant)> ActivateAsync(string rawKey, CancellationToken ct)
    {
        // The key is normalized before the format check and is stored in normalized form.
        var key = LicenseServer.NormalizeKey(rawKey);
        if (!LicenseServer.IsValidKey(key))
            return (false, "Lisans anahtarı NESTA-XXXX-XXXX-XXXX biçiminde olmalı.", null);
        // No company is sent on first activation; RefreshAsync sends the stored one.
        var result = await LicenseServer.ActivateAsync(Http, _serverUrl, key, MachineId, null, ct);
        if (!result.Ok || result.Grant is not { } g)
            return (false, result.Message, null);
        if (g.Company.Length == 0)
            return (false, "Bu lisansa kayıtlı bir klinik adı yok; lisans yöneticinize başvurun.", null);
        // The lease must verify with the public key and name this key and this machine. Otherwise
        // nothing is saved and the attempt is reported.
        var lease = LicenseServer.VerifyLease(g.Lease, _publicKey);
        if (lease is null || lease.Key != key || lease.MachineId != MachineId)
        { Report("belge_sahte", "Etkinleştirme yanıtındaki lisans belgesi doğrulanamadı.", key); return (false, "Lisans sunucusunun yanıtı doğrulanamadı. İnternet bağlantınızı ve bilgisayarın tarih-saatini denetleyip yeniden deneyin.", null); }
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            // Company, seats and dates are taken from the verified lease rather than from the
            // grant's own fields, and all three timestamps start at now.
            Save(new Stored { Key = key, Company = lease.Company, Seats = lease.Seats, StartDate = lease.StartDate,
                EndDate = lease.EndDate, MachineId = MachineId, ActivatedAtUtc = now, LastCheckUtc = now, LastSeenUtc = now, Lease = g.Lease });
        }
        _log.LogInformation("Lisans etkinleştirildi: {Company}, bitiş {End}", g.Company, g.EndDate);
        return (true, "", g);
    }

    /// <summary>Lisans sunucusuna sorar; ulaşamazsa (çevrimdışı, kapalı sunucu) stored'a DOKUNMAZ.</summary>
    /// <returns>ok: sunucuya ulaşıldı; changed: lisans durumu değişti.</returns>
    public async Task<(bool ok, bool changed)> RefreshAsync(CancellationToken ct)
    {
        Stored? s;
        // The record is copied under the lock and the server call runs without it, so Status and
        // Touch are not held up during the request.
        lock (_gate) s = _stored;
        if (s is null) return (false, false);

        var result = await LicenseServer.ActivateAsync(Http, _serverUrl, s.Key, MachineId, s.Company, ct);
        // A result that is neither a success nor a rejection means the server was not reached. The
        // file is then left untouched, including LastCheckUtc.
        if (!result.Ok && !result.Rejected) return (false, false);   // ulaşılamadı: hiçbir şey değişmedi

        lock (_gate)
        {
            var cur = _stored;
            // ActivateAsync may have replaced the record during the request; a reply for the older
            // key is then discarded.
            if (cur is null || cur.Key != s.Key) return (true, false);
            var now = DateTime.UtcNow;
            bool changed;
            if (result.Grant is { } g)
            {
                var lease = LicenseServer.VerifyLease(g.Lease, _publicKey);
                // A grant whose lease fails verification is reported and dropped without saving,
                // so LastCheckUtc does not advance.
                if (lease is null || lease.Key != s.Key || lease.MachineId != MachineId)
                { Report("belge_sahte", "Yoklama yanıtındaki lisans belgesi doğrulanamadı."); return (false, false); }
                // Çevrimdışı süre: bendeki önceki belge bitmiş ve hiç yenilenmemişse, kaç gün susmuş olduğu raporlanır.
                if (LeaseOf(cur) is { } eski && eski.LeaseUntilUtc < now)
                    Report("cevrimdisi_sure", $"Program {(int)(now - cur.LastCheckUtc).TotalDays} gün lisans sunucusuna ulaşamadı (belge {eski.LeaseUntilUtc:yyyy-MM-dd} tarihinde bitmişti).");
                // changed is computed before the fields are overwritten. Clearing a block or
                // receiving a first lease also counts as a change.
                changed = cur.Company != lease.Company || cur.EndDate != lease.EndDate || cur.StartDate != lease.StartDate || cur.Blocked is not null || cur.Lease is null;
                // An empty company in the lease keeps the stored name.
                cur.Company = lease.Company.Length > 0 ? lease.Company : cur.Company;
                cur.Seats = lease.Seats;
                cur.StartDate = lease.StartDate;
                cur.EndDate = lease.EndDate;
                cur.Blocked = null;
                cur.Lease = g.Lease;
            }
            else
            {
                // An expiry rejection does not block; it pulls EndDate back to yesterday so that
                // Status reports expired. With EndDate 30 days ahead, EndDate becomes Today minus
                // one and daysLeft is -1. Any other rejection stores the server message as
                // Blocked.
                var blocked = result.Code == "lisans_suresi_doldu" ? null : result.Message;
                changed = cur.Blocked != blocked || (result.Code == "lisans_suresi_doldu" && cur.EndDate >= Today);
                cur.Blocked = blocked;
                if (result.Code == "lisans_suresi_doldu" && cur.EndDate >= Today)
                    cur.EndDate = Today.AddDays(-1);
            }
            // Both timestamps move to now on any answer from the server, which also lifts
            // LastSeenUtc after a clock rollback has been corrected.
            cur.LastCheckUtc = now;
            cur.LastSeenUtc = now;
            Save(cur);
            // Status takes _gate again while this thread already holds it; a C# lock is reentrant,
            // so this does not deadlock.
            if (changed) _log.LogInformation("Lisans durumu güncellendi: {State}", Status().State);
            // Sunucuya canlılık bildirimi gönderilir; sonucu beklenmez.
            if (result.Grant is not null) _ = LicenseServer.HeartbeatAsync(Http, _serverUrl, s.Key, MachineId, CancellationToken.None);
            return (true, changed);
        }
    }

    /// <summary>Görülen en ileri zamanı kaydeder; saat sonradan geri alınırsa bu sayede algılanır.</summary>
    public void Touch()
    {
        lock (_gate)
        {
            var s = _stored;
            // LastSeenUtc only moves forward. A clock that has been set back leaves it unchanged,
            // so Status can detect the gap.
            if (s is null || DateTime.UtcNow <= s.LastSeenUtc) return;
            s.LastSeenUtc = DateTime.UtcNow;
            // Only IOException is swallowed, and the in-memory record has already advanced by
            // then; other exceptions from Save reach the caller.
            try { Save(s); } catch (IOException) { }
        }
    }

    /// <summary>Bir kliniğin protokol/hizmet varsayılanlarını ekler (kurulum ve yönetici oluşturma yolu).</summary>
    public static void AddDefaults(AppDbContext db, Guid tenantId)
    {
        // Türkiye'de kullanılan temel protokoller (rehber niteliğinde; hekim her zaman değiştirebilir).
        foreach (var (species, name, days, firstWeeks, doses, gap) in new[]
        {
            ("Kedi", "Karma aşı", 365, (int?)8, 2, 21), ("Kedi", "Kuduz", 365, (int?)12, 1, 21),
            ("Kedi", "Lösemi (FeLV)", 365, (int?)9, 2, 21), ("Kedi", "İç-dış parazit", 90, (int?)6, 1, 21),
            ("Köpek", "Karma aşı", 365, (int?)8, 3, 21), ("Köpek", "Kuduz", 365, (int?)12, 1, 21),
            ("Köpek", "İç-dış parazit", 90, (int?)6, 1, 21),
            ("Büyükbaş", "Şap", 180, (int?)8, 2, 30), ("Büyükbaş", "Brusella", 365, (int?)16, 1, 21)
        })
            db.VaccineProtocols.Add(new VaccineProtocol { TenantId = tenantId, Species = species, VaccineName = name,
                RepeatDays = days, FirstDoseAgeWeeks = firstWeeks, Doses = doses, DoseIntervalDays = gap });

        // Tek kalemli hizmetler (fiyat/KDV fiyat listesinde girilir).
        foreach (var name in new[] { "Muayene", "Kontrol muayenesi", "Aşı uygulama", "Enjeksiyon", "Tırnak kesimi", "Yatış (günlük)" })
            db.Products.Add(new Product { TenantId = tenantId, Name = name, Category = "Hizmet", Unit = "işlem", IsService = true });
    }

    /// <summary>
    /// Hiç protokolü ve hiç hizmeti olmayan klinikleri varsayılanlarla doldurur; kaç kliniğe eklendiğini döndürür.
    /// </summary>
    public static async Task<int> BackfillDefaultsAsync(AppDbContext db, CancellationToken ct = default)
    {
        var added = 0;
        // Tenants are read with query filters ignored, so every clinic is examined regardless of
        // the current user's scope.
        var tenantIds = await db.Tenants.IgnoreQueryFilters().Select(t => t.Id).ToListAsync(ct);
        foreach (var id in tenantIds)
        {
            // The services query runs only when the tenant has no protocol, so a tenant with
            // protocols is skipped whatever its products are. Products that are not services do
            // not count.
            var hasProtocols = await db.VaccineProtocols.IgnoreQueryFilters().AnyAsync(v => v.TenantId == id, ct);
            // Hiç protokolü ve hizmeti yoksa varsayılanlar eklenir
            var hasServices = !hasProtocols && await db.Products.IgnoreQueryFilters()
                .AnyAsync(p => p.TenantId == id && p.IsService, ct);
            if (!hasProtocols && !hasServices) { AddDefaults(db, id); added++; }
        }
        // The defaults for all filled tenants are saved in one call, and nothing is saved when the
        // count is zero.
        if (added > 0) await db.SaveChangesAsync(ct);
        return added;
    }

    /// <summary>
    /// Lisansı veritabanına uygular: hiç klinik yoksa kliniği, merkez şubeyi, ilk yöneticiyi ve varsayılanları oluşturur;
    /// tek klinik varsa adını lisanstaki adla eşitler. Hata varsa mesajını, yoksa null döndürür.
    /// </summary>
    public static async Task<string?> ApplyAsync(AppDbContext db, CurrentUser current, string company,
        AdminAccount? admin, CancellationToken ct)
    {
        // Tenants are loaded across query filters. Zero tenants triggers first-time setup, one
        // tenant is renamed to match the license, and with two or more nothing changes and null is
        // returned.
        var tenants = await db.Tenants.IgnoreQueryFilters().ToListAsync(ct);

        if (tenants.Count == 0)
        {
            var name = (admin?.Name ?? "").Trim();
            var email = (admin?.Email ?? "").Trim().ToLowerInvariant();
            var password = admin?.Password ?? "";
            // Input is trimmed first. The name must be 2 to 80 characters, the lowercased email 6
            // to 120 characters with an @ and no space, and the password at least 8 characters.
            // The message for the first rule that fails is returned and nothing is written.
            if (name.Length < 2 || name.Length > 80) return "Yönetici adını yazın.";
            if (email.Length < 6 || email.Length > 120 || !email.Contains('@') || email.Contains(' '))
                return "Geçerli bir e-posta adresi yazın (giriş için kullanılır).";
            if (password.Length < 8) return "Şifre en az 8 karakter olmalı.";

            var tenant = new Tenant { Name = company };
            var branch = new Branch { TenantId = tenant.Id, Name = "Merkez" };
            // The initials are the upper-cased first letters of the last two words that start with
            // a letter. A three-word name x y z gives YZ, and a name with no such word falls back
            // to Y.
            var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => char.IsLetter(p[0])).Select(p => char.ToUpperInvariant(p[0])).TakeLast(2));
            var user = new AppUser
            {
                TenantId = tenant.Id, BranchId = branch.Id, Email = email, DisplayName = name,
                Initials = initials.Length > 0 ? initials : "Y", Role = "Yönetici", IsActive = true
            };
            // The password is stored only as an ASP.NET Core Identity hash.
            user.PasswordHash = new Microsoft.AspNetCore.Identity.PasswordHasher<AppUser>().HashPassword(user, password);

            db.Tenants.Add(tenant);
            db.Branches.Add(branch);
            db.Users.Add(user);
            // The defaults and the audit entry are saved in the same SaveChangesAsync call as the
            // tenant, branch and user.
            AddDefaults(db, tenant.Id);
            current.Override = tenant.Id;
            db.Audit.Add(new AuditEntry { TenantId = tenant.Id, UserName = "Kurulum", Action = "Kurulum",
                EntityType = "Lisans", EntityId = "-", Summary = $"{company} için program etkinleştirildi; ilk yönetici: {email}" });
            await db.SaveChangesAsync(ct);
            return null;
        }

        // Tek klinik varsa adı lisanstaki adla eşitlenir.
        if (tenants.Count == 1 && tenants[0].Name != company)
        {
            // The old name is kept before the rename so that the audit entry can show both names.
            var old = tenants[0].Name;
            tenants[0].Name = company;
            current.Override = tenants[0].Id;
            db.Audit.Add(new AuditEntry { TenantId = tenants[0].Id, UserName = "Lisans", Action = "Güncelleme",
                EntityType = "Lisans", EntityId = "-", Summary = $"Klinik adı lisansa göre güncellendi: {old} → {company}" });
            await db.SaveChangesAsync(ct);
        }
        return null;
    }
    /// <summary>
    /// Admin details supplied at first setup; ApplyAsync ignores them when a tenant already exists.
    /// </summary>
    public sealed record AdminAccount(string Name, string Email, string Password);
}
