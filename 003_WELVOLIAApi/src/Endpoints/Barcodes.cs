/*
 * Turns raw scanner input into a normalised code and, for GS1 DataMatrix payloads, a GTIN, expiry,
 * lot and serial, then matches products by that code. Barcodes.Parse is the single entry point:
 * both HTTP handlers and OwnerOfAsync call it, then compare Product.Barcode with
 * ScannedCode.Candidates, so a stored 13-digit EAN and a scanned 14-digit GTIN find the same
 * product. The scan endpoint returns the match with its summed stock and expiry warnings. The
 * assign endpoint stores the parsed code only after checking that no other product already holds
 * any of its forms.
 */
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api.Endpoints;

/// <summary>
/// A scanned code: either a plain barcode (EAN-13/-8, UPC-A, manual entry)
/// or a GS1 DataMatrix whose application-identifier groups are split into
/// GTIN, expiry, lot and serial.
///
/// The product master holds whatever the user set, while a DataMatrix
/// carries a 14-digit GTIN. So lookups go through
/// <see cref="ScannedCode.Candidates"/>: the code, the GTIN, and each
/// all-digit form zero-padded to 8, 12, 13 or 14 digits.
/// </summary>
public sealed record ScannedCode(
    string Raw, string Code, string? Gtin, DateOnly? ExpiresOn, string? LotNo, string? Serial)
{
    public bool IsDataMatrix => Gtin is not null;
    /// <summary>
    /// Rebuilt on each read. For example, Code "0123" is all digits, so its core "123" is padded to
    /// 8, 12, 13 and 14 digits, giving five keys in total. A non-digit code yields only itself.
    /// </summary>
    public IReadOnlyList<string> Candidates
    {
        get
        {
            var all = new List<string> { Code };
            // For a DataMatrix, Code and Gtin are the same string, so this loop adds duplicates
            // that Distinct later removes.
            foreach (var d in new[] { Code, Gtin ?? "" })
                if (d.Length > 0 && d.All(char.IsAsciiDigit))
                {
                    all.Add(d);
                    // A core longer than a width is not padded to that width, so a 13-digit core
                    // yields only its 13- and 14-digit forms.
                    var core = d.TrimStart('0');
                    foreach (var w in new[] { 8, 12, 13, 14 })
                        if (core.Length <= w)
                            all.Add(core.PadLeft(w, '0'));
                }
            var uniq = new List<string>();
            uniq.AddRange(all.Where(c => c.Length > 0).Distinct());
            return uniq;
        }
    }
}

public static class Barcodes
{
    /// <summary>
    /// This is the GS1 group separator. It ends variable-length fields, and Parse also puts it in
    /// place of "(" in the printed AI form.
    /// </summary>
    private const char Gs = (char)0x1D;

