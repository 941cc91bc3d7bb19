/*
 * Stores the per-tenant choice of outbound message provider, which starts as Simulated, with
 * separate fields for NetGsm and webhook settings. Secrets are kept only in the fields ending in
 * Protected.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class MessagingConfig : TenantEntity
{
    public string Provider { get; set; } = MessagingProviders.Simulated;
    public string NetGsmUsername { get; set; } = "";
    public string? NetGsmPasswordProtected { get; set; }
    public string NetGsmSender { get; set; } = "";
    public string NetGsmEncoding { get; set; } = "TURKISH";
    public string NetGsmIysFilter { get; set; } = "NONE";
    public bool NetGsmSandbox { get; set; }
    public string WebhookUrl { get; set; } = "";
    public string? WebhookKeyProtected { get; set; }
}
