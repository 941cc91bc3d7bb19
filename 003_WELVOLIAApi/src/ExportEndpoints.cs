/*
 * Serves the data-export feature: one endpoint lists the exportable sheets and another builds a
 * single Excel workbook from the sheets the caller picks. The workbook endpoint validates the
 * sheet list and optional date range, then turns the local-day bounds into UTC limits. It loads
 * shared invoice data once, then walks the catalog and appends one Sheet per selected key. Finally
 * it hands the sheets to Xlsx.Build, writes an audit entry through db.Log and saves it before
 * returning the file. Stored timestamps are treated as UTC and shifted by the Istanbul offset for
 * display.
 */
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Infrastructure;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using static WELVOLIA.Infrastructure.Seed;

namespace WELVOLIA.Api;

/// <summary>Uygulamadaki veriyi Excel'e dökme — "veri sana aittir, her an alıp gidebilirsin".</summary>
public static class ExportEndpoints
{
    /// <summary>Dışa aktarılabilen sayfalar. <c>Dated</c>: tarih aralığından etkilenen kayıtlar.</summary>
    public static readonly (string Key, string Title, bool Dated)[] Catalog =
    [
        ("owners", "Sahipler", false),
        ("animals", "Hastalar", false),
        ("appointments", "Randevular", true),
        ("exams", "Muayeneler", true),
        ("vaccinations", "Aşılar", false),
        ("invoices", "Satışlar", true),
        ("lines", "Satış kalemleri", true),
        ("payments", "Tahsilatlar", true),
        ("expenses", "Giderler", true),
        ("stock", "Stok", false),
        ("movements", "Stok hareketleri", true),
    ];

    /// <summary>
    /// Shifts a UTC timestamp into local time by adding the Istanbul offset; a null input stays
    /// null, so empty cells stay empty.
    /// </summary>
    static DateTime? Local(DateTime? utc) => utc is { } d ? d + Istanbul : null;

