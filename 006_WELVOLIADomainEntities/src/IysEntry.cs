/*
 * Turkish string constants for IYS queues: the direction a record travels and the state its
 * sending has reached.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>IYS kuyrukları — <see cref="IysOutbox.Direction"/> / <see cref="IysConsentSync.Direction"/>.</summary>
public static class IysDirection
{
    /// <summary>İYS'ye giden.</summary>
    public const string Outgoing = "Giden";

    /// <summary>İYS'den gelen.</summary>
    public const string Incoming = "Gelen";
}

/// <summary>IYS gönderim durumu.</summary>
public static class IysState
{
    /// <summary>
    /// Pending, Failed and Skipped share their literals with MessageStatus, but Sent does not.
    /// </summary>
    public const string Pending = "Bekliyor";
    public const string Sent = "İşlendi";
    public const string Failed = "Hata";
    public const string Skipped = "Atlandı";
}
