/*
 * Describes one queued outgoing message with its recipient, text, delivery status, attempt count
 * and error. It also lists the three known provider names, which serve as MessagingConfig's
 * Provider values.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class OutboundMessage : TenantEntity
{
    public string Channel { get; set; } = "SMS";
    public string Kind { get; set; } = "Serbest ileti";
    public Guid? OwnerId { get; set; }
    public string RecipientName { get; set; } = "";
    public Guid? AnimalId { get; set; }
    public string AnimalName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Body { get; set; } = "";
    public string Status { get; set; } = "Bekliyor";
    public string? Error { get; set; }
    /// <summary>
    /// Optional key for spotting duplicates of the same message.
    /// </summary>
    public string? DedupeKey { get; set; }
    public string Provider { get; set; } = "";
    public DateTime? SentAtUtc { get; set; }
    /// <summary>
    /// Counts delivery tries, starting at zero.
    /// </summary>
    public int Attempts { get; set; }
    public string CreatedByName { get; set; } = "";
}


public static class MessagingProviders
{
    public const string Simulated = "Deneme";
    public const string NetGsm = "NetGSM";
    public const string Webhook = "Webhook";

    public static readonly string[] All = { Simulated, NetGsm, Webhook };
}
