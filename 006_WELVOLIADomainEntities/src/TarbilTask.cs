using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>Durumlar.</summary>
public static class TarbilStatus
{
    public const string Pending = "Bekliyor";
    public const string Reported = "Bildirildi";
    public const string Skipped = "Gerekmiyor";

    /// <summary>
    /// Pending, Reported and Skipped share one list, so the allowed Status values can be checked in
    /// one place.
    /// </summary>
    public static readonly string[] All = [Pending, Reported, Skipped];
}

/// <summary>Devlet sistemine elle girilecek bir kaydı sıraya koyar ve
/// bilgilerin tam halini fiş olarak tutar; alanlar kopyalanıp yapıştırılarak girilir.</summary>
public sealed class TarbilTask : TenantEntity
{
    /// <summary>Sistem adı.</summary>
    public string System { get; set; } = Turkvet;

    /// <summary>İşin tipi — otomatik ya da elle ("Elle").</summary>
    public string Kind { get; set; } = Manual;

    /// <summary>
    /// The queue date is a calendar day, while ReportedAtUtc stores a UTC moment.
    /// </summary>
    public DateOnly OccurredOn { get; set; }

    /// <summary>Durum — <see cref="TarbilStatus"/>.</summary>
    public string Status { get; set; } = TarbilStatus.Pending;

    /// <summary>Çiftlik.</summary>
    public Guid? FarmId { get; set; }

    /// <summary>Kaynak tablo.</summary>
    public string? RefType { get; set; }

    /// <summary>
    /// Holds the id of the row in RefType; both stay null for a task entered by hand.
    /// </summary>
    public Guid? RefId { get; set; }

    public string? Reference { get; set; }

    public string Title { get; set; } = "";

    /// <summary>Fişin formatı: her satır bir alan, "Başlık\tDeğer".</summary>
    public string Fields { get; set; } = "";

    /// <summary>Elle girilende not.</summary>
    public string? Note { get; set; }

    public string Subject { get; set; } = "";

    public DateTime? ReportedAtUtc { get; set; }

    public string? ReportedBy { get; set; }

    /// <summary>
    /// This is also the default for System, so a new task points at Türkvet unless set.
    /// </summary>
    public const string Turkvet = "Türkvet";

    public const string PetVet = "PetVet";

    /// <summary>Sistemler.</summary>
    public static readonly string[] Systems = [Turkvet, PetVet];

    /// <summary>Önkoşul alanları.</summary>
    public static readonly string[] Required =
        ["İşletme no", "Mikroçip no", "TC kimlik no", "Parti no"];

    /// <summary>İş tipleri.</summary>
    public const string Batch = "Toplu uygulama";

    /// <summary>
    /// Kind takes one of these values; Manual is the default for a new task.
    /// </summary>
    public const string Removal = "Sürüden çıkış";
    public const string Vaccine = "Kuduz aşısı";
    public const string Manual = "Elle";

    /// <summary>Fiş alan adları.</summary>
    public const string HoldingLabel = "İşletme no";

    /// <summary>
    /// Batch treatments keep their ear tags under this field name in the slip text.
    /// </summary>
    public const string TagsLabel = "Küpe numaraları";
    public const string ChipLabel = "Mikroçip no";

    /// <summary>Alanlar → fiş metni.</summary>
    public static string Join(IEnumerable<(string Key, string Value)> fields) =>
        string.Join('\n', fields.Select(
            f => $"{f.Key}\t{(f.Value ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim()}"));

    /// <summary>Fiş metni → alanlar.</summary>
    public static List<(string Key, string Value)> Parse(string fields) =>
        fields.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t', 2))
            .Select(p => (p[0], p.Length > 1 ? p[1] : ""))
            .ToList();
}
