/*
 * Registers the inventory HTTP endpoints on a route group: a product listing, product create and
 * update, stock movements, and a product's recent movement history. The listing combines products
 * with ledger balances and per-lot balances, then derives reorder and expiry fields. Create and
 * update validate the request and check barcode ownership, then copy the fields through Apply.
 * Stock-in movements find or create a lot themselves, while outbound types go through
 * Ledger.Withdraw. Each write calls db.Log before its single SaveChangesAsync, so the log entry is
 * saved in the same call as the change.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

public static class InventoryEndpoints
{
    /// <summary>
    /// PurchasePrice is bound from the JSON property "costPrice". Version is only used on update,
    /// and only when it is given.
    /// </summary>
    public record ProductRequest(string Name, string Category, string Unit, string? Barcode,
        decimal MinQuantity, decimal SalePrice, [property: JsonPropertyName("costPrice")] decimal PurchasePrice, bool IsService,
        string? DrugGroup, long? Version);

    /// <summary>
    /// Quantity is expected to be positive; the direction of the movement comes from Type, which is
    /// bound from "movementType".
    /// </summary>
    public record MovementRequest(Guid ProductId, decimal Quantity, [property: JsonPropertyName("movementType")] string Type, string? LotNo,
        DateOnly? ExpiresOn, decimal? UnitCost, string? Reason);

    public static void MapInventory(this RouteGroupBuilder api)
    {
        api.MapGet("/inventory/products", async (AppDbContext db) =>
        {
            var today = Ledger.Today;
            var products = await db.Products.Include(p => p.Lots).Where(p => !p.IsService)
                .OrderBy(p => p.Name).ToListAsync();

            // Bakiyeler iki sorguyla (toplam + parti bazında) — ürün sorgusuna alt sorgu olarak gömülmüyor.
            var qty = await Ledger.Quantities(db);
            // Lot balances are summed in memory from movements that carry a lot. Movements without
            // a lot still count toward the product total in qty, but toward no lot.
            var lotQty = (await db.StockMovements.Where(m => m.LotId != null)
                .Select(m => new { LotId = m.LotId!.Value, m.Quantity })
                .ToListAsync()).GroupBy(r => r.LotId).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));

            var rows = products.Select(p =>
            {
                var quantity = qty.GetValueOrDefault(p.Id);
                // Only unarchived lots with a positive balance are listed. Lots without an expiry
                // sort last through DateOnly.MaxValue, so the first dated lot is the one expiring
                // soonest.
                var lots = p.Lots.Where(l => !l.IsArchived && lotQty.GetValueOrDefault(l.Id) > 0)
                    .OrderBy(l => l.ExpiresOn ?? DateOnly.MaxValue).ToList();
                var soonest = lots.FirstOrDefault(l => l.ExpiresOn != null);
                // For example, an expiry ten days after today gives 10. An expired lot gives a
                // negative number, which still satisfies the "<= 30" test for expiring.
                int? days = soonest?.ExpiresOn is { } d ? d.DayNumber - today.DayNumber : null;
                // For suggested, with MinQuantity 10 and quantity 4 the result is 20 - 4 = 16.
                // Once quantity reaches twice the minimum, the value floors at 1.
                return new
                {
                    p.Id, p.Name, p.Category, p.Unit, p.Barcode, p.MinQuantity, p.SalePrice, p.PurchasePrice,
                    p.DrugGroup, p.Version, quantity, level = Ledger.LevelOf(quantity, p.MinQuantity),
                    needsOrder = quantity < p.MinQuantity,
                    suggested = Math.Max(p.MinQuantity * 2 - quantity, 1m),
                    expiresOn = soonest?.ExpiresOn, expiryDays = days,
                    expiring = days is not null and <= 30,
                    lots = lots.Select(l => new { l.Id, l.LotNo, l.ExpiresOn, quantity = lotQty.GetValueOrDefault(l.Id) })
                };
            }).ToList();

            // The stock value multiplies each product's balance by its sale price, not its
            // purchase price.
            return Results.Ok(new
            {
                items = rows,
                stockValue = rows.Sum(i => i.quantity * i.SalePrice),
                needsOrder = rows.Count(i => i.needsOrder),
                expiring = rows.Count(i => i.expiring)
            });
        });

        api.MapPost("/inventory/products", async (ProductRequest req, AppDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return AuthExtensions.Bad("Ürün adı gerekli.");
            if (req.SalePrice < 0 || req.PurchasePrice < 0 || req.MinQuantity < 0)
                return AuthExtensions.Bad("Fiyat ve asgari miktar eksi olamaz.");
            // The duplicate check compares against the trimmed name, which is the form Apply
            // stores.
            if (await db.Products.AnyAsync(p => p.Name == req.Name.Trim()))
                return AuthExtensions.Conflict("Bu adla bir ürün zaten var.");

            var barcode = Barcodes.Clean(req.Barcode);
            // A barcode that cleans down to nothing skips the ownership check, and Apply then
            // stores null.
            if (barcode is { Length: > 0 })
            {
                var taken = await BarcodeEndpoints.OwnerOfAsync(db, barcode);
                if (taken is not null) return AuthExtensions.Conflict($"Bu barkod “{taken.Name}” ürününde kayıtlı.");
            }

            var product = new Product();
            Apply(product, req);
            db.Products.Add(product);
            db.Log("Ekleme", "Ürün", product.Id, $"{product.Name} ({product.Category})");
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/inventory/products/{product.Id}", new { id = product.Id });
        }).Requires("stock.write");

        api.MapPatch("/inventory/products/{id:guid}", async (Guid id, ProductRequest req, AppDbContext db) =>
        {
            if (string.IsNullOrWhiteSpace(req.Name)) return AuthExtensions.Bad("Ürün adı gerekli.");
            var p = await db.Products.FirstOrDefaultAsync(x => x.Id == id);
            if (p is null) return AuthExtensions.Missing("Ürün");
            // The client's Version replaces the original value EF Core tracks for this entity. Any
            // Version check made by SaveChangesAsync therefore uses what the client read, not the
            // value just loaded.
            if (req.Version is { } v) db.Entry(p).Property(x => x.Version).OriginalValue = v;

            var barcode = Barcodes.Clean(req.Barcode);
            if (barcode is { Length: > 0 })
            {
                // Unlike the create path, this lookup also receives the product's own id.
                var taken = await BarcodeEndpoints.OwnerOfAsync(db, barcode, id);
                if (taken is not null) return AuthExtensions.Conflict($"Bu barkod “{taken.Name}” ürününde kayıtlı.");
            }

            Apply(p, req);
            db.Log("Güncelleme", "Ürün", p.Id, p.Name);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("stock.write");

        // Giriş / girdi alma.
        api.MapPost("/inventory/stock-movements", async (MovementRequest req, AppDbContext db, ICurrentUser current) =>
        {
            if (req.Quantity <= 0) return AuthExtensions.Bad("Miktar sıfırdan büyük olmalı.");
            var product = await db.Products.Include(p => p.Lots).FirstOrDefaultAsync(p => p.Id == req.ProductId);
            if (product is null) return AuthExtensions.Missing("Ürün");
            if (product.IsService) return AuthExtensions.Bad("Hizmet kalemleri stok tutmaz.");

            switch (req.Type)
            {
                case "Giriş": case "İade":
                {
                    // A blank lot number defaults to "L" plus today's date as yyMMdd. Same-day
                    // receipts without a lot number and with an equal expiry therefore land in one
                    // lot.
                    var lotNo = string.IsNullOrWhiteSpace(req.LotNo) ? $"L{Ledger.Today:yyMMdd}" : req.LotNo.Trim();
                    // A lot matches only when both the number and the expiry are equal. The same
                    // number with another expiry creates a separate lot.
                    var lot = product.Lots.FirstOrDefault(l => l.LotNo == lotNo && l.ExpiresOn == req.ExpiresOn);
                    if (lot is null) { lot = new StockLot { ProductId = product.Id, LotNo = lotNo, ExpiresOn = req.ExpiresOn }; db.StockLots.Add(lot); }
                    db.StockMovements.Add(new StockMovement
                    {
                        TenantId = product.TenantId, ProductId = product.Id, LotId = lot.Id, Quantity = req.Quantity,
                        Type = req.Type, UnitCost = req.UnitCost, Reason = req.Reason?.Trim(),
                        UserId = current.UserId, UserName = current.UserName
                    });
                    // Only a positive unit cost overwrites the product's purchase price; a null or
                    // zero cost leaves it unchanged.
                    if (req.UnitCost is > 0m) product.PurchasePrice = req.UnitCost.Value;
                    break;
                }
                case "Çıkış" or "Kullanım" or "Sayım düzeltme":
                {
                    // Withdraw returns an error message or null. On an error the handler returns
                    // before SaveChangesAsync, so nothing tracked here is saved.
                    var error = await Ledger.Withdraw(db, current, product.Id, req.Quantity, req.Type, req.Reason?.Trim() ?? "", "Elle");
                    if (error is not null) return AuthExtensions.Bad(error);
                    break;
                }
                default:
                    return AuthExtensions.Bad("Geçersiz hareket türü.");
            }

            db.Log("Stok", "Ürün", product.Id, $"{product.Name}: {req.Type} {req.Quantity:0.##} {product.Unit}");
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).Requires("stock.write");

        // Returns at most the 100 newest movements. An unknown id yields an empty list rather than
        // a not-found result.
        api.MapGet("/inventory/products/{id:guid}/movements", async (Guid id, AppDbContext db) =>
            Results.Ok(await db.StockMovements.Where(m => m.ProductId == id).OrderByDescending(m => m.AtUtc)
                .Take(100).Select(m => new { m.Id, m.AtUtc, m.Type, m.Quantity, m.Reason, m.UserName }).ToListAsync()));
    }

    /// <summary>
    /// Overwrites every field, IsService included, so a PATCH acts as a full replacement. A blank
    /// Category defaults to "İlaç" and a blank Unit to "adet".
    /// </summary>
    static void Apply(Product p, ProductRequest r)
    {
        p.Name = r.Name.Trim();
        p.Category = string.IsNullOrWhiteSpace(r.Category) ? "İlaç" : r.Category.Trim();
        p.Unit = string.IsNullOrWhiteSpace(r.Unit) ? "adet" : r.Unit.Trim();
        p.Barcode = Barcodes.Clean(r.Barcode) is { Length: > 0 } b ? b : null;
        p.MinQuantity = r.MinQuantity;
        p.SalePrice = r.SalePrice;
        p.PurchasePrice = r.PurchasePrice;
        p.IsService = r.IsService;
        p.DrugGroup = string.IsNullOrWhiteSpace(r.DrugGroup) ? null : r.DrugGroup.Trim();
    }
}