    /// <summary>
    /// Both routes carry Requires("settings.manage"), so they are gated by the same permission key.
    /// </summary>
    public static void MapExport(this RouteGroupBuilder api)
    {
        // Returns the catalog as key, title and dated, letting a client build its selection from
        // the same keys the xlsx route accepts.
        api.MapGet("/export", () => Results.Ok(new {
            sheets = Catalog.Select(c => new { key = c.Key, title = c.Title, dated = c.Dated }) })).Requires("settings.manage");

        api.MapGet("/export/xlsx", async (string? sheets, DateOnly? from, DateOnly? to, AppDbContext db, ICurrentUser current) =>
        {
            // With no sheets parameter every catalog key is exported; otherwise the comma list is
            // trimmed, blanks are dropped and duplicates removed, so "owners, stock,owners"
            // becomes owners and stock.
            var wanted = string.IsNullOrWhiteSpace(sheets)
                ? Catalog.Select(c => c.Key).ToList()
                : sheets.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Distinct().ToList();
            // A value like ",," splits to nothing and is rejected here, just like any key that is
            // not in the catalog.
            if (wanted.Count == 0 || wanted.Any(w => Catalog.All(c => c.Key != w)))
                return AuthExtensions.Bad("Geçersiz sayfa seçimi.");
            // The check only runs when both bounds are given; from equal to to is allowed and
            // selects that single day.
            if (from is { } f && to is { } t && f > t)
                return AuthExtensions.Bad("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
            // Local midnight of the start day, moved back to UTC by subtracting the offset so it
            // can be compared with stored UTC values.
            var start = (from?.ToDateTime(TimeOnly.MinValue) is { } s) ? s - Istanbul : (DateTime?)null;
            // The end bound is local midnight of the day after to, and it is exclusive: with to =
            // day D, a record at 23:30 local on D is kept and one at 00:00 on D+1 is not.
            var end = (to?.AddDays(1).ToDateTime(TimeOnly.MinValue) is { } e) ? e - Istanbul : (DateTime?)null;
            // Applies to UTC timestamps; a missing bound leaves that side open.
            bool InRange(DateTime at) => (start is null || at >= start) && (end is null || at < end);
            // Used for DateOnly values such as expense days, compared inclusively with no
            // time-zone shift.
            bool InDay(DateOnly day) => (from is null || day >= from) && (to is null || day <= to);

            var book = new List<Sheet>();

            // Hangi kayıtlar hangi sekmelerde kullanılacak? İkisi de yeniden okunmasın diye önceden çekilir.
            var wantedLines = wanted.Intersect(["invoices", "lines", "payments", "owners"]).Any();
            var invoices = wantedLines
                ? await db.Invoices.Include(i => i.Lines).Include(i => i.Payments).Include(i => i.Owner)
                                   .OrderBy(i => i.IssuedAtUtc).ToListAsync()
                : null;
            // Animal names are loaded only for the invoices sheet, which looks them up by
            // AnimalId.
            var animalNames = wanted.Intersect(["invoices"]).Any()
                ? await db.Animals.ToDictionaryAsync(a => a.Id, a => a.Name)
                : null;

            // The loop follows catalog order, not request order, so sheets always appear in the
            // workbook in the order Catalog declares.
            foreach (var key in from c in Catalog where wanted.Contains(c.Key) select c.Key)
            {
                var title = Catalog.First(c => c.Key == key).Title;
                switch (key)
                {
                    case "owners":
                    {
                        // Owners ignore the date range; every owner is exported.
                        var owners = await db.Owners.Include(o => o.Animals).OrderBy(o => o.FullName).ToListAsync();
                        // The balance is the sum of each invoice's Total minus its payments, over
                        // all invoices regardless of date. Invoices without an owner are skipped,
                        // and owners with no invoices get 0 from GetValueOrDefault.
                        var balances = invoices!.Where(i => i.OwnerId is not null)
                            .GroupBy(i => i.OwnerId!.Value)
                            .ToDictionary(g => g.Key, g => g.Sum(i => i.Total - i.Payments.Sum(p => p.Amount)));
                        // Each row array must match the column list position by position; the
                        // patient count includes only animals that are not archived.
                        book.Add(new Sheet(title,
                            [("Ad Soyad", Col.Text), ("Telefon", Col.Text), ("E-posta", Col.Text), ("Adres", Col.Text),
                            ("T.C. Kimlik No", Col.Text), ("KVKK onayı", Col.DateTime), ("İleti izni", Col.Text),
                            ("Hasta sayısı", Col.Number), ("Bakiye (₺)", Col.Money), ("Not", Col.Text), ("Kayıt tarihi", Col.DateTime)],
                            owners.Select(o => new object?[] {
                            o.FullName, o.Phone, o.Email, o.Address, o.NationalId, Local(o.KvkkConsentAtUtc),
                            o.MessagingConsent, o.Animals.Count(a => !a.IsArchived), balances.GetValueOrDefault(o.Id),
                            o.Notes, Local(o.CreatedAtUtc) }).ToList()));
                        break;
                    }
                    case "animals":
                    {
                        // Animals are not filtered by date.
                        var animals = await db.Animals.Include(a => a.Owner).OrderBy(a => a.Name).ToListAsync();
                        book.Add(new Sheet(title,
                            [("Hasta", Col.Text), ("Tür", Col.Text), ("Irk", Col.Text), ("Cinsiyet", Col.Text), ("Kısırlaştırılmış", Col.Text),
                            ("Doğum tarihi", Col.Date), ("Renk", Col.Text), ("Kimlik türü", Col.Text), ("Kimlik no", Col.Text),
                            ("Kilo (kg)", Col.Number), ("Durum", Col.Text), ("Uyarı", Col.Text), ("Sahip", Col.Text),
                            ("Sahip telefonu", Col.Text), ("Son ziyaret", Col.DateTime), ("Kayıt tarihi", Col.DateTime)],
                            animals.Select(a => new object?[] {
                            a.Name, a.Species, a.Breed, a.Sex, a.Neutered, a.BirthDate, a.Color, a.IdentifierType, a.IdentifierNo,
                            a.WeightKg, a.Status, a.Alert, a.Owner?.FullName, a.Owner?.Phone, Local(a.LastVisitUtc), Local(a.CreatedAtUtc) }).ToList()));
                        break;
                    }
                    case "appointments":
                    {
                        // The whole table is loaded and the date filter runs in memory on
                        // StartUtc.
                        var rows = (await db.Appointments.Include(a => a.Animal).ThenInclude(a => a!.Owner)
                            .OrderBy(a => a.StartUtc).ToListAsync()).Where(a => InRange(a.StartUtc));
                        // Appointments without a linked animal fall back to the names and phone
                        // stored on the appointment itself.
                        book.Add(new Sheet(title,
                            [("Tarih", Col.DateTime), ("Süre (dk)", Col.Number), ("Tür", Col.Text), ("Neden", Col.Text),
                            ("Hasta", Col.Text), ("Sahip", Col.Text), ("Telefon", Col.Text), ("Durum", Col.Text),
                            ("Kaynak", Col.Text), ("Not", Col.Text)],
                            rows.Select(a => new object?[] {
                            Local(a.StartUtc), a.DurationMinutes, a.Type, a.Reason, a.Animal?.Name ?? a.DisplayName,
                            a.Animal?.Owner?.FullName ?? a.OwnerName, a.Animal?.Owner?.Phone ?? a.ContactPhone,
                            a.Status, a.Source, a.Notes }).ToList()));
                        break;
                    }
                    case "exams":
                    {
                        // Examinations are filtered by StartedAtUtc, so one that started in the
                        // range but finished after it is still included.
                        var rows = (await db.Examinations.Include(e => e.Animal).ThenInclude(a => a!.Owner)
                            .OrderBy(e => e.StartedAtUtc).ToListAsync()).Where(e => InRange(e.StartedAtUtc));
                        book.Add(new Sheet(title,
                            [("Tarih", Col.DateTime), ("Hasta", Col.Text), ("Sahip", Col.Text), ("Hekim", Col.Text),
                            ("Şikayet", Col.Text), ("Belirtiler", Col.Text), ("Ateş (°C)", Col.Number), ("Nabız", Col.Number),
                            ("Solunum", Col.Number), ("Kilo (kg)", Col.Number), ("Tanı", Col.Text), ("Tanı kesinliği", Col.Text),
                            ("Not", Col.Text), ("Tamamlandı", Col.DateTime)],
                            rows.Select(e => new object?[] {
                            Local(e.StartedAtUtc), e.Animal?.Name, e.Animal?.Owner?.FullName, e.VetName, e.Complaint, e.Symptoms,
                            e.TemperatureC, e.PulsePerMin, e.RespirationPerMin, e.WeightKg, e.Diagnoses, e.DiagnosisCertainty,
                            e.Notes, Local(e.CompletedAtUtc) }).ToList()));
                        break;
                    }
                    case "vaccinations":
                    {
                        // Vaccinations are not date-filtered; sorting happens in memory by animal
                        // name, then by applied date or else due date.
                        var rows = await db.Vaccinations.Include(v => v.Animal).ThenInclude(a => a!.Owner).ToListAsync();
                        book.Add(new Sheet(title,
                            [("Hasta", Col.Text), ("Sahip", Col.Text), ("Sahip telefonu", Col.Text), ("Aşı", Col.Text),
                            ("Uygulama tarihi", Col.Date), ("Sonraki tarih", Col.Date), ("Durum", Col.Text), ("Parti no", Col.Text), ("Not", Col.Text)],
                            rows.OrderBy(v => v.Animal?.Name).ThenBy(v => v.AppliedOn ?? v.DueOn).Select(v => new object?[] {
                            v.Animal?.Name, v.Animal?.Owner?.FullName, v.Animal?.Owner?.Phone, v.VaccineName, v.AppliedOn,
                            v.DueOn, v.IsApplied ? "Uygulandı" : "Planlı", v.LotNo, v.Notes }).ToList()));
                        break;
                    }
                    case "invoices":
                    {
                        // Invoices are filtered by issue time and keep the IssuedAtUtc order from
                        // the shared query.
                        book.Add(new Sheet(title,
                            [("Satış no", Col.Text), ("Tarih", Col.DateTime), ("Müşteri", Col.Text), ("Hasta", Col.Text), ("Açıklama", Col.Text),
                            ("Tutar (₺)", Col.Money), ("Ödenen (₺)", Col.Money), ("Kalan (₺)", Col.Money), ("Durum", Col.Text)],
                            invoices!.Where(i => InRange(i.IssuedAtUtc)).Select(i => {
                            // Paid is the sum of all payments on the invoice, whatever their
                            // dates.
                            var paid = i.Payments.Sum(p => p.Amount);
                            // The status follows paid against Total: Total 500 with 200 paid gives
                            // 300 remaining and "Kısmi ödendi". Paid at or above Total, including
                            // a zero total with no payments, gives "Ödendi".
                            return new object?[] { i.Number, Local(i.IssuedAtUtc), i.Owner?.FullName ?? i.CustomerName,
                                i.AnimalId is { } aid ? animalNames!.GetValueOrDefault(aid) : null,
                                i.Description, i.Total, paid, i.Total - paid,
                                paid >= i.Total ? "Ödendi" : (paid > 0 ? "Kısmi ödendi" : "Bekliyor") };
                        }).ToList()));
                        break;
                    }
                    case "lines":
                    {
                        // Lines have no date of their own; a line is included when its parent
                        // invoice's issue time is in range.
                        book.Add(new Sheet(title,
                            [("Satış no", Col.Text), ("Tarih", Col.DateTime), ("Müşteri", Col.Text), ("Kalem", Col.Text),
                            ("Miktar", Col.Number), ("Birim fiyat (₺)", Col.Money), ("Tutar (₺)", Col.Money)],
                            invoices!.Where(i => InRange(i.IssuedAtUtc)).SelectMany(i => i.Lines.Select(l => new object?[] {
                            i.Number, Local(i.IssuedAtUtc), i.Owner?.FullName ?? i.CustomerName, l.Name, l.Quantity, l.UnitPrice, l.LineTotal })).ToList()));
                        break;
                    }
                    case "payments":
                    {
                        // Payments use their own AtUtc, so a payment in range appears even when
                        // its invoice was issued earlier and is missing from the invoices sheet.
                        // Rows are reordered by payment time across invoices.
                        book.Add(new Sheet(title,
                            [("Tarih", Col.DateTime), ("Satış no", Col.Text), ("Müşteri", Col.Text), ("Tutar (₺)", Col.Money),
                            ("Yöntem", Col.Text), ("Not", Col.Text), ("Kaydeden", Col.Text)],
                            invoices!.SelectMany(i => i.Payments.Select(p => (i, p)))
                            .Where(x => InRange(x.p.AtUtc)).OrderBy(x => x.p.AtUtc)
                            .Select(x => new object?[] { Local(x.p.AtUtc), x.i.Number, x.i.Owner?.FullName ?? x.i.CustomerName,
                                x.p.Amount, x.p.Method, x.p.Note, x.p.UserName }).ToList()));
                        break;
                    }
                    case "expenses":
                    {
                        // Expenses carry a DateOnly, so InDay is used instead of the UTC range.
                        var rows = (await db.Expenses.OrderBy(e => e.SpentOn).ToListAsync()).Where(e => InDay(e.SpentOn));
                        book.Add(new Sheet(title, [("Tarih", Col.Date), ("Kategori", Col.Text), ("Açıklama", Col.Text), ("Tutar (₺)", Col.Money)],
                            rows.Select(e => new object?[] { e.SpentOn, e.Category, e.Description, e.Amount }).ToList()));
                        break;
                    }
                    case "stock":
                    {
                        // Only non-service products are listed, because services carry no stock.
                        var products = await db.Products.Include(p => p.Lots).Where(p => !p.IsService).OrderBy(p => p.Name).ToListAsync();
                        // Current quantities come from Ledger.Quantities, keyed by product id; a
                        // product absent from it shows the default.
                        var quantities = await Ledger.Quantities(db);
                        // Stock value is quantity times sale price, not purchase price. The
                        // nearest expiry is the earliest date among non-archived lots that have
                        // one, and it is null when no such lot exists.
                        book.Add(new Sheet(title,
                            [("Ürün", Col.Text), ("Kategori", Col.Text), ("Birim", Col.Text), ("Barkod", Col.Text),
                            ("Miktar", Col.Number), ("Asgari miktar", Col.Number), ("Alış fiyatı (₺)", Col.Money), ("Satış fiyatı (₺)", Col.Money),
                            ("Stok değeri (₺)", Col.Money), ("En yakın SKT", Col.Date)],
                            products.Select(p => new object?[] {
                            p.Name, p.Category, p.Unit, p.Barcode, quantities.GetValueOrDefault(p.Id), p.MinQuantity,
                            p.PurchasePrice, p.SalePrice, quantities.GetValueOrDefault(p.Id) * p.SalePrice,
                            p.Lots.Where(l => !l.IsArchived && l.ExpiresOn is not null).Min(l => l.ExpiresOn) }).ToList()));
                        break;
                    }
                    case "movements":
                    {
                        // Product names and lot numbers are loaded whole into lookups, so a
                        // missing id shows as an empty cell.
                        var names = await db.Products.ToDictionaryAsync(p => p.Id, p => p.Name);
                        var lots = await db.StockLots.ToDictionaryAsync(l => l.Id, l => l.LotNo);
                        var rows = (await db.StockMovements.OrderBy(m => m.AtUtc).ToListAsync()).Where(m => InRange(m.AtUtc));
                        book.Add(new Sheet(title,
                            [("Tarih", Col.DateTime), ("Ürün", Col.Text), ("Hareket", Col.Text), ("Miktar", Col.Number),
                            ("Parti no", Col.Text), ("Birim maliyet (₺)", Col.Money), ("Açıklama", Col.Text), ("Kaydeden", Col.Text)],
                            rows.Select(m => new object?[] { Local(m.AtUtc), names.GetValueOrDefault(m.ProductId), m.Type, m.Quantity,
                            m.LotId is { } lid ? lots.GetValueOrDefault(lid) : null, m.UnitCost, m.Reason, m.UserName }).ToList()));
                        break;
                    }
                }
            }

            // All sheets are built in memory before anything is logged.
            var file = Xlsx.Build(book);
            // Adds the chosen range to the log text, with "başlangıç" or "bugün" standing in for
            // an open side; it is empty when neither bound is set.
            var part = (from is not null || to is not null)
                ? $" · {from?.ToString("dd.MM.yyyy") ?? "başlangıç"}–{to?.ToString("dd.MM.yyyy") ?? "bugün"}" : "";

            // İşlem kayda düşülür; dosyanın kendisi tarayıcıda iner, burada tutulmaz.
            db.Log("Dışa aktarma", "Veri", "-", string.Join(", ", book.Select(b => $"{b.Name} ({b.Rows.Count})")) + part);
            // The save persists the log entry before the file is returned; if it fails, no file is
            // sent.
            await db.SaveChangesAsync();

            // The file name carries the current local time as yyyyMMdd-HHmm.
            return Results.File(file,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                $"welvolia-veriler-{DateTime.UtcNow + Istanbul:yyyyMMdd-HHmm}.xlsx");
        }).Requires("settings.manage");
    }
}
