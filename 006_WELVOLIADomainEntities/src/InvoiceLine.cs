/*
 * One invoice line whose LineTotal is Quantity times UnitPrice, rounded to two places with
 * Math.Round's default to-even rule, so 3 × 12.345 = 37.035 gives 37.04.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class InvoiceLine
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid InvoiceId { get; set; }
    public Guid? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    public decimal LineTotal => Math.Round(Quantity * UnitPrice, 2);
}
