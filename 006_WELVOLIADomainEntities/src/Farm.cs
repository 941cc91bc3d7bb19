using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>Çiftlik / işletme.</summary>
public sealed class Farm : TenantEntity
{
    /// <summary>
    /// Name starts as an empty string rather than null, so a farm with no name set still has a
    /// non-null value.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Phone { get; set; }

    public string OwnerName { get; set; } = "";

    /// <summary>Bölge: Ayvalık / Edremit / Burhaniye / Dikili.</summary>
    public string Place { get; set; } = "";

    /// <summary>İşletme no.</summary>
    public string? HoldingNo { get; set; }

    public string Campaign { get; set; } = "";

    public string? NextVisit { get; set; }

    /// <summary>
    /// Starts as an empty list, so an animal can be added without a null check on a newly made
    /// farm.
    /// </summary>
    public List<FarmAnimal> Animals { get; set; } = [];
}

/// <summary>Çiftlikteki bir hayvan.</summary>
public sealed class FarmAnimal : TenantEntity
{
    public Guid FarmId { get; set; }

    /// <summary>Küpe.</summary>
    public string EarTag { get; set; } = "";

    public string? Name { get; set; }
    public string Breed { get; set; } = "";
    public DateOnly? BirthDate { get; set; }

    public decimal? DailyMilkLitres { get; set; }

    /// <summary>
    /// A new animal falls in the "Sağmal" group unless another group is set.
    /// </summary>
    public string Group { get; set; } = "Sağmal";

    /// <summary>
    /// A new animal counts as "Sağlıklı" until its health is changed.
    /// </summary>
    public string Health { get; set; } = "Sağlıklı";

    public bool CampaignDue { get; set; }

    /// <summary>
    /// Stays null until the campaign is applied, even when CampaignDue is true.
    /// </summary>
    public DateOnly? CampaignAppliedOn { get; set; }

    /// <summary>Tahmini doğum tarihi.</summary>
    public DateOnly? ExpectedCalvingOn { get; set; }
}

/// <summary>Çiftlikte bir parti/grup olarak yapılan işlem. Çok hayvan → tek kayıt.</summary>
public sealed class BatchTreatment : TenantEntity
{
    /// <summary>
    /// A single record covers the whole group, so the treatment links to the farm and not to any
    /// one animal.
    /// </summary>
    public Guid FarmId { get; set; }

    /// <summary>Yapılan işlem.</summary>
    public string Treatment { get; set; } = "";

    /// <summary>İlaç.</summary>
    public string? ProductName { get; set; }

    public string? LotNo { get; set; }

    /// <summary>"2 ml" — serbest metin.</summary>
    public string? Dose { get; set; }

    /// <summary>Bekleme süresi (gün).</summary>
    public int? WithdrawalDays { get; set; }

    /// <summary>
    /// DateOnly holds the treatment day with no time of day.
    /// </summary>
    public DateOnly AppliedOn { get; set; }

    /// <summary>Uygulayan hekim.</summary>
    public Guid VetUserId { get; set; }
    public string VetName { get; set; } = "";

    /// <summary>Uygulanan baş sayısı.</summary>
    public int AnimalCount { get; set; }

    /// <summary>Hangi küpelere tatbik edildi.</summary>
    public string? EarTags { get; set; } = "";
}
