using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using WELVOLIA.Domain.Common;

namespace WELVOLIA.Domain.Entities;

/// <summary>Rıza türleri — <see cref="MessagingConsent.Kind"/>.</summary>
public static class ConsentKind
{
    /// <summary>KVKK aydınlatma — müşteri verisini işleme.</summary>
    public const string Kvkk = "KVKK açık rıza";

    /// <summary>Ticari ileti izni — SMS/WhatsApp/e-posta için.</summary>
    public const string Messaging = "Ticari ileti izni";
}
