/*
 * Holds per-tenant İYS connection settings and a log of consent submissions, plus helpers that
 * shape submission values. Map turns a consent method into a source code. Recipient turns an
 * owner's email or phone into a recipient string, or returns null when it does not fit.
 */
namespace WELVOLIA.Domain.Entities;

public sealed class IysConfig : TenantEntity
{
    public bool Enabled { get; set; }
    public bool Sandbox { get; set; } = true;
    public long IysCode { get; set; }
    public long BrandCode { get; set; }
    public string Username { get; set; } = "";
    public string? PasswordProtected { get; set; }

    public bool IncludeCall { get; set; }
    public bool IncludeEmail { get; set; }

    public string? TestBaseUrl { get; set; }
    public string? PullAfter { get; set; }

    public DateTime? LastSyncAtUtc { get; set; }
    public string? LastSyncError { get; set; }
}

public sealed class IysSubmission : TenantEntity
{
    public string Direction { get; set; } = "Giden";
    public Guid? OwnerId { get; set; }
    public Owner? Owner { get; set; }
    public string OwnerName { get; set; } = "";
    public string Recipient { get; set; } = ""; // +905XXXXXXXXX ya da e-posta
    public string Type { get; set; } = "MESAJ"; // MESAJ / CAGRI / EPOSTA
    public string Status { get; set; } = "ONAY"; // ONAY / RET
    public string Source { get; set; } = "HS_FIZIKSEL_ORTAM";
    public DateTime ConsentAtUtc { get; set; }
    public string State { get; set; } = "Bekliyor";
    public int Attempts { get; set; }
    public string? Error { get; set; }
    public string? TransactionId { get; set; }
    public DateTime? SentAtUtc { get; set; }
}

public static class IysSource
{
    public const string FromIys = "İYS";

    /// <summary>
    /// Any method not listed falls back to HS_FIZIKSEL_ORTAM.
    /// </summary>
    public static string Map(string method) => method switch
    {
        "Islak imzalı form" => "HS_ISLAK_IMZA",
        "Telefon" => "HS_CAGRI_MERKEZI",
        "E-posta / mesaj" => "HS_EPOSTA",
        "Online randevu" or "Online" => "HS_WEB",
        _ => "HS_FIZIKSEL_ORTAM"
    };

    public static string Recipient(Owner owner, string type)
    {
        if (type == "EPOSTA")
        {
            // The address is accepted only if it is longer than five characters, contains @ and
            // has no space.
            var e = (owner.Email ?? "").Trim().ToLowerInvariant();
            return e.Length > 5 && e.Contains('@') && !e.Contains(' ') ? e : null;
        }
        // Any other type uses only the phone's digits. For example, 0090 532 123 45 67 gives
        // 00905321234567, loses its leading 00 and returns +905321234567. Eleven digits starting
        // with 05 get +9 in front, and ten digits starting with 5 get +90.
        var d = new string((owner.Phone ?? "").Where(char.IsDigit).ToArray());
        if (d.StartsWith("0090")) d = d[2..];
        if (d.Length == 12 && d.StartsWith("905")) return "+" + d;
        if (d.Length == 11 && d.StartsWith("05")) return "+9" + d;
        if (d.Length == 10 && d.StartsWith('5')) return "+90" + d;
        return null;
    }
}
