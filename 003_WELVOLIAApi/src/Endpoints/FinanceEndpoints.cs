/*
 * Serves the clinic's finance HTTP routes: invoice lists and detail, a debtor roll-up, debt
 * reminder messages, owner account statements, sales, payments and expenses. An invoice's balance
 * is worked out in memory as its Total minus the sum of its payment amounts, so routes that need
 * it load Payments alongside the invoice. Shape is the common invoice projection used by the list,
 * the debtor items, and the sale and payment responses. Sales build the lines and take stock
 * through Ledger.Withdraw first, then set Total, add an optional payment and save once.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// <c>/finance</c> — satışlar (faturalar), tahsilatlar ve giderler. Sistemden satış yapılınca:
/// fatura kesilir, ürünün stoğu düşer (kardeks), istenirse o an tahsilat alınır. Fatura toplamı
/// satırların toplamıdır — istemciden toplam tutar alınmaz.
/// </summary>
public static class FinanceEndpoints
{
    /// <summary>
    /// One sale line; a null UnitPrice falls back to the product's SalePrice, and then to 0.
    /// </summary>
    public sealed record LineDto(Guid? ProductId, string Name, decimal Quantity, decimal? UnitPrice);

    /// <summary>
    /// Sale input; a payment is recorded only when PaidAmount is above zero, and OwnerId, when
    /// given, must match an existing owner.
    /// </summary>
    public sealed record SaleRequest(Guid? OwnerId, Guid? AnimalId, string? Customer,
        string? Description, LineDto[] Items, decimal? PaidAmount, string? PaymentMethod);

    /// <summary>
    /// Payment against one invoice; Amount must be positive and no larger than the invoice's
    /// remaining balance.
    /// </summary>
    public sealed record PaymentRequest(Guid InvoiceId, decimal Amount, string? Method, string? Notes,
        Guid? RegisterId);

    /// <summary>
    /// Expense input; a null SpentOn becomes Ledger.Today and a blank Category becomes "Genel".
    /// </summary>
    public sealed record ExpenseRequest(DateOnly? SpentOn, string? Category, string Description,
        decimal Amount, Guid? RegisterId);

    /// <summary>
    /// Builds the anonymous invoice view from the loaded Lines and Payments, so callers must
    /// include both or the sums come out wrong.
    /// </summary>
    static object Shape(Invoice i)
    {
        // Negative payment amounts (reversals) are summed in as well and lower the amount counted
        // as paid.
        var paid = i.Payments.Sum(p => p.Amount);
        // Status example: Total 100 with paid 40 gives "Kısmi ödendi", paid 0 gives "Bekliyor",
        // and paid 100 gives "Ödendi". A zero-total invoice also reads "Ödendi". Method is the
        // newest payment's method, or "Açık hesap" when there are no payments.
        return new
        {
            i.Id,
            Number = i.Number,
            i.CustomerName,
            i.Description,
            i.Total,
            Paid = paid,
            Balance = i.Total - paid,
            i.IssuedAtUtc,
            OwnerId = i.OwnerId,
            AnimalId = i.AnimalId,
            Status = paid >= i.Total ? "Ödendi" : paid > 0 ? "Kısmi ödendi" : "Bekliyor",
            Method = i.Payments.OrderByDescending(p => p.AtUtc).FirstOrDefault()?.Method ?? "Açık hesap",
            Lines = i.Lines.Select(l => new { l.Name, l.Quantity, l.UnitPrice, Total = l.LineTotal })
        };
    }

    public static void MapFinance(this RouteGroupBuilder api)
    {
        // Lists the newest invoices, optionally for a single local day and optionally only those
        // with an unpaid balance.
        api.MapGet("/finance/invoices", async (AppDbContext db, DateOnly? date, bool? open) =>
        {
            IQueryable<Invoice> q = db.Invoices.Include(i => i.Lines).Include(i => i.Payments);
            if (date is { } d)
            {
                // The local midnight of the requested date minus the Seed.Istanbul offset gives
                // the UTC start. The window runs 24 hours from there, with an exclusive upper
                // bound.
                var from = d.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
                var to = from.AddDays(1);
                q = q.Where(i => i.IssuedAtUtc >= from && i.IssuedAtUtc < to);
            }
            // The 300-row limit applies before the open filter, so open=true returns only the
            // unpaid invoices among the newest 300.
            var rows = (await q.OrderByDescending(i => i.IssuedAtUtc).Take(300).ToListAsync()).Select(Shape).ToList();
            // Shape returns object, so Balance is read through dynamic binding.
            return Results.Ok(open == true
                ? rows.Where(i => ((dynamic)i).Balance > 0).ToList()
                : rows);
        }).Requires("finance.view");

        api.MapGet("/finance/invoices/{id:guid}", async (Guid id, AppDbContext db) =>
        {
            // Owner is included for its name and phone. The patient name comes from a separate
            // query.
            var i = await db.Invoices.Include(x => x.Lines).Include(x => x.Payments).Include(x => x.Owner)
                .FirstOrDefaultAsync(x => x.Id == id);
            if (i is null) return AuthExtensions.Missing("Satış");
            // PatientName stays null when the invoice has no animal or the animal row is not
            // found.
            var animal = i.AnimalId is { } aid
                ? await db.Animals.Where(a => a.Id == aid).Select(a => a.Name).FirstOrDefaultAsync()
                : null;
            var paid = i.Payments.Sum(p => p.Amount);
            return Results.Ok(new
            {
                i.Id,
                Number = i.Number,
                i.CustomerName,
                i.Description,
                i.Total,
                Paid = paid,
                Balance = i.Total - paid,
                i.IssuedAtUtc,
                ExaminationId = i.ExaminationId,
                Status = paid >= i.Total ? "Ödendi" : paid > 0 ? "Kısmi ödendi" : "Bekliyor",
                Owner = i.Owner is null ? null : new { i.Owner.FullName, i.Owner.Phone },
                PatientName = animal,
                Lines = i.Lines.Select(l => new { l.Name, l.Quantity, l.UnitPrice, Total = l.LineTotal }),
                Payments = i.Payments.OrderBy(p => p.AtUtc)
                    .Select(p => new { p.AtUtc, p.Amount, p.Method, p.Note, p.UserName })
            });
        }).Requires("finance.view");

        // Borçlular -- ödenmemiş faturası kalan sahipler, bakiyelerine göre.
        api.MapGet("/finance/debtors", async (AppDbContext db) =>
        {
            var now = DateTime.UtcNow;
            // All invoices are loaded because the open test needs payment sums, and that test runs
            // in memory.
            var open = (await db.Invoices.Include(i => i.Lines).Include(i => i.Payments).Include(i => i.Owner).ToListAsync())
                .Where(i => i.Total - i.Payments.Sum(p => p.Amount) > 0).ToList();
            // For each owner, keeps the time of the latest debt reminder whose status is not
            // "Hata". It feeds both remindedAt and the same-day check.
            var sent = (await db.Messages.Where(m => m.Kind == "Borç hatırlatma" && m.OwnerId != null && m.Status != "Hata")
                .Select(m => new { m.OwnerId, m.CreatedAtUtc }).ToListAsync())
                .GroupBy(m => m.OwnerId!.Value).ToDictionary(g => g.Key, g => g.Max(m => m.CreatedAtUtc));
            var today = Ledger.Today;
            // Invoices with an owner group by owner id. Walk-in invoices group by their trimmed,
            // lower-cased customer name, so " Ali " and "ali" merge into one row.
            var rows = open
                .GroupBy(i => i.OwnerId?.ToString() ?? "ad:" + i.CustomerName.Trim().ToLowerInvariant())
                .Select(g =>
                {
                    var first = g.First();
                    // Only owner-linked groups can have a reminder time. Name-only groups always
                    // get null.
                    DateTime? reminded = first.OwnerId is { } oid && sent.TryGetValue(oid, out var at) ? at : null;
                    var owner = first.Owner;
                    // The first reason that applies wins, in this order: no owner, no valid phone,
                    // no consent, already reminded today. A null reason makes the row remindable.
                    string? why = owner is null ? "Sahip kaydı yok"
                        : Messaging.NormalizePhone(owner.Phone) is null ? "Geçerli cep telefonu yok"
                        : !owner.MessagingConsent ? "İleti izni yok"
                        : reminded is { } r && DateOnly.FromDateTime(r + Seed.Istanbul) == today ? "Bugün hatırlatıldı"
                        : null;
                    // The oldest invoice supplies the displayed identity and age. daysOld
                    // truncates, so 30.9 days counts as 30.
                    var earliest = g.OrderBy(i => i.IssuedAtUtc).First();
                    return new
                    {
                        ownerId = earliest.OwnerId,
                        name = earliest.Owner?.FullName ?? earliest.CustomerName,
                        phone = earliest.Owner?.Phone,
                        balance = g.Sum(i => i.Total - i.Payments.Sum(p => p.Amount)),
                        invoices = g.Count(),
                        oldest = earliest.IssuedAtUtc,
                        daysOld = (int)(now - earliest.IssuedAtUtc).TotalDays,
                        lastPayment = g.SelectMany(i => i.Payments).Where(p => p.Amount > 0)
                            .Select(p => (DateTime?)p.AtUtc).DefaultIfEmpty().Max(),
                        remindedAt = reminded,
                        remindable = why is null,
                        why,
                        items = g.OrderBy(i => i.IssuedAtUtc).Select(Shape)
                    };
                })
                .OrderByDescending(d => d.balance).ThenBy(d => d.name).ToList();
            // totalInvoices counts open invoices, not rows. The overdue figures cover rows whose
            // oldest open invoice is more than 30 days old.
            return Results.Ok(new
            {
                rows,
                summary = new
                {
                    owners = rows.Count,
                    totalBalance = rows.Sum(d => d.balance),
                    totalInvoices = open.Count,
                    overdue = rows.Where(d => d.daysOld > 30).Sum(d => d.balance),
                    overdueOwners = rows.Count(d => d.daysOld > 30)
                }
            });
        }).Requires("finance.view");

        // Sahibe borç hatırlatma -- bakiyesi olan sahibin ödenmemiş bakiyesini ileti olarak gönderir.
        api.MapPost("/finance/debtors/{ownerId:guid}/remind", async (Guid ownerId, AppDbContext db,
            ICurrentUser current, MessageSenders senders, CancellationToken ct) =>
        {
            // Checks run in this order: owner exists, positive balance, consent, normalizable
            // phone, no reminder yet today. Each failure returns before anything is written.
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == ownerId, ct);
            if (owner is null) return AuthExtensions.Missing("Sahip");
            var invoices = await db.Invoices.Include(i => i.Payments).Where(i => i.OwnerId == ownerId).ToListAsync(ct);
            // The balance covers every invoice of the owner, and invoices already paid add zero.
            var balance = invoices.Sum(i => i.Total - i.Payments.Sum(p => p.Amount));
            if (balance <= 0) return AuthExtensions.Bad(owner.FullName + " için ödenmemiş bakiye yok.");
            if (!owner.MessagingConsent)
                return AuthExtensions.Bad(owner.FullName + " ileti izni vermemiş. İzin, sahip kaydından işaretlenebilir.");
            var phone = Messaging.NormalizePhone(owner.Phone);
            if (phone is null) return AuthExtensions.Bad(owner.FullName + " için kayıtlı geçerli bir cep telefonu yok.");

            // The key is unique per owner per local day (yyyyMMdd of Ledger.Today), so a second
            // reminder on the same day hits the check below.
            var key = $"borc:{ownerId}:{Ledger.Today:yyyyMMdd}";
            // Messages with status "Hata" are ignored here, so a failed attempt does not block a
            // retry.
            if (await db.Messages.AnyAsync(m => m.DedupeKey == key && m.Status != "Hata", ct))
                return AuthExtensions.Conflict(owner.FullName + " için bugün zaten borç hatırlatması gönderildi.");

            var settings = (await db.Settings.ToDictionaryAsync(x => x.Key, x => x.Value, ct));
            var tenant = await db.Tenants.FirstAsync(t => t.Id == owner.TenantId, ct);
            // The "template.debt" setting is used only when present and non-empty. Otherwise the
            // built-in Turkish text applies.
            var template = settings.GetValueOrDefault("template.debt") is { Length: > 0 } t ? t
                : "Sayın {sahip}, {klinik} kayıtlarında {tutar} tutarında ödenmemiş bakiyeniz görünmektedir. Bilgi ve ödeme için: {telefon}";
            var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
            var sender = await senders.ForAsync(db, ct);
            // Hata kaydı tekilleştirmeyi kapatır; aynı gün denenebilsin diye anahtarı ondan düşür.
            foreach (var old in await db.Messages.Where(m => m.DedupeKey == key).ToListAsync(ct))
                old.DedupeKey = null;
            var message = new OutboundMessage
            {
                Kind = "Borç hatırlatma",
                OwnerId = owner.Id,
                RecipientName = owner.FullName,
                Phone = phone,
                DedupeKey = key,
                CreatedByName = current.UserName,
                Body = Messaging.Render(template, new Dictionary<string, string>
                {
                    ["sahip"] = owner.FullName,
                    ["tutar"] = "₺" + balance.ToString(balance == Math.Round(balance) ? "N0" : "N2", tr),
                    ["klinik"] = tenant.Name,
                    ["telefon"] = tenant.Phone,
                    ["hasta"] = "", ["tarih"] = "", ["saat"] = "", ["asi"] = ""
                })
            };
            db.Messages.Add(message);
            // The Status and Error read below are whatever DispatchAsync left on the message. The
            // row is saved even when sending failed.
            await Messaging.DispatchAsync(message, sender, ct);
            db.Log("İleti", "Sahip", owner.Id, $"{owner.FullName}: borç hatırlatma ₺{balance:N2} · {message.Status}");
            // One save persists the message, the cleared keys and the log entry together.
            await db.SaveChangesAsync(ct);
            return Results.Ok(new
            {
                message.Status,
                message.Body,
                message.Error,
                Balance = balance,
                IsLive = sender.Live,
                Detail = message.Status switch
                {
                    "Gönderildi" => owner.FullName + ": borç hatırlatması gönderildi.",
                    "Deneme" => owner.FullName + ": hatırlatma hazırlandı (etkin sağlayıcı telefona göndermiyor).",
                    _ => owner.FullName + ": hatırlatma gönderilemedi: " + message.Error
                }
            });
        }).Requires("messages.send");

        // Cari ekstre -- tarih aralığındaki satışların ve tahsilatların hareket dökümü.
        // Hareket: fatura tarihi = satış, ödeme tarihi = tahsilat. Önceki açık bakiye aralığın
        // başına borç/alacak olarak taşınır.
        api.MapGet("/owners/{id:guid}/statement", async (Guid id, DateOnly? from, DateOnly? to, AppDbContext db) =>
        {
            // The range check runs only when both dates are given. Either date alone is allowed.
            var owner = await db.Owners.FirstOrDefaultAsync(o => o.Id == id);
            if (owner is null) return AuthExtensions.Missing("Sahip");
            if (from is { } f0 && to is { } t0 && f0 > t0)
                return AuthExtensions.Bad("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
            // Local dates become UTC bounds. end is the midnight after `to`, used as an exclusive
            // bound, so the whole `to` day is included.
            DateTime? start = from?.ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            DateTime? end = to?.AddDays(1).ToDateTime(TimeOnly.MinValue) - Seed.Istanbul;
            var invoices = await db.Invoices.Include(i => i.Payments).Where(i => i.OwnerId == id).ToListAsync();
            // Fatura başlığındaki hasta adı bugünkü ada göre tazelenir — ad daha sonra değişmiş olabilir.
            var animalIds = invoices.Where(i => i.AnimalId.HasValue).Select(i => i.AnimalId!.Value).Distinct().ToList();
            // Animal names are fetched in one query keyed by id. A missing animal yields null and
            // is left out of the description.
            var animals = await db.Animals.Where(a => animalIds.Contains(a.Id)).ToDictionaryAsync(a => a.Id, a => a.Name);
            // Sales are debits with order 0 and payments are credits with order 1. A sale and a
            // payment at the same instant therefore list the sale first.
            var all = invoices.Select(i =>
            {
                var a = i.AnimalId is { } ai ? animals.GetValueOrDefault(ai) : null;
                return new
                {
                    at = i.IssuedAtUtc, order = 0,
                    kind = "Satış", number = i.Number,
                    description = string.Join(" · ", new[] { a, i.Description }.Where(x => !string.IsNullOrWhiteSpace(x))),
                    debit = i.Total, credit = 0m
                };
            })
            .Concat(invoices.SelectMany(i => i.Payments.Select(p => new
            {
                at = p.AtUtc, order = 1,
                kind = p.Amount < 0 ? "Tahsilat iptali" : "Tahsilat",
                number = i.Number,
                description = string.Join(" · ", new[] { p.Method, p.Note }.Where(x => !string.IsNullOrWhiteSpace(x))),
                debit = p.Amount < 0 ? -p.Amount : 0,
                credit = p.Amount > 0 ? p.Amount : 0
            })))
            .OrderBy(m => m.at).ThenBy(m => m.order).ToList();
            // Everything before start collapses into the opening balance. Without a start date it
            // is 0 and every movement up to end is listed.
            var opening = start is null ? 0m : all.Where(m => m.at < start).Sum(m => m.debit - m.credit);
            var shown = all.Where(m => (start is null || m.at >= start) && (end is null || m.at < end)).ToList();
            decimal running = opening;
            // running is updated inside the projection, and ToList runs it in order. Example:
            // opening 100, sale 200, then payment 150 gives balances 300 and 150, and Closing ends
            // at 150.
            var entries = shown.Select(m => new
            {
                m.at, m.kind, m.number, m.description,
                m.debit, m.credit, balance = running += m.debit - m.credit
            }).ToList();
            var tenant = await db.Tenants.FirstAsync(x => x.Id == owner.TenantId);
            // Lists invoices still unpaid, oldest first, regardless of the date range.
            var open = invoices
                .Select(i => new { i.Id, i.Number, i.IssuedAtUtc, i.Description, i.Total, paid = i.Payments.Sum(p => p.Amount) })
                .Where(i => i.Total - i.paid > 0).OrderBy(i => i.IssuedAtUtc)
                .Select(i => new { i.Id, i.Number, i.IssuedAtUtc, i.Description, i.Total, Paid = i.paid, Balance = i.Total - i.paid });
            // Balance sums all movements ignoring the range, while Closing covers only up to end.
            // The two differ when `to` is before the latest movement.
            return Results.Ok(new
            {
                Owner = new { id = owner.Id, owner.FullName, owner.Phone, owner.Email, owner.Address },
                Clinic = new { tenant.Name, tenant.Phone },
                from, to, Opening = opening,
                Entries = entries,
                Totals = new { Debit = entries.Sum(e => e.debit), Credit = entries.Sum(e => e.credit), Closing = running },
                Balance = all.Sum(m => m.debit - m.credit), open
            });
        }).Requires("finance.view");

        // Satış — kardeksli.
        api.MapPost("/finance/invoices", async (SaleRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // A null or empty Items array is rejected before any lookup.
            if (req.Items is not { Length: > 0 }) return AuthExtensions.Bad("En az bir kalem ekleyin.");
            var owner = req.OwnerId is { } oid ? await db.Owners.FirstOrDefaultAsync(o => o.Id == oid) : null;
            if (req.OwnerId is not null && owner is null) return AuthExtensions.Missing("Sahip");

            // The number is reserved before the lines are processed, because the stock withdrawals
            // reference it.
            var invoice = new Invoice
            {
                BranchId = current.BranchId ?? Guid.Empty,
                Number = await Ledger.NextInvoiceNumber(db),
                OwnerId = owner?.Id,
                AnimalId = req.AnimalId,
                CustomerName = owner?.FullName ?? req.Customer?.Trim() ?? "Perakende müşteri",
                Description = req.Description?.Trim() ?? ""
            };

            foreach (var line in req.Items)
            {
                // A bad line returns immediately. The invoice and any payment have not been added
                // to the context yet.
                if (line.Quantity <= 0) return AuthExtensions.Bad("Kalem miktarı sıfırdan büyük olmalı.");
                var product = line.ProductId is { } pid ? await db.Products.FirstOrDefaultAsync(p => p.Id == pid) : null;
                if (line.ProductId is not null && product is null) return AuthExtensions.Missing("Ürün");
                var name = product?.Name ?? line.Name?.Trim() ?? "";
                if (name.Length == 0) return AuthExtensions.Bad("Kalem adı gerekli.");
                // A request price overrides the product's sale price. A line with neither is free.
                var price = line.UnitPrice ?? product?.SalePrice ?? 0;
                if (price < 0) return AuthExtensions.Bad("Fiyat eksi olamaz.");

                invoice.Lines.Add(new InvoiceLine
                {
                    ProductId = product?.Id, Name = name, Quantity = line.Quantity, UnitPrice = price
                });
                // Hizmet satırı stoksuzdur; ürünlerden defter ayağı.
                if (product is { IsService: false })
                {
                    // Withdraw returns a message on failure and null on success. The sale is
                    // refused on the first failure.
                    var problem = await Ledger.Withdraw(db, current, product.Id, line.Quantity, "Satış",
                        invoice.Number, "Fatura", invoice.Id);
                    if (problem is not null) return AuthExtensions.Bad(problem);
                }
            }
            // Total comes only from LineTotal values; no amount from the client is used.
            invoice.Total = invoice.Lines.Sum(l => l.LineTotal);
            // When no description was given, the first three line names joined by commas are used.
            if (invoice.Description.Length == 0)
                invoice.Description = string.Join(", ", invoice.Lines.Select(l => l.Name).Take(3));

            // Zero or negative amounts create no payment. The payment is attached through the
            // Payments collection, so it is saved with the invoice.
            if (req.PaidAmount is { } paid and > 0)
            {
                if (paid > invoice.Total) return AuthExtensions.Bad("Tahsilat tutarı satış toplamını aşamaz.");
                invoice.Payments.Add(new Payment
                {
                    TenantId = current.TenantId ?? Guid.Empty,
                    Amount = paid,
                    Method = req.PaymentMethod ?? "Nakit",
                    UserId = current.UserId,
                    UserName = current.UserName
                });
            }

            db.Invoices.Add(invoice);
            db.Log("Satış", "Fatura", invoice.Id, $"{invoice.Number} · {invoice.CustomerName} · ₺{invoice.Total:N2}");
            await db.SaveChangesAsync();
            // Shape reads the in-memory Lines and Payments, so the response shows the new payment
            // without a reload.
            return Results.Created($"/api/v1/finance/invoices/{invoice.Id}", Shape(invoice));
        }).Requires("finance.write");

        // Tahsilat — kısmi ödemelerin toplamı, fatura bakiyesini aşamaz.
        api.MapPost("/finance/payments", async (PaymentRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // Zero and negative amounts are rejected, so reversals cannot be posted here.
            if (req.Amount <= 0) return AuthExtensions.Bad("Tutar sıfırdan büyük olmalı.");
            var invoice = await db.Invoices.Include(i => i.Payments).Include(i => i.Lines)
                .FirstOrDefaultAsync(i => i.Id == req.InvoiceId);
            if (invoice is null) return AuthExtensions.Missing("Fatura");
            // Example: Total 500 with payments of 300 leaves 200, so a request for 250 is rejected
            // and one for 200 pays the invoice off.
            var balance = invoice.Total - invoice.Payments.Sum(p => p.Amount);
            if (req.Amount > balance) return AuthExtensions.Bad($"Tutar kalan bakiyeyi (₺{balance:N2}) aşamaz.");

            var payment = new Payment
            {
                TenantId = invoice.TenantId,
                InvoiceId = invoice.Id,
                Amount = req.Amount,
                Method = req.Method ?? "Nakit",
                Note = req.Notes?.Trim(),
                RegisterId = req.RegisterId,
                UserId = current.UserId,
                UserName = current.UserName
            };
            db.Payments.Add(payment);
            db.Log("Tahsilat", "Fatura", invoice.Id, $"{invoice.Number} · ₺{req.Amount:N2} · {payment.Method}");
            await db.SaveChangesAsync();
            // The payment is added to the loaded collection only if the context has not already
            // placed it there, so Shape counts it exactly once.
            if (!invoice.Payments.Contains(payment)) invoice.Payments.Add(payment);
            return Results.Ok(Shape(invoice));
        }).Requires("finance.write");

        api.MapPost("/finance/expenses", async (ExpenseRequest req, AppDbContext db, ICurrentUser current) =>
        {
            // A blank description or a non-positive amount fails with the same message.
            if (req.Amount <= 0 || string.IsNullOrWhiteSpace(req.Description))
                return AuthExtensions.Bad("Açıklama ve tutar gerekli.");
            // With no signed-in branch, BranchId falls back to Guid.Empty.
            var e = new Expense
            {
                BranchId = current.BranchId ?? Guid.Empty,
                SpentOn = req.SpentOn ?? Ledger.Today,
                Category = string.IsNullOrWhiteSpace(req.Category) ? "Genel" : req.Category.Trim(),
                Description = req.Description.Trim(),
                Amount = req.Amount,
                RegisterId = req.RegisterId
            };
            db.Expenses.Add(e);
            db.Log("Gider", "Gider", e.Id, $"{e.Description} · ₺{e.Amount:N2}");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/finance/expenses/{e.Id}", new { e.Id });
        }).Requires("finance.write");
    }
}
