/*
 * Builds a period report for one tenant and serves it either as JSON or as a spreadsheet with
 * several sheets. Both routes first check the query window through Range and then call BuildAsync.
 * BuildAsync loads each table once, for the widest window it needs, and splits those in-memory
 * lists into three parts: the current period, a previous period of the same length and a
 * twelve-month trend. Day boundaries are local days turned into UTC instants with the shared
 * Seed.Istanbul offset, so Utc and Local must stay inverses of each other. The spreadsheet route
 * only reshapes the returned Detail into sheets.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// İşletme sahibinin dönem raporu: ciro, tahsilat, maliyet, gider ve net sonuç önceki dönemle karşılaştırılır;
/// kalem, müşteri, hekim, tahsilat yöntemi, gider türü, randevu, tür ve aşı kırılımları ile 12 aylık eğilim verilir.
/// Maliyet, kayıtlı alış fiyatıyla yapılan bir kestirimdir.
/// </summary>
public static class AdvancedReportEndpoints
{
    /// <summary>
    /// Turns a local calendar day into the UTC instant of its local midnight by subtracting the
    /// fixed offset. BuildAsync uses these instants as inclusive lower bounds and exclusive upper
    /// bounds.
    /// </summary>
    static DateTime Utc(DateOnly day) => day.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
    /// <summary>
    /// Reverses Utc: it shifts a UTC instant by the same offset and keeps the local date, so
    /// invoices and examinations are matched or bucketed by local day and month.
    /// </summary>
    static DateOnly Local(DateTime utc) => DateOnly.FromDateTime(utc + Seed.Istanbul);

    public static void MapAdvancedReports(this RouteGroupBuilder api)
    {
        api.MapGet("/reports/detail", async Task<IResult> (AppDbContext db, ICurrentUser current, DateOnly? from, DateOnly? to) =>
        {
            // Range fills in missing dates and returns a message instead of throwing. On error the
            // request is answered through AuthExtensions.Bad and nothing is queried.
            var (start, end, error) = Range(from, to);
            if (error is not null) return AuthExtensions.Bad(error);
            return Results.Ok(await BuildAsync(db, current.TenantId ?? Guid.Empty, start, end));
        }).Requires("reports.view");

        api.MapGet("/reports/detail.xlsx", async Task<IResult> (AppDbContext db, ICurrentUser current, DateOnly? from, DateOnly? to) =>
        {
            var (start, end, error) = Range(from, to);
            if (error is not null) return AuthExtensions.Bad(error);
            var report = await BuildAsync(db, current.TenantId ?? Guid.Empty, start, end);
            // Each sheet pairs column headers and a column kind with rows of loose cells. The
            // summary sheet puts null where a metric has no previous-period value. The item and
            // customer sheets hold only the top 20 and top 15 rows that BuildAsync kept.
            var sheets = new List<Sheet>
            {
                new Sheet("Özet",
                    new (string, Col)[] { ("Gösterge", Col.Text), ("Bu dönem", Col.Money), ("Önceki dönem", Col.Money), ("Değişim %", Col.Number) },
                    new List<object?[]>
                    {
                        Cells($"Dönem: {report.From:dd.MM.yyyy} – {report.To:dd.MM.yyyy} (önceki: {report.PreviousFrom:dd.MM.yyyy} – {report.PreviousTo:dd.MM.yyyy})", null, null, null),
                        Cells("Ciro", report.Revenue.Value, report.Revenue.Previous, report.Revenue.Change),
                        Cells("Tahsilat", report.Collected.Value, report.Collected.Previous, report.Collected.Change),
                        Cells("Satılan malın maliyeti", report.Cost, null, null),
                        Cells("Brüt kâr", report.GrossProfit, null, null),
                        Cells("Giderler", report.Expenses, null, null),
                        Cells("Net sonuç", report.Net.Value, report.Net.Previous, report.Net.Change),
                        Cells("Ortalama satış tutarı", report.AvgTicket, null, null),
                        Cells("Satış sayısı", report.InvoiceCount.Value, report.InvoiceCount.Previous, report.InvoiceCount.Change),
                        Cells("Tamamlanan muayene", report.ExamCount.Value, report.ExamCount.Previous, report.ExamCount.Change),
                        Cells("Yeni hasta", report.NewPatients.Value, report.NewPatients.Previous, report.NewPatients.Change),
                    }),
                new Sheet("Kalemler",
                    new (string, Col)[] { ("Kalem", Col.Text), ("Kategori", Col.Text), ("Miktar", Col.Number), ("Ciro", Col.Money), ("Maliyet", Col.Money), ("Kâr", Col.Money), ("Pay %", Col.Number) },
                    report.Items.Select(i => Cells(i.Name, i.Category, i.Quantity, i.Amount, i.Cost, i.Profit, i.Share)).ToList()),
                new Sheet("Müşteriler",
                    new (string, Col)[] { ("Müşteri", Col.Text), ("Satış", Col.Number), ("Ciro", Col.Money), ("Ödenen", Col.Money), ("Kalan", Col.Money) },
                    report.Customers.Select(c => Cells(c.Name, c.Invoices, c.Amount, c.Paid, c.Balance)).ToList()),
                new Sheet("Hekimler",
                    new (string, Col)[] { ("Hekim", Col.Text), ("Muayene", Col.Number), ("Ort. süre (dk)", Col.Number), ("Ciro", Col.Money), ("Muayene başına", Col.Money) },
                    report.Vets.Select(v => Cells(v.Name, v.Exams, v.AvgMinutes, v.Revenue, v.AvgTicket)).ToList()),
                new Sheet("Tahsilat yöntemleri",
                    new (string, Col)[] { ("Yöntem", Col.Text), ("Tutar", Col.Money), ("İşlem", Col.Number), ("Pay %", Col.Number) },
                    report.Methods.Select(m => Cells(m.Label, m.Amount, m.Count, m.Share)).ToList()),
                new Sheet("Giderler",
                    new (string, Col)[] { ("Tür", Col.Text), ("Tutar", Col.Money), ("Kayıt", Col.Number), ("Pay %", Col.Number) },
                    report.ExpenseCategories.Select(m => Cells(m.Label, m.Amount, m.Count, m.Share)).ToList()),
                new Sheet("12 ay",
                    new (string, Col)[] { ("Ay", Col.Text), ("Ciro", Col.Money), ("Maliyet", Col.Money), ("Gider", Col.Money), ("Net", Col.Money) },
                    report.Trend.Select(t => Cells(t.Label, t.Revenue, t.Cost, t.Expenses, t.Net)).ToList()),
            };
            // The download name embeds the checked range as yyyyMMdd, so the same range always
            // gives the same file name.
            return Results.File(Xlsx.Build(sheets), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                $"welvolia-rapor-{report.From:yyyyMMdd}-{report.To:yyyyMMdd}.xlsx");
        }).Requires("reports.view");
    }

    /// <summary>Rapor penceresi en çok iki yıl.</summary>
    static (DateOnly From, DateOnly To, string? Error) Range(DateOnly? from, DateOnly? to)
    {
        var today = Ledger.Today;
        var end = to ?? today;
        // Without from, the window starts on the first day of end's month, so a query with no
        // dates reports month-to-date.
        var start = from ?? new DateOnly(end.Year, end.Month, 1);
        if (start > end) return (start, end, "Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        if (end > today.AddDays(1)) return (start, end, "Bitiş tarihi gelecekte olamaz.");
        // The limit compares day numbers, so a difference of exactly 732 is still accepted, which
        // is 733 days inclusive. A start equal to the end gives a one-day report.
        if (end.DayNumber - start.DayNumber > 732) return (start, end, "Rapor aralığı en çok iki yıl olabilir.");
        return (start, end, null);
    }

    public static async Task<Detail> BuildAsync(AppDbContext db, Guid tenant, DateOnly from, DateOnly to)
    {
        // Worked example: a 30-day range gives days = 30. prevTo is the day before from and
        // prevFrom is 29 days before prevTo, so the comparison window is the 30 days just before
        // the range.
        var days = to.DayNumber - from.DayNumber + 1;
        var prevTo = from.AddDays(-1);
        var prevFrom = prevTo.AddDays(-(days - 1));
        // This is the first day of the month eleven months before to's month, so the trend covers
        // twelve months ending with to's month; that last month only runs up to to.
        var trendStart = new DateOnly(to.Year, to.Month, 1).AddMonths(-11);
        // Invoices and expenses are loaded from whichever date is earlier, so one query serves the
        // current period, the previous period and the trend. For a long range prevFrom is earlier;
        // for a short range trendStart is.
        var earliest = prevFrom < trendStart ? prevFrom : trendStart;
        var loadFrom = Utc(earliest);
        var rangeFrom = Utc(from);
        // The upper bound is the local midnight after to and is used exclusively, so the whole
        // last day is included.
        var rangeTo = Utc(to.AddDays(1));
        var prevStart = Utc(prevFrom);

        // Lines and payments are loaded with the invoices because cost, item, customer and paid
        // figures are all worked out in memory.
        var all = await db.Invoices.Include(i => i.Lines).Include(i => i.Payments)
            .Where(i => i.IssuedAtUtc >= loadFrom && i.IssuedAtUtc < rangeTo)
            .ToListAsync();
        // Expenses carry a calendar date, so they are bounded with inclusive DateOnly comparisons
        // rather than UTC instants.
        var expenses = await db.Expenses.Where(e => e.SpentOn >= earliest && e.SpentOn <= to).ToListAsync();
        // Products and animals are read with query filters bypassed but limited to the tenant
        // explicitly. This way, lines or visits that point to filtered-out records still resolve
        // to a category, purchase price or species.
        var products = await db.Products.IgnoreQueryFilters()
            .Where(p => p.TenantId == tenant)
            .Select(p => new { p.Id, p.Category, p.PurchasePrice, p.IsService })
            .ToDictionaryAsync(p => p.Id);
        // Examinations and payments are loaded only from the start of the previous window, because
        // they feed comparisons and breakdowns but not the trend.
        var examinations = await db.Examinations
            .Where(e => e.CompletedAtUtc >= prevStart && e.CompletedAtUtc < rangeTo)
            .Select(e => new { e.Id, e.VetName, e.AnimalId, e.StartedAtUtc, CompletedAtUtc = e.CompletedAtUtc!.Value })
            .ToListAsync();
        var payments = await db.Payments
            .Where(p => p.AtUtc >= prevStart && p.AtUtc < rangeTo)
            .Select(p => new { p.Amount, p.Method, p.AtUtc }).ToListAsync();
        var animals = await db.Animals.IgnoreQueryFilters()
            .Where(a => a.TenantId == tenant)
            .Select(a => new { a.Id, a.Species, a.CreatedAtUtc, a.IsArchived }).ToListAsync();
        // New owners are counted only for the current window; no previous figure is kept.
        var newOwners = await db.Owners.CountAsync(o => o.CreatedAtUtc >= rangeFrom && o.CreatedAtUtc < rangeTo);
        var appointmentRows = await db.Appointments
            .Where(a => a.StartUtc >= rangeFrom && a.StartUtc < rangeTo)
            .Select(a => new { a.StartUtc, a.Status, a.Type, a.Source }).ToListAsync();
        var appliedVaccines = await db.Vaccinations
            .Where(x => x.AppliedOn >= from && x.AppliedOn <= to)
            .Select(v => v.VaccineName).ToListAsync();

        // Kalem maliyeti — miktar × kayıtlı alış fiyatı; hizmetlerin maliyeti sıfır sayılır.
        decimal LineCost(InvoiceLine l) =>
            l.ProductId is { } pid && products.TryGetValue(pid, out var p) && !p.IsService
                ? Math.Round(l.Quantity * p.PurchasePrice, 2) : 0;
        // Sums line costs over every line of the given invoices and is reused for the current
        // period, the previous period and each trend month. A line with no product, or whose
        // product is missing from the dictionary, costs 0. Rounding happens per line before
        // summing.
        decimal Cost(IEnumerable<Invoice> list) => list.SelectMany(i => i.Lines).Sum(l => LineCost(l));

        // The single invoice list is split here. Everything at or after rangeFrom is current,
        // because the load already stops at rangeTo.
        var invoices = all.Where(i => i.IssuedAtUtc >= rangeFrom).ToList();
        var previous = all.Where(i => i.IssuedAtUtc >= prevStart && i.IssuedAtUtc < rangeFrom).ToList();
        var expenseNow = expenses.Where(e => e.SpentOn >= from).ToList();
        // Previous-period expenses only need a total, while current ones are kept for the category
        // breakdown.
        var prevSpent = expenses.Where(e => e.SpentOn >= prevFrom && e.SpentOn <= prevTo).Sum(e => e.Amount);
        var examsNow = examinations.Where(e => e.CompletedAtUtc >= rangeFrom).ToList();

        var revenue = invoices.Sum(i => i.Total);
        var cost = Cost(invoices);
        var spent = expenseNow.Sum(e => e.Amount);
        var prevRevenue = previous.Sum(i => i.Total);
        var collected = payments.Where(p => p.AtUtc >= rangeFrom).Sum(p => p.Amount);
        // Payments before rangeFrom are exactly the previous window, because the query started at
        // prevStart. Collected counts payments by their own date, whichever invoice they belong
        // to.
        var prevCollected = payments.Where(p => p.AtUtc < rangeFrom).Sum(p => p.Amount);
        var prevCost = Cost(previous);
        // Net subtracts estimated cost and expenses from invoiced revenue, not from collected
        // cash.
        var net = revenue - cost - spent;
        var prevNet = prevRevenue - prevCost - prevSpent;

        var items = invoices.SelectMany(i => i.Lines).ToList();
        var lineTotal = items.Sum(l => l.LineTotal);
        // Items are grouped by trimmed name, so lines with the same name but different products
        // merge. The category comes from the first line's product, or "Diğer". Share is the item's
        // percentage of all line totals; for example, 250 out of 2000 gives 12.5.
        var itemRows = items.GroupBy(l => l.Name.Trim())
            .Select(g =>
            {
                var amount = g.Sum(l => l.LineTotal);
                var lineCost = g.Sum(l => LineCost(l));
                var category = g.First().ProductId is { } pid && products.TryGetValue(pid, out var pr) ? pr.Category : "Diğer";
                return new ItemRow(g.Key, category, g.Sum(l => l.Quantity), amount, lineCost, amount - lineCost, Pct(amount, lineTotal));
            })
            .OrderByDescending(r => r.Amount).ThenBy(r => r.Name).ToList();

        // Invoices with an owner are grouped by the owner id. Others are grouped by "ad:" plus the
        // lowercased, trimmed name, so names that differ only in case or surrounding spaces share
        // a row, and the prefix keeps these keys apart from id strings.
        var customers = invoices.GroupBy(i => i.OwnerId is { } o ? o.ToString() : "ad:" + i.CustomerName.Trim().ToLowerInvariant())
            .Select(g =>
            {
                var amount = g.Sum(i => i.Total);
                // Paid sums every payment loaded with these invoices, whatever its date. Balance
                // is therefore what remains open on the period's invoices, not cash flow for the
                // period.
                var paid = g.Sum(i => i.Payments.Sum(p => p.Amount));
                // The displayed name comes from the group's most recent invoice.
                return new CustomerRow(g.First().OwnerId, g.OrderByDescending(i => i.IssuedAtUtc).First().CustomerName, g.Count(),
                    amount, paid, amount - paid);
            })
            .OrderByDescending(r => r.Amount).ThenBy(r => r.Name).ToList();

        // Examinations cover both windows, so an invoice can point to an examination from either
        // one.
        var examVet = examinations.ToDictionary(e => e.Id, e => e.VetName);
        // Fatura bağlı muayenenin hekimine; bağlı muayene yoksa aynı gün aynı canlıya yapılan muayenenin hekimine yazılır.
        string? Vet(Invoice i) =>
            i.ExaminationId is { } eid && examVet.TryGetValue(eid, out var v) ? v
            : i.AnimalId is not { } animal ? null
            : examinations.Where(e => e.AnimalId == animal && Local(e.CompletedAtUtc) == Local(i.IssuedAtUtc))
                .Select(e => e.VetName).FirstOrDefault();
        // The fallback compares local dates, and if several examinations match, the first in the
        // loaded list wins. Invoices with no vet found are left out, so vet revenues need not add
        // up to total revenue.
        var vetRevenue = invoices.Select(i => (Vet: Vet(i), i.Total)).Where(x => x.Vet is not null)
            .GroupBy(x => x.Vet!)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Total));
        // Rows exist only for vets with completed examinations in the current window. For example,
        // 4 exams with revenue 1000 give an AvgTicket of 250.00. AvgMinutes is the mean of
        // completed minus started, rounded to whole minutes.
        var vets = examsNow.GroupBy(e => e.VetName).Select(g => new VetRow(g.Key, g.Count(),
            (int)Math.Round(g.Average(e => (e.CompletedAtUtc - e.StartedAtUtc).TotalMinutes)),
            vetRevenue.GetValueOrDefault(g.Key), g.Count() == 0 ? 0 : Math.Round(vetRevenue.GetValueOrDefault(g.Key) / g.Count(), 2)))
            .OrderByDescending(v => v.Revenue).ThenByDescending(v => v.Exams).ToList();

        // Each method's share is measured against collected, so the shares add up to about 100,
        // apart from rounding.
        var methods = payments
            .Where(p => p.AtUtc >= rangeFrom).ToList()
            .GroupBy(p => p.Method)
            .Select(g => new AmountRow(g.Key, g.Sum(p => p.Amount), g.Count(),
                Pct(g.Sum(p => p.Amount), collected)))
            .OrderByDescending(r => r.Amount).ToList();

        // Category shares use spent, the current expense total, as the whole.
        var expenseCategories = expenseNow.GroupBy(e => e.Category)
            .Select(g => new AmountRow(g.Key, g.Sum(e => e.Amount), g.Count(), Pct(g.Sum(e => e.Amount), spent)))
            .OrderByDescending(r => r.Amount).ToList();

        // Labels run Monday first. DayOfWeek numbers Sunday as 0, and (value + 6) % 7 maps Monday
        // to 0 and Sunday to 6, the last label.
        var weekdays = new[] { "Pzt", "Sal", "Çar", "Per", "Cum", "Cmt", "Paz" };
        // Appointments with status "İptal" still count toward Total and Cancelled but are left out
        // of the weekday, hour and type distributions.
        var counted = appointmentRows.Where(a => a.Status != "İptal").ToList();
        var noShow = appointmentRows.Count(a => a.Status == "Gelmedi");
        var done = appointmentRows.Count(a => a.Status == "Tamamlandı");
        var hours = counted.Select(a => (a.StartUtc + Seed.Istanbul).Hour).ToList();
        // The hour axis always spans at least 9 to 18 and widens for earlier or later local hours.
        // With bookings only between 10 and 17 it lists 10 rows, 09 through 18; one booking at 7
        // makes it start at 07.
        var minHour = hours.Count == 0 ? 9 : Math.Min(9, hours.Min());
        var maxHour = hours.Count == 0 ? 18 : Math.Max(18, hours.Max());
        // NoShowRate is measured against appointments that ended either way: 3 "Gelmedi" and 27
        // "Tamamlandı" give 10.0.
        var appointments = new AppointmentStats(appointmentRows.Count, done, noShow,
            appointmentRows.Count(a => a.Status == "İptal"),
            appointmentRows.Count(a => a.Source == "Online"),
            Pct(noShow, noShow + done),
            Enumerable.Range(0, 7).Select(i => new CountRow(weekdays[i], counted.Count(a => ((int)(a.StartUtc + Seed.Istanbul).DayOfWeek + 6) % 7 == i))).ToList(),
            Enumerable.Range(minHour, maxHour - minHour + 1).Select(h => new CountRow($"{h:00}", hours.Count(x => x == h))).ToList(),
            counted.GroupBy(a => a.Type).Select(g => new CountRow(g.Key, g.Count()))
                .OrderByDescending(r => r.Count).ToList());

        // The lookup covers every tenant animal, archived ones included. An animal id that is not
        // found falls under "Diğer".
        var speciesOf = animals.ToDictionary(a => a.Id, a => a.Species);
        // Each current examination adds one visit and no revenue, and each current invoice with an
        // animal adds its total and no visit. Merging both streams by species gives visits and
        // revenue per species in one pass.
        var species = examsNow.Select(e => (Species: speciesOf.GetValueOrDefault(e.AnimalId, "Diğer"), Visits: 1, Revenue: 0m))
            .Concat(invoices.Where(i => i.AnimalId is not null)
                .Select(i => (Species: speciesOf.GetValueOrDefault(i.AnimalId!.Value, "Diğer"), Visits: 0, Revenue: i.Total)))
            .GroupBy(x => x.Species)
            .Select(g => new SpeciesRow(g.Key, g.Sum(x => x.Visits), g.Sum(x => x.Revenue)))
            .OrderByDescending(s => s.Revenue).ThenByDescending(s => s.Visits).ToList();

        // Vaccine names are grouped exactly as stored, so spelling variants form separate rows.
        var vaccines = appliedVaccines.GroupBy(v => v).Select(g => new CountRow(g.Key, g.Count()))
            .OrderByDescending(r => r.Count).ThenBy(r => r.Label).ToList();

        // Months are built from the full loaded lists. Because earliest is never after trendStart,
        // every trend month's data is loaded, and invoices are bucketed by their local date.
        var monthly = Enumerable.Range(0, 12).Select(i => trendStart.AddMonths(i))
            .Select(m =>
            {
                var inv = all.Where(i => Local(i.IssuedAtUtc).Year == m.Year && Local(i.IssuedAtUtc).Month == m.Month).ToList();
                var rev = inv.Sum(i => i.Total);
                var cst = Cost(inv);
                var exp = expenses.Where(e => e.SpentOn.Year == m.Year && e.SpentOn.Month == m.Month).Sum(e => e.Amount);
                // The label uses month abbreviations from the Tr culture.
                return new TrendRow(m.ToString("MMM yy", Tr), m, rev, cst, exp, rev - cst - exp);
            }).ToList();

        // The previous exam count is all loaded examinations minus the current ones, which holds
        // because examinations was bounded to the two windows. Margin is gross profit as a
        // percentage of revenue. Items and Customers are cut to 20 and 15, while ItemCount and
        // ActiveCustomers keep the full counts.
        return new Detail(from, to, days, prevFrom, prevTo,
            new Compare(revenue, prevRevenue), new Compare(collected, prevCollected),
            new Compare(net, prevNet), new Compare(invoices.Count, previous.Count),
            new Compare(examsNow.Count, examinations.Count - examsNow.Count),
            new Compare(animals.Count(a => a.CreatedAtUtc >= rangeFrom && a.CreatedAtUtc < rangeTo),
                animals.Count(a => a.CreatedAtUtc >= prevStart && a.CreatedAtUtc < rangeFrom)),
            cost, revenue - cost, spent, Pct(revenue - cost, revenue),
            invoices.Count == 0 ? 0 : Math.Round(revenue / invoices.Count, 2), customers.Count,
            newOwners, itemRows.Take(20).ToList(), itemRows.Count,
            customers.Take(15).ToList(), vets, methods, expenseCategories, appointments, species,
            vaccines,
            monthly);
    }

    static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Lets each spreadsheet row be written as a plain argument list; the params array itself is
    /// the row.
    /// </summary>
    static object?[] Cells(params object?[] cells) => cells;

    /// <summary>
    /// Returns 0 for a zero whole instead of dividing by zero. Otherwise it returns a percentage
    /// rounded to one decimal; for example, 1 out of 3 gives 33.3.
    /// </summary>
    static decimal Pct(decimal part, decimal whole) => whole == 0 ? 0 : Math.Round(part / whole * 100, 1);

    public sealed record Compare(decimal Value, decimal Previous)
    {
        /// <summary>
        /// Null when the previous value is zero. Dividing by the absolute previous value keeps the
        /// sign meaningful when net is negative: going from -100 to 150 gives 250.0, and from 100
        /// to 80 gives -20.0.
        /// </summary>
        public decimal? Change => Previous == 0 ? null : Math.Round((Value - Previous) / Math.Abs(Previous) * 100, 1);
    }

    public sealed record ItemRow(string Name, string Category, decimal Quantity, decimal Amount, decimal Cost,
        decimal Profit, decimal Share);

    /// <summary>
    /// OwnerId is null for customers grouped by name.
    /// </summary>
    public sealed record CustomerRow(Guid? OwnerId, string Name, int Invoices, decimal Amount, decimal Paid, decimal Balance);

    public sealed record VetRow(string Name, int Exams, int AvgMinutes, decimal Revenue, decimal AvgTicket);

    public sealed record AmountRow(string Label, decimal Amount, int Count, decimal Share);

    public sealed record CountRow(string Label, int Count);

    public sealed record SpeciesRow(string Label, int Visits, decimal Revenue);

    /// <summary>
    /// Month holds the first day of the month the row covers.
    /// </summary>
    public sealed record TrendRow(string Label, DateOnly Month, decimal Revenue, decimal Cost, decimal Expenses, decimal Net);

    public sealed record AppointmentStats(int Total, int Done, int NoShow, int Cancelled, int Online, decimal NoShowRate,
        List<CountRow> ByWeekday, List<CountRow> ByHour, List<CountRow> ByType);

    /// <summary>
    /// This is the JSON body of the detail route and the source of every spreadsheet sheet.
    /// Species, Vaccines, Appointments, Margin, ActiveCustomers and NewOwners appear only in the
    /// JSON.
    /// </summary>
    public sealed record Detail(
        DateOnly From, DateOnly To, int Days, DateOnly PreviousFrom, DateOnly PreviousTo,
        Compare Revenue, Compare Collected, Compare Net, Compare InvoiceCount, Compare ExamCount, Compare NewPatients,
        decimal Cost, decimal GrossProfit, decimal Expenses, decimal Margin, decimal AvgTicket,
        int ActiveCustomers, int NewOwners,
        List<ItemRow> Items, int ItemCount, List<CustomerRow> Customers, List<VetRow> Vets,
        List<AmountRow> Methods, List<AmountRow> ExpenseCategories, AppointmentStats Appointments,
        List<SpeciesRow> Species, List<CountRow> Vaccines, List<TrendRow> Trend);
}
