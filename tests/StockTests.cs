using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WELVOLIA.Tests;

/// <summary>Stock: products, movements, barcodes and the drug catalogue.</summary>
public class StockTests(JobHost fixture) : IClassFixture<JobHost>
{
    readonly TestHost host = fixture.Host;

    async Task<Guid> NewProductAsync(HttpClient client, string name, string? barcode = null)
    {
        var made = await (await client.PostAsJsonAsync("/api/v1/inventory/products", new
        {
            name, category = "İlaç", unit = "kutu", barcode, minQuantity = 4m, salePrice = 50m, costPrice = 30m, isExternal = false, drugGroup = (string?)null,
        })).Read();
        return made.GetProperty("id").GetGuid();
    }

    static JsonElement Row(JsonElement list, Guid id) => list.GetProperty("items").EnumerateArray().Single(p => p.GetProperty("id").GetGuid() == id);

    [Fact]
    public async Task Product_is_added_edited_stocked_and_listed_with_its_movements()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var id = await NewProductAsync(vet, "Test Antibiyotik");
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PostAsJsonAsync("/api/v1/inventory/products", new { name = "Test Antibiyotik", category = "", unit = "" })).StatusCode);

        Task Move(string type, decimal quantity, string? lot = null) => vet.PostAsJsonAsync("/api/v1/inventory/stock-movements", new
        {
            productId = id, quantity, movementType = type, lotNo = lot, expiresOn = (string?)null, unitCost = type == "Giriş" ? 32m : (decimal?)null, reason = type,
        }).ContinueWith(async t => Assert.Equal(HttpStatusCode.NoContent, (await t).StatusCode)).Unwrap();
        await Move("Giriş", 10m, "A1");
        await Move("İade", 2m);
        await Move("Çıkış", 3m);
        await Move("Kullanım", 1m);

        var list = await (await vet.GetAsync("/api/v1/inventory/products")).Read();
        var row = Row(list, id);
        Assert.Equal(8m, row.GetProperty("quantity").GetDecimal());
        Assert.Equal(32m, row.GetProperty("purchasePrice").GetDecimal());
        Assert.Equal("Yeterli", row.GetProperty("level").GetString());
        Assert.Equal(8m, await host.DbAsync(db => db.StockMovements.Where(m => m.ProductId == id).SumAsync(m => m.Quantity)));

        var movements = await (await vet.GetAsync($"/api/v1/inventory/products/{id}/movements")).Read();
        Assert.Equal(8m, movements.EnumerateArray().Sum(m => m.GetProperty("quantity").GetDecimal()));
        var types = movements.EnumerateArray().Select(m => m.GetProperty("type").GetString()).ToHashSet();
        Assert.True(types.SetEquals(["Giriş", "İade", "Çıkış", "Kullanım"]));
        var product = await host.DbAsync(db => db.Products.FirstAsync(p => p.Id == id));
        Assert.Equal(HttpStatusCode.NoContent, (await vet.PatchAsJsonAsync($"/api/v1/inventory/products/{id}", new
        {
            name = "Test Antibiyotik 2", category = "İlaç", unit = "kutu", minQuantity = 20m, salePrice = 55m, costPrice = 32m, version = product.Version,
        })).StatusCode);
        row = Row(await (await vet.GetAsync("/api/v1/inventory/products")).Read(), id);
        Assert.Equal("Test Antibiyotik 2", row.GetProperty("name").GetString());
        Assert.Equal("Kritik", row.GetProperty("level").GetString());
        Assert.True(row.GetProperty("needsOrder").GetBoolean());
    }

    [Fact]
    public async Task Withdrawing_more_than_on_hand_is_refused_and_stock_needs_permission()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var id = await NewProductAsync(vet, "Test Serum");
        await (await vet.PostAsJsonAsync("/api/v1/inventory/stock-movements", new { productId = id, quantity = 2m, movementType = "Giriş" })).Content.ReadAsStringAsync();

        var over = await vet.PostAsJsonAsync("/api/v1/inventory/stock-movements", new { productId = id, quantity = 3m, movementType = "Çıkış" });
        Assert.Contains("Test Serum için stok yetersiz (mevcut 2 kutu).", await over.Error(HttpStatusCode.BadRequest));
        Assert.Equal(2m, await host.DbAsync(db => db.StockMovements.Where(m => m.ProductId == id).SumAsync(m => m.Quantity)));
        Assert.Contains("Miktar sıfırdan büyük", await (await vet.PostAsJsonAsync("/api/v1/inventory/stock-movements", new { productId = id, quantity = 0m, movementType = "Giriş" })).Error(HttpStatusCode.BadRequest));
        Assert.Contains("Geçersiz hareket türü", await (await vet.PostAsJsonAsync("/api/v1/inventory/stock-movements", new { productId = id, quantity = 1m, movementType = "Hediye" })).Error(HttpStatusCode.BadRequest));

        var reception = await host.SignInAsync(TestHost.Reception);
        Assert.Equal(HttpStatusCode.Forbidden, (await reception.PostAsJsonAsync("/api/v1/inventory/stock-movements", new { productId = id, quantity = 1m, movementType = "Giriş" })).StatusCode);
    }

    [Fact]
    public async Task Barcode_is_assigned_and_a_gs1_datamatrix_scan_finds_the_product()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var id = await NewProductAsync(vet, "Test Aşı");
        var other = await NewProductAsync(vet, "Test Damla");
        var assigned = await (await vet.PutAsJsonAsync($"/api/v1/inventory/products/{id}/barcode", new { raw = "4006381333931" })).Read();
        Assert.Equal("4006381333931", assigned.GetProperty("barcode").GetString());
        // The GTIN-14 form of the same code belongs to the first product.
        Assert.Equal(HttpStatusCode.Conflict, (await vet.PutAsJsonAsync($"/api/v1/inventory/products/{other}/barcode", new { raw = "04006381333931" })).StatusCode);

        var scan = await (await vet.PostAsJsonAsync("/api/v1/inventory/scan", new { raw = "]d2\u001d0104006381333931172511001" + "0LOT7\u001d21SN9" })).Read();
        Assert.True(scan.GetProperty("dataMatrix").GetBoolean());
        Assert.Equal("04006381333931", scan.GetProperty("gtin").GetString());
        Assert.Equal("2025-11-30", scan.GetProperty("expiresOn").GetString());
        Assert.Equal("LOT7", scan.GetProperty("lotNo").GetString());
        Assert.Equal("SN9", scan.GetProperty("serial").GetString());
        Assert.True(scan.GetProperty("found").GetBoolean());
        Assert.Equal(id, scan.GetProperty("product").GetProperty("id").GetGuid());
        Assert.Contains("geçmiş", scan.GetProperty("product").GetProperty("warning").GetString());

        var plain = await (await vet.PostAsJsonAsync("/api/v1/inventory/scan", new { raw = " 869 0000 " })).Read();
        Assert.False(plain.GetProperty("dataMatrix").GetBoolean());
        Assert.Equal("8690000", plain.GetProperty("code").GetString());
        Assert.False(plain.GetProperty("found").GetBoolean());
        Assert.Contains("Barkod okunamadı", await (await vet.PostAsJsonAsync("/api/v1/inventory/scan", new { raw = "1" })).Error(HttpStatusCode.BadRequest));
    }

    [Fact]
    public async Task A_catalogue_drug_becomes_a_product_and_an_unknown_one_is_not_added()
    {
        var vet = await host.SignInAsync(TestHost.Vet);
        var catalog = await (await vet.GetAsync("/api/v1/catalog")).Read();
        var drug = catalog.GetProperty("drugs").EnumerateArray().First(d => d.GetProperty("name").GetString() == "Meloksikam");
        var id = drug.GetProperty("id").GetString();
        // The picker turns a species' "mg/kg" dose into an amount by the patient's weight.
        var doses = (await (await vet.GetAsync($"/api/v1/catalog/drugs/{id}")).Read()).GetProperty("doses");
        Assert.EndsWith("mg/kg", doses.EnumerateArray().Single(d => d.GetProperty("species").GetString() == "Köpek").GetProperty("dose").GetString());
        var added = await (await vet.PostAsJsonAsync($"/api/v1/catalog/drugs/{id}/product", new { salePrice = 120m })).Read();
        Assert.False(added.GetProperty("duplicate").GetBoolean());
        Assert.Equal(id, await host.DbAsync(db => db.Products.Where(p => p.Name == "Meloksikam").Select(p => p.CatalogId).SingleAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await vet.PostAsJsonAsync("/api/v1/catalog/drugs/i-yok/product", new { name = "X" })).StatusCode);
    }
}
