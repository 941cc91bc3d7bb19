/*
 * Holds the fixed appointment status labels as string constants, and the kinds of field a template
 * can hold.
 */
namespace WELVOLIA.Desktop;

/// <summary>Randevu durum — sabit iş anlamı.</summary>
public static class ApptStatus
{
    /// <summary>
    /// Each status is its Turkish display text, so any comparison must match these strings exactly.
    /// </summary>
    public const string Planned = "Planlandı";
    public const string Awaiting = "Onay bekliyor";
    public const string Waiting = "Bekliyor";
    public const string InExam = "Muayenede";
    public const string Done = "Tamamlandı";
    public const string NoShow = "Gelmedi";
    public const string Cancelled = "İptal";
}

/// <summary>Şablon alan tipi.</summary>
public enum FieldKind
{
    /// <summary>
    /// Members number from zero in declaration order, so inserting one shifts the values of all
    /// members after it.
    /// </summary>
    Text,
    Multiline,
    Number,
    Choice,
    Date,
    Check,
    Password,
    Note,
}
