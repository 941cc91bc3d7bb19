/*
 * Describes stock items and services, their lots and a movement log. A product lists its lots.
 * Each movement names a product, optionally a lot, a type that defaults to Giriş and a quantity,
 * with RefType and RefId pointing to a related record.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Product : TenantEntity
{
    public string Name { get; set; } = "";
    public string Category { get; set; } = "İlaç";
    public string? Barcode { get; set; }
    public string Unit { get; set; } = "adet";
    public decimal MinQuantity { get; set; }
    public decimal SalePrice { get; set; }
    public decimal PurchasePrice { get; set; }
    public bool IsService { get; set; }
    public string? DrugGroup { get; set; }
    public string? CatalogId { get; set; }

    public List<StockLot> Lots { get; set; } = new();
}

public sealed class StockLot : TenantEntity
{
    public Guid ProductId { get; set; }
    public string LotNo { get; set; } = "";
    public DateOnly? ExpiresOn { get; set; }
}

public sealed class StockMovement
{
    /// <summary>
    /// Like Payment, a movement carries its own Id and TenantId instead of deriving from
    /// TenantEntity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? LotId { get; set; }
    public string Type { get; set; } = "Giriş";
    public decimal Quantity { get; set; }
    public decimal? UnitCost { get; set; }
    public string UserName { get; set; } = "";
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string? Reason { get; set; }
    public string? RefType { get; set; }
    public Guid? RefId { get; set; }
    public Guid? UserId { get; set; }
}
