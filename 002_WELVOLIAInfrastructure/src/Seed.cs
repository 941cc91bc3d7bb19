/*
 * Fills an empty database with one demo clinic tenant, its branch, staff, owners, animals, stock,
 * appointments, invoices, examinations, expenses and farm herds, all under the tenant's id.
 * RunAsync builds rows through small local helper functions that add each entity to the context.
 * The helpers read shared locals (the tenant id, the branch, today's date, the admin user), so
 * those locals must exist before the helpers run. The 45-day history draws from a seeded Random,
 * so the same sequence of draws repeats in the same call order. Nothing reaches the database until
 * the single SaveChangesAsync at the end.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;

namespace WELVOLIA.Infrastructure;

/// <summary>
/// Örnek demo verisi. Raporlar boş çıkmasın diye
/// son 45 gün için geriye dönük randevu/fatura üretilir.
/// </summary>
public static class Seed
{
    /// <summary>İstanbul Standart Saati — randevular bu arayüzde tutulur, DB'de UTC.</summary>
    public static readonly TimeSpan Istanbul = TimeSpan.FromHours(3);

    /// <summary>
    /// Seeds the demo data only if the Tenants table is empty. Every user gets the same
    /// defaultPassword, hashed per user. Rows are only tracked by the context until the final
    /// SaveChangesAsync.
    /// </summary>
    public static async Task RunAsync(AppDbContext db, string defaultPassword)
    {
        // Any existing tenant makes the whole method a no-op, so a second run on a seeded database
        // adds nothing and does not check whether the earlier seed was complete.
        if (await db.Tenants.AnyAsync()) return;

        // "Today" is the Istanbul calendar date at the fixed +3 hour offset. At 22:30 UTC this is
        // already the next day, and every relative date below (birth dates, due dates, expiries,
        // invoice numbers) counts from it.
        var today = DateOnly.FromDateTime(DateTime.UtcNow + Istanbul);
        var tenant = new Tenant
        {
            Name = "WELVOLIA Merkez Klinik",
            Phone = "0 (212) 555 01 01",
            Email = "merkez@welvolia.example",
            Address = "Örnek Mah. Klinik Sok. No: 12, Silivri / İstanbul"
        };
        // The tenant id is read once here and copied into TenantId on every row created below,
        // including the rows made inside the local helpers.
        var t = tenant.Id;
        db.Tenants.Add(tenant);

        var branch = new Branch { TenantId = t, Name = "Merkez Klinik" };
        db.Branches.Add(branch);

        var hasher = new PasswordHasher<AppUser>();
        // Local factory for staff users: it fills the user, hashes defaultPassword against that
        // user instance, registers the user with the context and returns it, so callers keep only
        // the users they reference later.
        AppUser U(string email, string name, string initials, string role, bool active = true)
        {
            var u = new AppUser
            {
                TenantId = t,
                BranchId = branch.Id,
                Email = email,
                DisplayName = name,
                Initials = initials,
                Role = role,
                IsActive = active
            };
            // The hash is computed after the object is built because PasswordHasher takes the user
            // instance as an argument.
            u.PasswordHash = hasher.HashPassword(u, defaultPassword);
            db.Users.Add(u);
            return u;
        }

        // Only admin and vet2 are kept. Admin is recorded as the vaccinator, the stock mover and
        // the payment taker. The two vets are mapped to appointment columns 0 and 1 and alternate
        // on examinations.
        var admin = U("yonetici@welvolia.example", "Vet. Hek. Y. K.", "YK", "Yönetici");
        var vet2 = U("hekim@welvolia.example", "Vet. Hek. E. A.", "EA", "Hekim");
        U("sekreter@welvolia.example", "Selin T.", "ST", "Sekreter");
        // The technician is created with IsActive false, so the seed holds one inactive account
        // next to three active ones.
        U("teknisyen@welvolia.example", "Mert D.", "MD", "Teknisyen", active: false);

        // ── Sahipler ve hayvanlar ───────────────────
        Owner O(string name, string phone)
        {
            // Each owner is stamped with consent at the current UTC time and with messaging
            // consent switched on.
            var o = new Owner
            {
                TenantId = t, FullName = name, Phone = phone,
                KvkkConsentAtUtc = DateTime.UtcNow, MessagingConsent = true
            };
            db.Owners.Add(o);
            return o;
        }

        // Local factory for companion and farm animals. The Owner navigation is set as well as
        // OwnerId, because later code reads patient.Owner.FullName from these in-memory objects.
        Animal A(Owner o, string name, string species, string breed, string sex, int years,
                 decimal kg, string idNo, string status, string tone,
                 string? photo = null, string? alert = null, int lastVisitDaysAgo = 0,
                 string idType = "Mikroçip")
        {
            // Neutered is true for every species except "Büyükbaş". BirthDate subtracts the years
            // and then 40 more days, e.g. years 3 gives today minus 3 years minus 40 days.
            // LastVisitUtc is the current time minus lastVisitDaysAgo.
            var an = new Animal
            {
                TenantId = t, BranchId = branch.Id, OwnerId = o.Id, Owner = o,
                Name = name, Species = species, Breed = breed, Sex = sex,
                Neutered = species != "Büyükbaş", BirthDate = today.AddYears(-years).AddDays(-40),
                WeightKg = kg, IdentifierType = idType, IdentifierNo = idNo,
                Status = status, Tone = tone, PhotoKey = photo, Alert = alert,
                LastVisitUtc = DateTime.UtcNow.AddDays(-lastVisitDaysAgo)
            };
            db.Animals.Add(an);
            return an;
        }

        // Luna is the only animal with both a photo key and an allergy alert, and her last visit
        // is today (0 days ago).
        var luna = A(O("Ayşe Demir", "0 (555) 010 11 22"), "Luna", "Kedi", "Tekir", "Dişi", 3, 4.2m,
            "900 114 000 208 317", "Sağlıklı", "teal", "luna", "Penisilin alerjisi", 0);
        var max = A(O("Selin Kara", "0 (555) 010 23 34"), "Max", "Köpek", "Golden Retriever", "Erkek", 5, 31.5m,
            "900 114 000 311 902", "Lab bekliyor", "indigo", "max");
        var pamuk = A(O("Mert Aydın", "0 (555) 010 35 46"), "Pamuk", "Kedi", "Van Kedisi", "Dişi", 2, 3.8m,
            "900 114 000 452 118", "Muayenede", "emerald", "pamuk");
        var zeytin = A(O("Can Polat", "0 (555) 010 47 58"), "Zeytin", "Köpek", "Beagle", "Erkek", 1, 9.4m,
            "900 114 000 520 644", "Yeni kayıt", "amber", "zeytin", lastVisitDaysAgo: 3);
        var tarcin = A(O("Deniz Öz", "0 (555) 010 59 60"), "Tarçın", "Kedi", "Sarman", "Erkek", 4, 5.1m,
            "900 114 000 198 730", "Sağlıklı", "amber", "tarcin", lastVisitDaysAgo: 7);
        var boncuk = A(O("Hakan Yıldız", "0 (555) 010 61 72"), "Boncuk", "Köpek", "Kangal", "Dişi", 6, 48m,
            "900 114 000 087 455", "Tedavide", "coral", alert: "Kronik eklem ağrısı", lastVisitDaysAgo: 11);
        // This owner is kept in a variable because it owns two cattle and is also the customer on
        // the first invoice.
        var yilmaz = O("Yılmaz İşletmesi", "0 (555) 010 73 84");
        var sarikiz = A(yilmaz, "Sarıkız", "Büyükbaş", "Simental", "Dişi", 4, 612m, "TR 34 000 128 4471",
            "Gebe", "violet", lastVisitDaysAgo: 14, idType: "Küpe");
        A(yilmaz, "Karakız", "Büyükbaş", "Holstein", "Dişi", 3, 574m, "TR 34 000 128 4502", "Sağlıklı", "indigo", lastVisitDaysAgo: 14, idType: "Küpe");

        // Luna'nın kilo serisi (spark)
        decimal[] weights = { 3.6m, 3.8m, 3.9m, 4.0m, 4.1m, 4.1m, 4.2m };
        // Seven monthly weights for Luna. MeasuredOn is today plus (i - 6) months, so i = 0 falls
        // six months ago and i = 6, at 4.2 kg, falls on today.
        for (var i = 0; i < weights.Length; i++)
            db.Weights.Add(new WeightRecord
            {
                TenantId = t, AnimalId = luna.Id, MeasuredOn = today.AddMonths(i - 6), WeightKg = weights[i]
            });

        // ── Aşı protokolleri ────────────────────────
        foreach (var (s, v, repeat, first, doses, intervalDays) in new (string, string, int, int?, int, int)[]
                     {
                         ("Kedi", "Karma aşı", 365, 8, 2, 21),
                         ("Kedi", "Kuduz", 365, 12, 1, 21),
                         ("Kedi", "Lösemi (FeLV)", 365, 9, 2, 21),
                         ("Kedi", "İç-dış parazit", 90, 6, 1, 21),
                         ("Köpek", "Karma aşı", 365, 8, 3, 21),
                         ("Köpek", "Kuduz", 365, 12, 1, 21),
                         ("Köpek", "İç-dış parazit", 90, 6, 1, 21),
                         ("Büyükbaş", "Şap", 180, 8, 2, 30),
                         ("Büyükbaş", "Brusella", 365, 16, 1, 21),
                     })
            db.VaccineProtocols.Add(new VaccineProtocol
            {
                TenantId = t, Species = s, VaccineName = v, RepeatDays = repeat,
                FirstDoseAgeWeeks = first, Doses = doses, DoseIntervalDays = intervalDays
            });

        // ── Aşı kayıtları (gecikmiş/bugün/yakın/gelecek dağılımı) ──
        void V(Animal an, string name, int appliedDaysAgo, int? dueInDays)
        {
            // A negative appliedDaysAgo marks a pending dose: AppliedOn and AppliedByUserId stay
            // null. A null dueInDays leaves DueOn empty. For example, V(luna, "Kuduz", -1, 12) is
            // a pending dose due 12 days from today.
            db.Vaccinations.Add(new Vaccination
            {
                TenantId = t, AnimalId = an.Id, VaccineName = name,
                AppliedOn = appliedDaysAgo < 0 ? null : today.AddDays(-appliedDaysAgo),
                DueOn = dueInDays is null ? null : today.AddDays(dueInDays.Value),
                AppliedByUserId = appliedDaysAgo < 0 ? null : admin.Id
            });
        }

        // Applied records carry no due date. Pending ones are spread over overdue (-9), today (0),
        // soon (5, 8, 12, 20) and later (51, 95) offsets.
        V(luna, "Karma aşı", 54, null);
        V(luna, "Kuduz", -1, 12);
        V(luna, "Lösemi (FeLV)", -1, 51);
        V(luna, "İç-dış parazit", -1, 8);
        // Max has two separate records for the same vaccine: one applied 270 days ago and one
        // pending dose due in 95 days.
        V(max, "Karma aşı", 270, null);
        V(max, "Karma aşı", -1, 95);
        V(pamuk, "Karma aşı", -1, 0);             // bugün
        V(zeytin, "Karma aşı", -1, 5);
        V(tarcin, "Kuduz", 120, null);
        V(boncuk, "Kuduz", -1, -9);               // gecikmiş
        V(sarikiz, "Şap", -1, 20);

        // ── Ürünler, hizmetler ve stok ──────────────
        var products = new List<Product>();
        // Services go into their own list, so the history loop can pick goods and services with
        // different odds.
        var services = new List<Product>();
        // Barcode counter. It advances only for goods, so the twelve goods get sequence numbers 1
        // to 12 in call order.
        int barcodeNo = 0;

        // Local factory for goods and services. The arguments are name, category, opening
        // quantity, unit, minimum quantity, sale price and an optional expiry offset in days.
        Product P(string name, string cat, decimal qty, string unit, decimal min, decimal price,
                  int? expiresInDays = null, string? group = null, bool service = false)
        {
            // PurchasePrice is the sale price times 0.62, rounded to two decimals, e.g. 310 gives
            // 192.20. That value is also the unit cost of the opening stock movement.
            var p = new Product
            {
                TenantId = t,
                Name = name,
                Category = cat,
                Unit = unit,
                MinQuantity = min,
                SalePrice = price,
                // Demo veride alış fiyatı satışın %62'si.
                PurchasePrice = Math.Round(price * 0.62m, 2),
                IsService = service,
                DrugGroup = group
            };
            // Only goods get a barcode; services keep whatever default the entity gives them.
            if (!service)
                p.Barcode = SampleBarcode(++barcodeNo);
            db.Products.Add(p);
            (service ? services : products).Add(p);
            // Services return here, so they never get a stock lot or a stock movement.
            if (service) return p;
            // The lot number comes from Random.Shared rather than the seeded generator, so it
            // differs between runs. Next(10000, 99999) yields 10000 to 99998. A null expiry offset
            // leaves ExpiresOn empty.
            var lot = new StockLot
            {
                TenantId = t, ProductId = p.Id, LotNo = $"L{Random.Shared.Next(10000, 99999)}",
                ExpiresOn = expiresInDays is null ? null : today.AddDays(expiresInDays.Value)
            };
            // The lot is added before the movement that refers to it through LotId.
            db.StockLots.Add(lot);
            // The opening quantity is recorded as a single "Giriş" movement at purchase cost,
            // attributed to admin. The product row itself is not given a quantity here.
            db.StockMovements.Add(new StockMovement
            {
                TenantId = t, ProductId = p.Id, LotId = lot.Id, Quantity = qty,
                Type = "Giriş", UnitCost = p.PurchasePrice, Reason = "Açılış stoğu",
                UserId = admin.Id, UserName = admin.DisplayName
            });
            // Goods end up with a product row, one lot and one movement each.
            return p;
        }

        // The opening quantity 6 is below the minimum of 20. Several goods below (maropitant 4/10,
        // antiparasitic 22/30, IV set 35/40, gloves 6/8, suture 7/12) also start under their
        // minimum.
        P("Karma aşı (DHPPi)", "Aşı", 6, "doz", 20, 310, 108);
        P("Kuduz aşısı", "Aşı", 9, "doz", 20, 240, 68);
        P("Maropitant enjektabl", "İlaç", 4, "flakon", 10, 890, 277);
        // This is the only product with a drug group, set to the same group name as the allergy
        // recorded on Luna. It expires in 12 days.
        P("Amoksisilin 250 mg", "İlaç", 14, "kutu", 12, 185, 12, group: "Penisilin");
        P("Antiparaziter damla", "İlaç", 22, "adet", 30, 260, 205);
        P("Serum seti (IV)", "Sarf", 35, "adet", 40, 45, 715);
        // No expiry offset is passed, so this lot's ExpiresOn is null.
        P("Steril eldiven (M)", "Sarf", 6, "kutu", 8, 220);
        P("Dikiş ipliği 3/0", "Sarf", 7, "adet", 12, 130, 683);
        P("Lösemi aşısı (FeLV)", "Aşı", 24, "doz", 15, 420, 23);
        P("Sindirim diyet maması 2 kg", "Mama", 11, "paket", 6, 640, 25);
        P("Probiyotik pasta", "İlaç", 18, "tüp", 10, 195, 160);
        P("Enjektör 2 ml", "Sarf", 480, "adet", 200, 3);

        // Services are created with quantity 0, minimum 0 and unit "işlem" through the same
        // factory with service: true, so they get no barcode, lot or movement.
        foreach (var (name, price) in new[]
                     {
                         ("Muayene", 650m), ("Enjeksiyon uygulaması", 120m), ("Tam kan sayımı", 720m),
                         ("Dışkı analizi", 350m), ("Karın ultrasonu", 1100m), ("Tırnak kesimi", 150m),
                         ("Diş taşı temizliği", 2400m)
                     })
            P(name, "Hizmet", 0, "işlem", 0, price, service: true);

        // ── Bugün için randevular ──────────────────
        void R(int col, string clock, int minutes, string name, string owner, string type,
               string reason, string status, Animal? animal = null)
        {
            // Resource is the calendar column. Column 0 maps to admin, column 1 to vet2, and any
            // other column (here 2) has no vet. The clock text is Istanbul time, and Utc()
            // subtracts three hours, so "09:00" today is stored as 06:00 on the same date.
            db.Appointments.Add(new Appointment
            {
                TenantId = t, BranchId = branch.Id, Resource = col,
                StartUtc = Utc(today, clock), DurationMinutes = minutes,
                AnimalId = animal?.Id, DisplayName = name, OwnerName = owner,
                Type = type, Reason = reason, Status = status,
                VetUserId = col switch { 0 => admin.Id, 1 => vet2.Id, _ => (Guid?)null }
            });
        }

        // Only patients built above are linked through the animal argument. Names such as Mia or
        // Karamel are display-only appointments with a null AnimalId.
        R(0, "09:00", 30, "Luna", "Ayşe Demir", "Kontrol", "Kontrol muayenesi", "Tamamlandı", luna);
        R(0, "09:30", 30, "Pamuk", "Mert Aydın", "Aşı", "Karma aşı uygulaması", "Tamamlandı", pamuk);
        R(0, "10:15", 45, "Pamuk", "Mert Aydın", "Muayene", "İştahsızlık ve kusma", "Muayenede", pamuk);
        R(0, "11:15", 30, "Zeytin", "Can Polat", "Aşı", "Karma 2. doz", "Bekliyor", zeytin);
        R(0, "13:30", 30, "Mia", "Elif Şahin", "Muayene", "Kaşıntı şikâyeti", "Planlandı");
        R(0, "14:15", 30, "Tarçın", "Deniz Öz", "Kontrol", "Diş kontrolü", "Planlandı", tarcin);
        R(0, "15:00", 45, "Karamel", "Burak Tunç", "Muayene", "Topallama", "Onay bekliyor");
        R(0, "16:15", 30, "Fıstık", "Zehra Koç", "Aşı", "Kuduz aşısı", "Planlandı");

        R(1, "08:30", 30, "Duman", "Okan Er", "Muayene", "Öksürük", "Tamamlandı");
        R(1, "09:15", 45, "Max", "Selin Kara", "Laboratuvar", "Kan tahlili", "Tamamlandı", max);
        R(1, "10:15", 30, "Bulut", "Gizem Ak", "Kontrol", "Operasyon sonrası kontrol", "Tamamlandı");
        R(1, "11:00", 45, "Boncuk", "Hakan Yıldız", "Muayene", "Eklem ağrısı takibi", "Bekliyor", boncuk);
        R(1, "13:30", 30, "Şeker", "Nil Arı", "Aşı", "Karma aşı", "Planlandı");
        R(1, "14:15", 30, "Paşa", "Emre Can", "Laboratuvar", "İdrar tahlili", "Onay bekliyor");
        R(1, "15:00", 30, "Minnoş", "Seda Uz", "Kontrol", "Kilo kontrolü", "Planlandı");
        R(1, "16:00", 45, "Rocky", "Tolga Bek", "Muayene", "Deri problemi", "Onay bekliyor");
        R(1, "17:00", 30, "Lokum", "İpek Sarı", "Aşı", "Lösemi aşısı", "Planlandı");

        // Column 2 holds surgeries and field visits. The 11:00 and 16:15 field entries match the
        // visit text on the first two farms created below.
        R(2, "08:30", 60, "Zeus", "Arda Gün", "Operasyon", "Kısırlaştırma", "Tamamlandı");
        R(2, "09:45", 45, "Lili", "Ece Nur", "Operasyon", "Diş çekimi", "Tamamlandı");
        R(2, "11:00", 120, "Yılmaz İşletmesi", "Saha ekibi", "Saha", "Sürü aşılaması · 148 baş", "Planlandı");
        R(2, "14:00", 60, "Köpük", "Cem Ada", "Operasyon", "Kitle alınması", "Planlandı");
        R(2, "15:15", 45, "Badem", "Aslı Er", "Operasyon", "Diş taşı temizliği", "Onay bekliyor");
        R(2, "16:15", 45, "Kaya Çiftliği", "Saha ekibi", "Saha", "Buzağı muayenesi", "Planlandı");
        R(2, "17:15", 30, "Tina", "Melis Kor", "Kontrol", "Dikiş kontrolü", "Planlandı");

        // ── Faturalar / tahsilatlar ─────────────────
        int invoiceNo = 0;
        // Today's invoice numbers combine today's date with a running counter, e.g. the first is
        // "yyyyMMdd-001". A null method leaves the invoice with no payment. Each invoice gets a
        // single line priced at the full amount.
        void F(string customer, string desc, decimal amount, string? method, Owner? owner = null, Animal? animal = null)
        {
            var inv = new Invoice
            {
                TenantId = t, BranchId = branch.Id,
                Number = $"{today:yyyyMMdd}-{++invoiceNo:000}",
                CustomerName = customer, Description = desc, Total = amount,
                OwnerId = owner?.Id, AnimalId = animal?.Id
            };
            // Quantity is not set on this line, so it keeps the entity's default.
            inv.Lines.Add(new InvoiceLine { Name = desc, UnitPrice = amount });
            if (method is not null)
                inv.Payments.Add(new Payment
                {
                    TenantId = t, Amount = amount, Method = method,
                    UserId = admin.Id, UserName = admin.DisplayName
                });
            db.Invoices.Add(inv);
        }

        // The first two invoices pass a null method, so they stay unpaid. The other three are paid
        // in full by cash or card.
        F("Yılmaz İşletmesi", "Sürü aşılama · 34 baş", 5950m, null, yilmaz);
        F("Selin Kara", "Kan tahlili ve muayene", 1370m, null, max.Owner, max);
        F("Mert Aydın", "Karma aşı uygulaması", 480m, "Nakit", pamuk.Owner, pamuk);
        F("Ayşe Demir", "Kontrol muayenesi", 650m, "Kart", luna.Owner, luna);
        F("Deniz Öz", "Diş taşı temizliği", 2400m, "Kart", tarcin.Owner, tarcin);

        // This is today's only expense; the history loop adds the older ones.
        db.Expenses.Add(new Expense
        {
            TenantId = t, BranchId = branch.Id, SpentOn = today, Category = "Sarf",
            Description = "Kargo ve sarf malzeme", Amount = 840m
        });

        // ── Geçmiş 45 günün geri kalanı: geçmiş/rapor boş kalmasın ──
        var random = new Random(42);
        // The history draws only from the six companion animals, never the cattle, so every
        // history invoice has an owner with a FullName.
        var patientAnimals = new[] { luna, max, pamuk, zeytin, tarcin, boncuk };
        string[] names =
        {
            "Mia", "Duman", "Bulut", "Şeker", "Paşa", "Minnoş", "Rocky", "Lokum", "Zeus", "Lili",
            "Köpük", "Badem", "Tina", "Fıstık", "Karamel"
        };
        // "Muayene" and "Aşı" each appear twice among seven entries, so each is drawn with
        // probability 2/7 and the other types with 1/7.
        string[] types = { "Muayene", "Aşı", "Kontrol", "Operasyon", "Laboratuvar", "Muayene", "Aşı" };
        // "Kart" appears twice among four entries, so half of the history payments are by card.
        string[] methods = { "Nakit", "Kart", "Kart", "Havale" };
        string[] diagnoses = { "Gastroenterit", "Dermatit", "Otitis", "Rutin kontrol", "Üst solunum yolu enfeksiyonu" };

        // Covers the 45 days before today; today itself is seeded separately above.
        for (var back = 1; back <= 45; back++)
        {
            var day = today.AddDays(-back);
            var sunday = day.DayOfWeek == DayOfWeek.Sunday;
            // Next's upper bound is exclusive, so Sundays get 2 to 5 appointments and other days
            // 11 to 22.
            var count = sunday ? random.Next(2, 6) : random.Next(11, 23);

            for (var i = 0; i < count; i++)
            {
                // A quarter of the history appointments are linked to a known patient. The rest
                // get a random display name and an empty owner name.
                var patient = random.Next(4) == 0 ? patientAnimals[random.Next(patientAnimals.Length)] : null;
                // Appointments cycle through columns by i % 3 and step 30 minutes every three
                // entries. For example, i = 0 to 2 start at 08:30 and i = 21 starts at 12:00
                // Istanbul time. Each has a 1-in-14 chance of "Gelmedi"; the others are completed.
                db.Appointments.Add(new Appointment
                {
                    TenantId = t, BranchId = branch.Id, Resource = i % 3,
                    StartUtc = Utc(day, "08:30").AddMinutes(i / 3 * 30),
                    DurationMinutes = 30,
                    AnimalId = patient?.Id,
                    DisplayName = patient?.Name ?? names[random.Next(names.Length)],
                    OwnerName = patient?.Owner?.FullName ?? "",
                    Type = types[random.Next(types.Length)],
                    Status = random.Next(14) == 0 ? "Gelmedi" : "Tamamlandı",
                    VetUserId = i % 3 == 0 ? admin.Id : i % 3 == 1 ? vet2.Id : null
                });
            }

            // Half the day's appointment count, rounded down, with a floor of 1. For example, 5
            // appointments give 2 invoices and 22 give 11.
            var invoices = Math.Max(1, count / 2);
            for (var i = 0; i < invoices; i++)
            {
                // One in three history invoices sells goods; the rest sell a service.
                var product = random.Next(3) == 0 ? products[random.Next(products.Count)]
                    : services[random.Next(services.Count)];
                var patient = patientAnimals[random.Next(patientAnimals.Length)];
                // Services are billed once; goods are billed 1 or 2 units.
                var qty = product.IsService ? 1 : random.Next(1, 3);
                // Numbers restart at 001 for each history day and carry that day's date, so they
                // cannot collide with today's numbers. Invoices are issued from 09:00 in 35-minute
                // steps.
                var inv = new Invoice
                {
                    TenantId = t, BranchId = branch.Id,
                    Number = $"{day:yyyyMMdd}-{i + 1:000}",
                    OwnerId = patient.OwnerId, AnimalId = patient.Id, CustomerName = patient.Owner!.FullName,
                    Description = product.Name,
                    Total = qty * product.SalePrice, IssuedAtUtc = Utc(day, "09:00").AddMinutes(i * 35)
                };
                // Unlike today's invoices, history lines carry the product id, the quantity and
                // the catalogue unit price, so Total equals Quantity times UnitPrice.
                inv.Lines.Add(new InvoiceLine { ProductId = product.Id, Name = product.Name, Quantity = qty, UnitPrice = product.SalePrice });
                // Invoices older than 20 days are always paid. Newer ones stay unpaid with a
                // 1-in-12 chance. Next(12) is drawn before the day check on every invoice, so
                // reordering the condition would shift every later random draw.
                if (random.Next(12) != 0 || back > 20)
                    inv.Payments.Add(new Payment
                    {
                        TenantId = t, Amount = inv.Total, Method = methods[random.Next(methods.Length)],
                        UserId = admin.Id, UserName = admin.DisplayName, AtUtc = inv.IssuedAtUtc.AddMinutes(5)
                    });
                // Each paid invoice has a single payment for the full total, recorded five minutes
                // after issue.
                db.Invoices.Add(inv);
            }

            // Muayeneler
            var vets = new[] { (admin, 0), (vet2, 1) };
            // On Sundays this loop runs once. On other days the upper bound comes from random.Next
            // in the loop condition.
            for (var i = 0; i < (sunday ? 1 : random.Next(3, 7)); i++)
            {
                // Examinations alternate between admin and vet2 by i % 2.
                var (vet, _) = vets[i % vets.Length];
                var animal = patientAnimals[random.Next(patientAnimals.Length)];
                // Examinations start at 09:15 Istanbul time in 50-minute steps and finish 14 to 37
                // minutes after they start. Each copies the animal's current seeded weight.
                var start = Utc(day, "09:15").AddMinutes(i * 50);
                db.Examinations.Add(new Examination
                {
                    TenantId = t, BranchId = branch.Id, AnimalId = animal.Id, VetUserId = vet.Id, VetName = vet.DisplayName,
                    StartedAtUtc = start, CompletedAtUtc = start.AddMinutes(random.Next(14, 38)),
                    Complaint = "Kontrol için getirildi.", Diagnoses = diagnoses[random.Next(diagnoses.Length)],
                    WeightKg = animal.WeightKg
                });
            }

            // Every sixth day back adds an expense. Day 30 is the only day in 1 to 45 divisible by
            // 30, so it gets the single 28000 rent entry. Days 6, 12, 18, 24, 36 and 42 get
            // supplies costing 600 to 2399.
            if (back % 6 == 0)
                db.Expenses.Add(new Expense
                {
                    TenantId = t, BranchId = branch.Id, SpentOn = day,
                    Category = back % 30 == 0 ? "Kira" : "Sarf",
                    Description = back % 30 == 0 ? "Aylık kira" : "Sarf malzeme alımı",
                    Amount = back % 30 == 0 ? 28000 : random.Next(600, 2400)
                });
        }

        // ── Saha: üretici işletmeleri ve sürüleri ───
        Farm Farm(string name, string place, string owner, string campaign, string visit, string? holding = null)
        {
            // The holding number is optional; only the first farm passes one.
            var f = new Farm { TenantId = t, HoldingNo = holding, Name = name, Place = place, OwnerName = owner, Campaign = campaign, NextVisit = visit };
            db.Farms.Add(f);
            return f;
        }

        void Fa(Farm f, string tag, string? name, string breed, int months, string group, bool due,
            string health = "Sağlıklı", decimal? milk = null, int? calvingInDays = null)
        {
            // BirthDate is today minus the given number of months. ExpectedCalvingOn is set only
            // when a calving offset is passed, e.g. 14 gives today plus 14 days.
            db.FarmAnimals.Add(new FarmAnimal
            {
                TenantId = t, FarmId = f.Id, EarTag = tag, Name = name, Breed = breed,
                BirthDate = today.AddMonths(-months), Group = group, CampaignDue = due,
                Health = health, DailyMilkLitres = milk,
                ExpectedCalvingOn = calvingInDays is int d ? today.AddDays(d) : null
            });
        }

        var f1 = Farm("Yılmaz İşletmesi", "Silivri · 18 km", "Hasan Yılmaz", "Şap",
            "Bugün 11:00 · sürü aşılaması", "TR340000128");
        // The first two ear tags repeat the identifiers of the two cattle seeded as Animal rows,
        // but FarmAnimal rows are stored separately and only the tag text matches.
        Fa(f1, "TR 34 000 128 4471", "Sarıkız", "Simental", 48, "Gebe", true, "Sağlıklı", calvingInDays: 14);
        Fa(f1, "TR 34 000 128 4502", "Karakız", "Holstein", 36, "Sağmal", false, milk: 31);
        // Positional arguments here mean health "Tedavide" and 27 litres of daily milk.
        Fa(f1, "TR 34 000 128 4388", "Benekli", "Holstein", 60, "Sağmal", true, "Tedavide", 27m);
        Fa(f1, "TR 34 000 128 4419", "Gülsüm", "Simental", 72, "Sağmal", true, milk: 24);
        Fa(f1, "TR 34 000 128 4533", null, "Holstein", 24, "Düve", true, "Sağlıklı");
        Fa(f1, "TR 34 000 128 4540", "Ceylan", "Montofon", 48, "Gebe", false, "Gözlemde", calvingInDays: 26);
        Fa(f1, "TR 34 000 128 4612", null, "Simental", 5, "Buzağı", true);
        Fa(f1, "TR 34 000 128 4613", null, "Holstein", 4, "Buzağı", false, "Tedavide");
        Fa(f1, "TR 34 000 128 4297", "Yıldız", "Holstein", 84, "Sağmal", false, milk: 22);
        Fa(f1, "TR 34 000 128 4455", null, "Simental", 24, "Düve", true);

        // No holding number is passed, so HoldingNo is null for this farm.
        var f2 = Farm("Kaya Çiftliği", "Çatalca · 31 km", "Emine Kaya", "Şap", "Bugün 16:15 · buzağı muayenesi");
        Fa(f2, "TR 34 000 207 1104", "Maviş", "Holstein", 48, "Sağmal", false, "Sağlıklı", 29m);
        Fa(f2, "TR 34 000 207 1131", "Fındık", "Jersey", 36, "Sağmal", true, "Sağlıklı", 19m);
        Fa(f2, "TR 34 000 207 1160", null, "Holstein", 3, "Buzağı", true, "Tedavide");
        Fa(f2, "TR 34 000 207 1162", null, "Jersey", 2, "Buzağı", false, "Gözlemde");
        Fa(f2, "TR 34 000 207 1098", "Nazlı", "Holstein", 60, "Gebe", true, calvingInDays: 22);

        // A fattening group: all five animals are in "Besi" and have no names or milk yields.
        var f3 = Farm("Demirci Besi", "Büyükçekmece · 12 km", "Orhan Demirci", "İç-dış parazit",
            "Yarın 09:30 · tartım ve kontrol");
        Fa(f3, "TR 34 000 315 7001", null, "Şarole", 14, "Besi", true);
        Fa(f3, "TR 34 000 315 7002", null, "Limuzin", 13, "Besi", true);
        Fa(f3, "TR 34 000 315 7019", null, "Simental", 15, "Besi", false, "Tedavide");
        Fa(f3, "TR 34 000 315 7044", null, "Şarole", 12, "Besi", true);
        Fa(f3, "TR 34 000 315 7058", null, "Angus", 16, "Besi", false, "Gözlemde");

        // One audit entry from "Sistem" records the setup against the tenant id.
        db.Audit.Add(new AuditEntry
        {
            TenantId = t, UserName = "Sistem", Action = "Kurulum", EntityType = "Tenant",
            EntityId = t.ToString(), Summary = "Örnek klinik verisi yüklendi"
        });

        // This single save writes every row tracked above; before this call nothing has reached
        // the database.
        await db.SaveChangesAsync();
    }

    /// <summary>Randevular tıklanan saat dilimindedir (İstanbul); kayıt UTC'dir.</summary>
    private static DateTime Utc(DateOnly day, string clock) =>
        day.ToDateTime(TimeOnly.Parse(clock)) - Istanbul;

    // GTIN-13: 869 ön eki + 9 hane sıra + denetim hanesi; ağırlıklar soldan
    // 1,3,1,3…; denetim hanesi = (10 - toplam mod 10) mod 10.
    private static string SampleBarcode(int no)
    {
        // The 12-digit base is "869" plus the nine digits of 100000000 + no. This stays nine
        // digits while no is below 900000000. For no = 1 the base is "869100000001".
        var baz = "869" + (100000000 + no).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Digits at even positions weigh 1 and odd positions 3. For "869100000001" this gives 8 +
        // 18 + 9 + 3 + 3 = 41.
        var toplam = baz.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
        // With a sum of 41 the check digit is (10 - 1) % 10 = 9, giving "8691000000019". The outer
        // % 10 turns a check value of 10 into 0.
        return baz + ((10 - toplam % 10) % 10);
    }
}
