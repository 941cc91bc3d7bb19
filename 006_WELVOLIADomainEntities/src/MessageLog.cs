/*
 * Turkish string constants for a message log entry: the kind of message involved and the state its
 * delivery reached.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>İleti türleri — <see cref="MessageLog.Kind"/>.</summary>
public static class MessageKind
{
    /// <summary>
    /// No array of all kinds is kept here, unlike TarbilStatus.All, so adding a kind takes only one
    /// more constant.
    /// </summary>
    public const string Appointment = "Randevu hatırlatma";
    public const string Vaccine = "Aşı hatırlatma";
    public const string Manual = "Serbest ileti";
    public const string Booking = "Online randevu";
    public const string Debt = "Borç hatırlatma";
    public const string Recall = "Geri çağırma";
    public const string Hospital = "Yatış uyarısı";
}

/// <summary>İleti durumları. <c>Simulated</c>: gönderici sağlayıcı canlı değil —
/// kayıt yine de tutulur.</summary>
public static class MessageStatus
{
    /// <summary>
    /// Queued uses the same literal as IysState.Pending.
    /// </summary>
    public const string Queued = "Bekliyor";
    public const string Sent = "Gönderildi";
    public const string Simulated = "Deneme";
    public const string Failed = "Hata";
    public const string Skipped = "Atlandı";
}
