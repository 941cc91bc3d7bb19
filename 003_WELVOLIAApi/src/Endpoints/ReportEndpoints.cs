/*
 * Builds two read-only JSON summaries from the clinic database: a dashboard for the current day
 * and a revenue and activity report for a chosen period. Each handler turns a local calendar range
 * into a half-open UTC window by subtracting Seed.Istanbul from local midnight. It queries the
 * tables within that window, aggregates the rows in memory and returns an anonymous object through
 * Results.Ok. Only the report route carries a Requires("reports.view") call.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;
using System.Globalization;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// Hesaplanmış rapor ve pano uç noktaları.
/// </summary>
public static class ReportEndpoints
{
    /// <summary>
    /// Pano ve rapor uçlarını eşler.
    /// </summary>
    public static void MapReports(this RouteGroupBuilder api)
    {
        api.MapGet("/dashboard", async (AppDbContext db, ICurrentUser current) =>
        {
            var today = Ledger.Today;
            // Local midnight minus the offset gives the UTC instant at which the local day begins,
            // and adding one day gives the exclusive end, so the window covers exactly one local
            // day.
            var from = today.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            var to = from.AddDays(1);

            // Cancelled appointments are dropped. The ascending sort makes "next" the earliest
            // open appointment and makes TakeLast(2) pick the two latest completed ones.
            var todaysAppointments = await db.Appointments
                .Include(a => a.Animal).ThenInclude(a => a!.Owner)
                .Where(a => a.StartUtc >= from && a.StartUtc < to && a.Status != "İptal")
                .OrderBy(a => a.StartUtc).ToListAsync();

            // The window spans the six previous days plus today and shares the same exclusive end.
            // Only start times are fetched, and they are later grouped by local date for the week
            // chart.
            var weekFrom = from.AddDays(-6);
            var weekStarts = await db.Appointments
                .Where(a => a.StartUtc >= weekFrom && a.StartUtc < to && a.Status != "İptal")
                .Select(a => a.StartUtc).ToListAsync();

            // todayCollected sums the payments attached to invoices issued today, whatever the
            // payment's own date.
            var invoices = await db.Invoices.Include(i => i.Payments)
                .Where(i => i.IssuedAtUtc >= from && i.IssuedAtUtc < to).ToListAsync();

            // All animals are loaded, most recent visit first. They feed the totals and the
            // species breakdown, and the first four become recentPatients.
            var animals = await db.Animals.Include(a => a.Owner).OrderByDescending(a => a.LastVisitUtc).ToListAsync();

            // There is no lower bound on DueOn, so overdue, unapplied vaccinations are counted
            // along with those due within the next 14 days.
            var vaccinationsDue = await db.Vaccinations.CountAsync(v => v.AppliedOn == null && v.DueOn != null && v.DueOn <= today.AddDays(14));

            var products = await db.Products.Where(p => !p.IsService).ToListAsync();
            // A product missing from the quantity map counts as zero through GetValueOrDefault, so
            // it is listed as low whenever its MinQuantity is above zero.
            var qty = await Ledger.Quantities(db);
            // Items are ordered by how far they have fallen below their minimum. Math.Max(..., 1)
            // keeps a zero minimum from becoming a divisor.
            var lowStock = products
                .Select(p => new { p.Name, p.Unit, p.MinQuantity, quantity = qty.GetValueOrDefault(p.Id) })
                .Where(p => p.quantity < p.MinQuantity)
                .OrderBy(p => p.quantity / Math.Max(p.MinQuantity, 1))
                .ToList();

            // The first farm by name that starts with "Örnek" is preferred, then any farm. With no
            // farms at all, farm is serialized as null.
            var farm = await db.Farms.Include(f => f.Animals).OrderBy(f => f.Name).FirstOrDefaultAsync(f => f.Name.StartsWith("Örnek"))
                       ?? await db.Farms.Include(f => f.Animals).FirstOrDefaultAsync();

            // The Turkish culture supplies the abbreviated weekday names used as chart labels.
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // The list shows up to two latest completed appointments, then up to six that are
            // neither completed nor "Gelmedi", in start order.
            return Results.Ok(new
            {
                today,
                user = current.UserName,
                appointments = new
                {
                    total = todaysAppointments.Count,
                    completed = todaysAppointments.Count(a => a.Status == "Tamamlandı"),
                    waiting = todaysAppointments.Count(a => a.Status == "Onay bekliyor")
                },
                next = todaysAppointments.Where(a => a.Status is "Planlandı" or "Bekliyor" or "Muayenede")
                    .Select(AppointmentEndpoints.Shape).FirstOrDefault(),
                list = todaysAppointments.Where(a => a.Status == "Tamamlandı").TakeLast(2)
                    .Concat(todaysAppointments.Where(a => a.Status != "Tamamlandı" && a.Status != "Gelmedi").Take(6))
                    .Select(AppointmentEndpoints.Shape),
                todayInvoiced = invoices.Sum(i => i.Total),
                todayCollected = invoices.Sum(i => i.Payments.Sum(p => p.Amount)),
                patients = new
                {
                    total = animals.Count,
                    owners = animals.Select(a => a.OwnerId).Distinct().Count()
                },
                bySpecies = animals.GroupBy(a => a.Species).Select(g => new { species = g.Key, count = g.Count() }).OrderByDescending(x => x.count),
                recentPatients = animals.Take(4).Select(a => new
                {
                    a.Id, a.Name, a.Species, a.Breed, a.BirthDate, a.PhotoKey, a.Tone, a.Status, owner = a.Owner?.FullName
                }),
                vaccinationsDue,
                stock = new { lowCount = lowStock.Count, items = lowStock.Take(3) },
                week = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6)).Select(d => new
                {
                    day = d.ToString("ddd", tr),
                    count = weekStarts.Count(s => DateOnly.FromDateTime(s + Seed.Istanbul) == d),
                    today = d == today
                }),
                farm = farm is null ? null : new
                {
                    farm.Id, farm.Name, farm.NextVisit, animals = farm.Animals.Count,
                    due = farm.Animals.Count(a => a.CampaignDue),
                    sick = farm.Animals.Count(a => a.Health == "Tedavide")
                }
            });
        });

        // period is read from the query string and may be absent.
        api.MapGet("/reports/summary", async (AppDbContext db, string? period) =>
        {
            var today = Ledger.Today;
            // A missing or unknown period falls back to the first day of the current month and is
            // echoed as "month". For "quarter", today 15 May gives a start of 16 Feb.
            var start = period switch
            {
                "week" => today.AddDays(-6),
                "quarter" => today.AddMonths(-3).AddDays(1),
                "year" => new DateOnly(today.Year, 1, 1),
                "today" => today,
                _ => new DateOnly(today.Year, today.Month, 1)
            };
            var from = start.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            // The end is the next local midnight converted to UTC, so all of today is included.
            var to = today.AddDays(1).ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;

            var invoices = await db.Invoices.Include(i => i.Lines).Include(i => i.Payments)
                .Where(i => i.IssuedAtUtc >= from && i.IssuedAtUtc < to).ToListAsync();

            var exams = await db.Examinations
                .Where(e => e.CompletedAtUtc >= from && e.CompletedAtUtc < to)
                .Select(e => new { e.VetName, e.StartedAtUtc, e.CompletedAtUtc }).ToListAsync();

            // SpentOn is compared as a local date with both ends inclusive, so no offset is
            // applied here.
            var expenses = await db.Expenses.Where(e => e.SpentOn >= start && e.SpentOn <= today).ToListAsync();

            var newAnimals = await db.Animals.CountAsync(a => a.CreatedAtUtc >= from && a.CreatedAtUtc < to);

            // Species counts cover every animal in the database, not only those created in the
            // period.
            var speciesNames = await db.Animals.Select(a => a.Species).ToListAsync();

            var products = await db.Products.ToDictionaryAsync(p => p.Id, p => p.Category);

            var revenue = invoices.Sum(i => i.Total);
            var collected = invoices.Sum(i => i.Payments.Sum(p => p.Amount));

            // Both ends are inclusive, so a range from 1 Jan to 10 Mar is 69 days and is charted
            // by month.
            int days = today.DayNumber - start.DayNumber + 1;
            bool monthly = days > 62;
            var tr = CultureInfo.GetCultureInfo("tr-TR");
            // The month count is the year difference times 12, plus the month difference, plus
            // one. For 16 Feb to 15 May that gives 4 buckets. Only year and month are compared, so
            // the day carried by AddMonths has no effect.
            var buckets = monthly
                ? Enumerable.Range(0, (today.Year - start.Year) * 12 + today.Month - start.Month + 1)
                    .Select(i => start.AddMonths(i))
                    .Select(m => new
                    {
                        label = m.ToString("MMM", tr),
                        amount = invoices.Where(i => { var d = DateOnly.FromDateTime(i.IssuedAtUtc + Seed.Istanbul); return d.Year == m.Year && d.Month == m.Month; }).Sum(i => i.Total)
                    })
                    .ToList()
                : Enumerable.Range(0, days)
                    .Select(i => start.AddDays(i))
                    .Select(d => new
                    {
                        label = days <= 7 ? d.ToString("ddd", tr) : d.Day.ToString(),
                        amount = invoices.Where(i => DateOnly.FromDateTime(i.IssuedAtUtc + Seed.Istanbul) == d).Sum(i => i.Total)
                    })
                    .ToList();

            // Lines are grouped by product category. A line with no ProductId, or whose product is
            // not in the dictionary, falls under "Diğer".
            var byService = invoices.SelectMany(i => i.Lines).GroupBy(l => l.ProductId is { } id && products.TryGetValue(id, out var c) ? c : "Diğer")
                .Select(g => new { label = g.Key, amount = g.Sum(l => l.LineTotal) })
                .OrderByDescending(g => g.amount)
                .ToList();
            // Percentages use the sum of line totals as the base, not revenue, which is the sum of
            // invoice totals.
            var lineTotal = byService.Sum(c => c.amount);

            return Results.Ok(new
            {
                period = period ?? "month",
                start, end = today,
                revenue, collected, due = revenue - collected,
                collectionRate = revenue == 0 ? 0 : Math.Round(collected / revenue * 100, 1),
                expenses = expenses.Sum(e => e.Amount),
                invoiceCount = invoices.Count,
                examCount = exams.Count,
                newAnimals, monthly, buckets,
                byService = byService.Select(c => new { c.label, c.amount, pct = lineTotal == 0 ? 0 : Math.Round(c.amount / lineTotal * 100, 1) }),
                vets = exams.GroupBy(e => e.VetName)
                    .Select(g => new { name = g.Key, exams = g.Count(), avgMinutes = (int)Math.Round(g.Average(e => (e.CompletedAtUtc!.Value - e.StartedAtUtc).TotalMinutes)) })
                    .OrderByDescending(v => v.exams),
                species = speciesNames.GroupBy(s => s).Select(g => new { species = g.Key, count = g.Count() })
                    .OrderByDescending(g => g.count),
                totalSpecies = speciesNames.Count
            });
        }).Requires("reports.view");
    }
}
