/*
 * Logs each grant or withdrawal of an owner's consent, with who recorded it, how and when, and
 * keeps numbered consent texts. TextVersion on a record is a nullable int of the same kind as
 * ConsentText.Number.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class ConsentRecord : TenantEntity
{
    public Guid OwnerId { get; set; }
    public string Kind { get; set; } = "KVKK açık rıza";
    public bool Granted { get; set; }
    public DateTime AtUtc { get; set; } = DateTime.UtcNow;
    public string UserName { get; set; } = "";
    public string Method { get; set; } = "";
    public int? TextVersion { get; set; }
    public string? Note { get; set; }
}

public sealed class ConsentText : TenantEntity
{
    public int Number { get; set; }
    public string Body { get; set; } = "";
    public string CreatedByName { get; set; } = "";
}
