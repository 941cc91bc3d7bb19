/*
 * Models money taken against invoices and the cash registers that hold it. These records are
 * separate rows linked by ids. A payment names its invoice and optionally a register. A cash entry
 * names its register and optionally a referenced record through RefType and RefId. A closing
 * stores one register's expected and counted totals for a day.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class Payment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Carries its own TenantId instead of deriving from TenantEntity.
    /// </summary>
    public Guid TenantId { get; set; }
    public Guid InvoiceId { get; set; }
    public Guid? RegisterId { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = "Nakit";
    /// <summary>
    /// Set when this payment reverses another one, and points at that payment's Id.
    /// </summary>
    public Guid? ReversalOfId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string? Note { get; set; }
    public Guid? UserId { get; set; }
}

public sealed class CashRegister : TenantEntity
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "Nakit";
    public string Methods { get; set; } = "";
}

public sealed class CashEntry : TenantEntity
{
    public Guid RegisterId { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string Kind { get; set; } = "Tahsilat";
    public decimal Amount { get; set; }
    public string Note { get; set; } = "";
    public string UserName { get; set; } = "";
    public string? RefType { get; set; }
    public Guid? RefId { get; set; }
}

public sealed class CashClosing : TenantEntity
{
    public Guid RegisterId { get; set; }
    public DateOnly Day { get; set; }
    public decimal Expected { get; set; }
    public decimal Counted { get; set; }
    public decimal Difference { get; set; }
    public string? Note { get; set; }
    public string UserName { get; set; } = "";
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
}