    /// <summary>Removes whitespace and control characters (scanner noise).</summary>
    public static string Clean(string? raw)
        => new((raw ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

    public static ScannedCode Parse(string? raw)
    {
        var s = (raw ?? "").Trim();
        // Any three-character prefix starting with "]" is dropped, whichever symbology it names.
        if (s.Length > 3 && s[0] == ']') s = s[3..];                 // ]d2 DataMatrix prefix
        s = s.Replace("(", Gs.ToString()).Replace(")", "");          // human-readable AI form
        var d = s.TrimStart(Gs);

        // A bare 16-character "01"+14-digit string with nothing after it and no separator falls
        // through and is treated as a plain code.
        if (d.Length >= 16 && d.StartsWith("01", StringComparison.Ordinal)
            && d.Substring(2, 14).All(char.IsAsciiDigit)
            && (d.Length > 16 || s.Contains(Gs)))                    // genuine GS1: fixed-length AIs after 01
        {
            var gtin = d.Substring(2, 14);
            DateOnly? exp = null;
            string? lot = null, ser = null;

            // The GTIN always occupies positions 0–15, so AI parsing starts at 16.
            var i = 16;
            while (i < d.Length)
            {
                if (d[i] == Gs) { i++; continue; }
                // A truncated AI or field stops parsing. The fields read so far are kept.
                if (i + 2 > d.Length) break;
                var ai = d.Substring(i, 2); i += 2;
                // All four date AIs consume six characters so that later fields stay aligned, but
                // only AI 17 (expiry) is stored.
                if (ai is "17" or "15" or "11" or "13")              // YYMMDD
                {
                    if (i + 6 > d.Length) break;
                    var six = d.Substring(i, 6); i += 6;
                    if (ai == "17" && six.All(char.IsAsciiDigit))
                    {
                        // The two-digit year is always taken as 20YY.
                        var y = 2000 + int.Parse(six[..2], System.Globalization.CultureInfo.InvariantCulture);
                        var mo = int.Parse(six.Substring(2, 2), System.Globalization.CultureInfo.InvariantCulture);
                        var dd = int.Parse(six[4..], System.Globalization.CultureInfo.InvariantCulture);
                        // An invalid month leaves the expiry null. Day 00 means the month's last
                        // day, and an oversized day is clamped: month 04 with day 31 becomes day
                        // 30.
                        if (mo is >= 1 and <= 12)
                            exp = new DateOnly(y, mo, dd == 0 ? DateTime.DaysInMonth(y, mo) : Math.Min(dd, DateTime.DaysInMonth(y, mo)));
                    }
                }
                else if (ai is "10" or "21")
                {
                    // Lot and serial run to the next separator, capped at 20 characters. Anything
                    // after the cap is read as the next AI.
                    var gsAt = d.IndexOf(Gs, i);
                    if (gsAt < 0) gsAt = d.Length;
                    var val = d[i..Math.Min(gsAt, i + 20)];
                    i += val.Length;
                    if (ai == "10") lot = val; else ser = val;
                }
                else break;
            }
            // Code is set to the GTIN, so lookups and stored barcodes use the GTIN, not the full
            // payload.
            return new ScannedCode(raw ?? "", gtin, gtin, exp,
                string.IsNullOrEmpty(lot) ? null : lot, string.IsNullOrEmpty(ser) ? null : ser);
        }

        // In the plain path the separators, including those made from "(", are removed, so "(123)"
        // becomes "123".
        return new ScannedCode(raw ?? "", Clean(s.Replace(Gs.ToString(), "")), null, null, null, null);
    }
}

public static class BarcodeEndpoints
{
    public record ScanRequest(string Raw);
    /// <summary>Assigns (or, when blank, clears) a product's barcode.</summary>
    public record AssignRequest(string Raw);

    /// <summary>Product owning a code under any of its GS1
    /// interpretations (GTIN-13 vs GTIN-14 differ only by leading zero).</summary>
    public static async Task<Domain.Entities.Product?> OwnerOfAsync(AppDbContext db, string barcode, Guid? except = null)
    {
        // The barcode is re-parsed so its candidate forms are compared, not only the literal
        // string.
        var keys = Barcodes.Parse(barcode).Candidates;
        // Passing except skips the product being edited, so reassigning its own code is not
        // reported as a conflict.
        return await db.Products.FirstOrDefaultAsync(p => p.Barcode != null && keys.Contains(p.Barcode) && p.Id != except);
    }

    public static void MapBarcodes(this RouteGroupBuilder api)
    {
        api.MapPost("/inventory/scan", async (ScanRequest req, AppDbContext db) =>
        {
            var scan = Barcodes.Parse(req.Raw);
            // The length checks apply to the parsed Code, which for a DataMatrix is the 14-digit
            // GTIN.
            if (scan.Code.Length < 3) return AuthExtensions.Bad("Barkod okunamadı; yeniden okutun.");
            if (scan.Code.Length > 64) return AuthExtensions.Bad("Barkod çok uzun.");

            var keys = scan.Candidates;
            // Lots are loaded only to test whether the scanned lot number is known.
            var product = await db.Products.Include(p => p.Lots)
                .FirstOrDefaultAsync(p => p.Barcode != null && keys.Contains(p.Barcode));
            object? info = null;
            if (product is not null)
            {
                // Movement quantities are summed after loading, giving the current stock.
                var stock = (await db.StockMovements.Where(m => m.ProductId == product.Id)
                    .Select(m => m.Quantity).ToListAsync()).Sum();
                var today = Ledger.Today;
                // A scanned DataMatrix carries the box's real expiry; a
                // past date means this individual box is spoiled even
                // though the product master's date may be fine.
                var boxExpired = scan.ExpiresOn is { } e && e < today;
                // A past expiry gives a spoiled-box warning. An expiry zero to thirty days away
                // gives a days-left warning. Otherwise the warning is null.
                info = new
                {
                    id = product.Id,
                    name = product.Name,
                    category = product.Category,
                    unit = product.Unit,
                    barcode = product.Barcode,
                    salePrice = product.SalePrice,
                    purchasePrice = product.PurchasePrice,
                    isService = product.IsService,
                    minQuantity = product.MinQuantity,
                    stock,
                    level = Ledger.LevelOf(stock, product.MinQuantity),
                    lotKnown = scan.LotNo is not null && product.Lots.Any(l => !l.IsArchived && l.LotNo == scan.LotNo),
                    warning = boxExpired
                        ? $"Okutulan kutunun son kullanma tarihi geçmiş ({scan.ExpiresOn:dd.MM.yyyy})."
                        : scan.ExpiresOn is { } x && x.DayNumber - today.DayNumber <= 30
                            ? $"Son kullanma tarihine {x.DayNumber - today.DayNumber} gün kaldı."
                            : null,
                };
            }
            return Results.Ok(new { code = scan.Code, dataMatrix = scan.IsDataMatrix, gtin = scan.Gtin,
                                    expiresOn = scan.ExpiresOn, lotNo = scan.LotNo, serial = scan.Serial,
                                    found = product is not null, product = info });
        });

        api.MapPut("/inventory/products/{id:guid}/barcode", async (Guid id, AssignRequest req, AppDbContext db) =>
        {
            var product = await db.Products.FirstOrDefaultAsync(p => p.Id == id);
            if (product is null) return AuthExtensions.Missing("Ürün");
            var s = Barcodes.Parse(req.Raw);
            var code = s.Code;
            // A blank or all-noise input clears the barcode rather than failing.
            if (code.Length == 0) product.Barcode = null;
            else
            {
                if (code.Length < 3 || code.Length > 64) return AuthExtensions.Bad("Barkod 3–64 karakter olmalı.");
                // The uniqueness check compares every candidate form, so a 14-digit GTIN collides
                // with an existing 13-digit EAN of the same product.
                var owner = await OwnerOfAsync(db, code, id);
                if (owner is not null) return AuthExtensions.Conflict($"Bu barkod “{owner.Name}” ürününde kayıtlı.");
                // Only the parsed code is stored. Expiry, lot and serial from a DataMatrix are
                // discarded here.
                product.Barcode = code;
            }
            // The log entry is written before SaveChangesAsync, for both assignment and clearing.
            db.Log("Güncelleme", "Ürün", product.Id, $"{product.Name}: " + (product.Barcode is null ? "barkod kaldırıldı" : $"barkod {product.Barcode}"));
            await db.SaveChangesAsync();
            return Results.Ok(new { id = product.Id, name = product.Name, barcode = product.Barcode });
        }).Requires("stock.write");
    }
}
