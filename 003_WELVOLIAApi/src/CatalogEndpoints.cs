/*
 * Exposes read endpoints for a reference catalog of diseases, drugs and symptoms, plus one
 * endpoint that creates a stock product linked to a catalog drug. Each read endpoint combines the
 * in-memory CatalogService with the database: products are matched to catalog entries through
 * their CatalogId, and on-hand amounts come from Ledger.Quantities. The overview endpoint also
 * mines recent examination diagnoses for terms the catalog lacks. The create endpoint validates
 * input, then handles name and barcode collisions before inserting a product and writing a log
 * entry.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Api.Endpoints;
using WELVOLIA.Domain.Entities;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

public static class CatalogEndpoints
{
    /// <summary>
    /// A single CatalogService instance is shared by every request the endpoints below serve.
    /// </summary>
    public static IServiceCollection AddCatalog(this IServiceCollection services)
        => services.AddSingleton<CatalogService>();

    public static void MapCatalog(this RouteGroupBuilder api)
    {
        api.MapGet("/catalog", async (CatalogService catalog, AppDbContext db, HttpContext http) =>
        {
            // Catalog disease names are folded with the same Fold used on diagnosis terms below,
            // so a term matches a catalog disease exactly when their folded keys are equal.
            var known = catalog.Diseases.Select(d => CatalogService.Fold(d.Name)).ToHashSet();
            // Only the 2000 newest examinations with a non-empty Diagnoses string are read, which
            // bounds the work no matter how large the table grows.
            var diagnoses = await db.Examinations
                .Where(e => e.Diagnoses != "").OrderByDescending(e => e.StartedAtUtc).Select(e => e.Diagnoses)
                .Take(2000).ToListAsync();
            // Each Diagnoses value is split on '|' with entries trimmed and blanks dropped. Terms
            // are grouped by folded key, and empty or known keys are removed. The 300 most
            // frequent groups are returned as their first spelling. For example, "Otitis |
            // otitis|Parvo" gives two entries for one group if Fold maps both spellings to the
            // same key, and "Otitis" is the spelling returned.
            var freq = diagnoses.SelectMany(d => d.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .GroupBy(CatalogService.Fold).Where(g => g.Key.Length > 0 && !known.Contains(g.Key))
                .OrderByDescending(g => g.Count()).Take(300).Select(g => g.First()).ToArray();

            // A product missing from this map gets the value type's default through
            // GetValueOrDefault.
            var qty = await Ledger.Quantities(db);
            // Services and archived products are excluded, so only physical, active stock is
            // offered.
            var products = await db.Products.Where(p => !p.IsService && !p.IsArchived)
                .OrderBy(p => p.Name)
                .Select(p => new { p.Id, p.Name, p.Category, p.Unit, p.DrugGroup, p.CatalogId })
                .ToListAsync();

            // The response may be reused by the client for 60 seconds. Marking it private keeps
            // shared caches from storing it.
            http.Response.Headers.CacheControl = "private, max-age=60";
            return Results.Ok(new
            {
                catalog.Version,
                dosage_note = "Katalog başvuru amaçlıdır. Tanı ve doz kararı hekime aittir; dozları ürün prospektüsüyle doğrulayın.",
                catalog.Symptoms,
                diseases = catalog.Diseases.Select(d => new
                {
                    d.Id, d.Name, d.Synonyms, d.Species, system = d.System, d.Symptoms,
                    d.Zoonotic, d.Notifiable
                }),
                drugs = catalog.Drugs.Select(d => new
                {
                    d.Id, d.Name, d.Synonyms, @class = d.Class, group = d.Group, d.Unit, d.Forms
                }),
                frequent_terms = freq,
                products = products.Select(p => new
                {
                    p.Id, p.Name, p.Category, p.Unit, drug_group = p.DrugGroup, catalog_id = p.CatalogId,
                    quantity = qty.GetValueOrDefault(p.Id)
                })
            });
        });

        // Hastalık ayrıntısı: tedaviler ve stoktaki karşılıkları.
        api.MapGet("/catalog/diseases/{id}", async (string id, CatalogService catalog, AppDbContext db) =>
        {
            var d = catalog.Disease_(id);
            // An unknown disease id yields the Missing result and never reaches the database.
            if (d is null) return AuthExtensions.Missing("Hastalık");
            // Treatment drugs without a catalog DrugId are dropped, and duplicates are removed so
            // the product query is given each id once.
            var ids = d.Treatments.SelectMany(t => t.Drugs).Select(x => x.DrugId).Where(x => x != null).Distinct().ToList();
            var qty = await Ledger.Quantities(db);
            // Products are grouped by CatalogId. Indexing an ILookup with an absent key yields an
            // empty sequence, so a drug with no linked product produces an empty stock array.
            var stock = (await db.Products
                .Where(p => p.CatalogId != null && ids.Contains(p.CatalogId) && !p.IsArchived)
                .Select(p => new { p.Id, p.Name, p.CatalogId, p.DrugGroup }).ToListAsync())
                .ToLookup(p => p.CatalogId);
            return Results.Ok(new
            {
                id = d.Id, name = d.Name, synonyms = d.Synonyms, species = d.Species,
                system = d.System, symptoms = d.Symptoms, summary = d.Summary,
                zoonotic = d.Zoonotic, notifiable = d.Notifiable,
                treatments = d.Treatments.Select(t => new
                {
                    title = t.Title, detail = t.Detail, drugs = t.Drugs.Select(x => new
                    {
                        drug = x.Drug, drug_id = x.DrugId, dose = x.Dose, route = x.Route,
                        frequency = x.Frequency, duration = x.Duration,
                        group = x.DrugId is { } did ? catalog.Drug_(did)?.Group : null,
                        stock = x.DrugId is null ? Array.Empty<object>()
                            : stock[x.DrugId].Select(p => new { id = p.Id, name = p.Name, quantity = qty.GetValueOrDefault(p.Id) }).ToArray()
                    })
                })
            });
        });

        // İlaç dizini.
        api.MapGet("/catalog/drugs/{id}", async (string id, CatalogService catalog, AppDbContext db) =>
        {
            var d = catalog.Drug_(id);
            if (d is null) return AuthExtensions.Missing("İlaç");
            var qty = await Ledger.Quantities(db);
            // Products are matched by exact CatalogId and archived ones are skipped. The quantity
            // is attached after the query, in memory.
            var local = (await db.Products.Where(p => p.CatalogId == id && !p.IsArchived)
                .Select(p => new { p.Id, p.Name, p.Unit }).ToListAsync())
                .Select(p => new { id = p.Id, name = p.Name, unit = p.Unit, quantity = qty.GetValueOrDefault(p.Id) }).ToList();
            // The diseases list holds every catalog disease whose treatments reference this drug
            // id, capped at 40.
            return Results.Ok(new
            {
                id = d.Id, name = d.Name, synonyms = d.Synonyms, @class = d.Class, group = d.Group,
                forms = d.Forms, unit = d.Unit, warnings = d.Warnings, food_animal = d.FoodAnimal,
                doses = d.Doses.Select(x => new { species = x.Species, dose = x.Dose_, route = x.Route, frequency = x.Frequency, duration = x.Duration, note = x.Note }),
                local_products = local,
                diseases = catalog.Diseases.Where(h => h.Treatments.Any(t => t.Drugs.Any(x => x.DrugId == id)))
                    .Select(h => new { id = h.Id, name = h.Name }).Take(40)
            });
        });

        // Kataloğun "Stokta" diyebileceği bir ilaç: kataloğa bağlı ürün.
        api.MapPost("/catalog/drugs/{id}/product", async (string id, StockRequest req, CatalogService catalog, AppDbContext db) =>
        {
            var drug = catalog.Drug_(id);
            if (drug is null) return AuthExtensions.Missing("İlaç");
            // A blank name falls back to the catalog drug's name. The 160-character limit applies
            // to the trimmed result.
            var name = string.IsNullOrWhiteSpace(req.Name) ? drug.Name : req.Name.Trim();
            if (name.Length > 160) return AuthExtensions.Bad("Ürün adı çok uzun.");
            // A null price or minimum compares false against 0, so it passes this check and is
            // stored as 0 below.
            if (req.SalePrice < 0 || req.PurchasePrice < 0 || req.MinQuantity < 0) return AuthExtensions.Bad("Fiyat ve asgari miktar eksi olamaz.");

            // Names must be unique. If a product with the same name is already linked to this
            // drug, it is returned with duplicate = true rather than inserted again. A same-named
            // product linked to anything else is a conflict.
            var dup = await db.Products.FirstOrDefaultAsync(p => p.Name == name);
            if (dup is not null)
                return dup.CatalogId == id
                    ? Results.Ok(new { id = dup.Id, name = dup.Name, duplicate = true })
                    : AuthExtensions.Conflict("Bu adla bir ürün zaten var.");
            var barcode = Barcodes.Clean(req.Barcode);
            // A cleaned barcode that is null or empty skips the ownership check and is stored as
            // null.
            if (barcode is { Length: > 0 })
            {
                var owner = await BarcodeEndpoints.OwnerOfAsync(db, barcode);
                if (owner is not null) return AuthExtensions.Conflict($"Bu barkod “{owner.Name}” ürününde kayıtlı.");
            }

            // Category becomes "Aşı" only when the drug class is exactly "Aşı", and "İlaç"
            // otherwise. An empty drug group is stored as null.
            var p = new Product
            {
                Name = name,
                Category = drug.Class == "Aşı" ? "Aşı" : "İlaç",
                Unit = string.IsNullOrWhiteSpace(req.Unit) ? drug.Unit : req.Unit.Trim(),
                DrugGroup = drug.Group.Length > 0 ? drug.Group : null,
                CatalogId = id,
                SalePrice = req.SalePrice ?? 0,
                PurchasePrice = req.PurchasePrice ?? 0,
                MinQuantity = req.MinQuantity ?? 0,
                Barcode = barcode is { Length: > 0 } ? barcode : null
            };
            db.Products.Add(p);
            db.Log("Ekleme", "Ürün", p.Id, $"{p.Name} (katalogdan: {drug.Name})");
            // The single SaveChangesAsync call persists the new product together with whatever
            // db.Log staged on the same context.
            await db.SaveChangesAsync();
            return Results.Created($"/api/v1/inventory/products/{p.Id}", new { id = p.Id, name = p.Name, duplicate = false });
        }).Requires("stock.write");
    }

    /// <summary>
    /// All fields are optional. A missing name or unit is taken from the catalog drug, and a
    /// missing price or minimum quantity becomes 0.
    /// </summary>
    public sealed record StockRequest(string? Name, string? Unit, decimal? SalePrice, decimal? PurchasePrice, decimal? MinQuantity, string? Barcode);
}
