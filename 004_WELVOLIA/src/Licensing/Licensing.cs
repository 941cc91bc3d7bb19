using System;

namespace WELVOLIA.Licensing;

/// <summary>Sunucudan dönen grant.</summary>
public sealed record LicenseGrant(
    string Company,
    int Seats,
    int SeatsUsed,
    DateOnly StartDate,
    DateOnly EndDate,
    string? Lease = null);

/// <summary>Çevrimiçi kira kapsülü.</summary>
public sealed record LicenseLease(
    string Product,
    string Key,
    string MachineId,
    string Company,
    int Seats,
    DateOnly StartDate,
    DateOnly EndDate,
    DateTime IssuedAtUtc,
    DateTime LeaseUntilUtc);

/// <summary>Aktivasyon cevabı.</summary>
public sealed record LicenseReply(
    bool Ok,
    bool Rejected,
    string? Code,
    string? Message,
    LicenseGrant? Grant = null);
