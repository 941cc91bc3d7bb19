/*
 * Static ledger helpers that get stock balances by summing stock movement rows per product or per
 * lot, record withdrawals as negative movements spread across lots, number invoices by day and
 * grade stock levels. Withdraw reads balances through LotQuantities and only adds rows to the
 * context, so the caller must save them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;
using WELVOLIA.Application;

namespace WELVOLIA.Api.Endpoints;

// Ortak defter yardımcıları.
public static class Ledger
{
    /// <summary>
    /// Shifts UTC by Seed.Istanbul before taking the date, so the day, and each invoice prefix,
    /// changes at that offset's midnight.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow.Add(Seed.Istanbul));

    // ürün -> net miktar; ürün toplamı tüm hareketlerin toplamıdır.
    public static async Task<Dictionary<Guid, decimal>> Quantities(AppDbContext db) =>
        (await db.StockMovements
            .Select(m => new { m.ProductId, m.Quantity })
            .ToListAsync())
        .GroupBy(r => r.ProductId)
        .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

    /// <summary>
    /// Movements with no lot are left out, so this per-lot sum can differ from the product total in
    /// Quantities.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> LotQuantities(AppDbContext db, Guid productId) =>
        (await db.StockMovements
            .Where(m => m.ProductId == productId && m.LotId != null)
            .Select(m => new { m.LotId, m.Quantity })
            .ToListAsync())
        .GroupBy(r => r.LotId!.Value)
        .ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

    // Stok çıkışı: mevcut stoktan düşer, eksiye girmez; en eski son kullanma tarihli partiden
    // başlayarak düşülür. Yetersizse hata metni döner.
    public static async Task<string?> Withdraw(AppDbContext db, ICurrentUser user, Guid productId, decimal quantity,
        string type, string? reason, string refType, Guid? refId = null)
    {
        var product = await db.Products.Include(p => p.Lots).FirstOrDefaultAsync(p => p.Id == productId);
        if (product is null) return "Ürün bulunamadı.";
        // Service products succeed at once and write no movement.
        if (product.IsService) return null; // hizmet stoksuz

        var lots = await LotQuantities(db, productId);
        // Only lots that are not archived and have a positive balance count toward the available
        // stock.
        var onHand = product.Lots
            .Where(l => !l.IsArchived && lots.GetValueOrDefault(l.Id) > 0)
            .Sum(l => lots[l.Id]);
        if (onHand < quantity) return $"{product.Name} için stok yetersiz (mevcut {onHand:0.##} {product.Unit}).";

        var need = quantity;
        // Lots with no expiry date sort as DateOnly.MaxValue, so they are used last.
        foreach (var lot in product.Lots
                     .Where(l => !l.IsArchived && lots.GetValueOrDefault(l.Id) > 0)
                     .OrderBy(l => l.ExpiresOn == null ? DateOnly.MaxValue : l.ExpiresOn.Value))
        {
            // For example, a need of 5 with lots holding 3 and 4 takes 3, then 2, and stops.
            var take = Math.Min(need, lots[lot.Id]);
            db.StockMovements.Add(new StockMovement
            {
                TenantId = product.TenantId, ProductId = productId, LotId = lot.Id, Quantity = -take,
                Type = type, Reason = reason, RefType = refType, RefId = refId, UserId = user.UserId,
                UserName = user.UserName
            });
            need -= take;
            if (need <= 0) break;
        }
        return null;
    }

    // Gün bazlı ardışık fatura numarası (örn. 20260115-001).
    public static async Task<string> NextInvoiceNumber(AppDbContext db)
    {
        var prefix = $"{Today:yyyyMMdd}-";
        // IgnoreQueryFilters also counts invoices the global filters would hide, so the sequence
        // runs across them. With two matches the result ends in -003.
        var count = await db.Invoices.IgnoreQueryFilters()
            .CountAsync(i => i.Number.StartsWith(prefix));
        return $"{prefix}{count + 1:000}";
    }

    /// <summary>
    /// With min 10, a quantity of 4 gives Kritik, 7 gives Azalıyor and 10 gives Yeterli.
    /// </summary>
    public static string LevelOf(decimal qty, decimal min) =>
        qty < min / 2 ? "Kritik" : qty < min ? "Azalıyor" : "Yeterli";
}
