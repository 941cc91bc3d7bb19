/*
 * Builds an immutable patient view from a JSON element and derives display strings and vaccine
 * state from its fields. From reads the nested owner and nextVaccine objects, substitutes defaults
 * for missing values, and sets the init-only properties after construction. Both VaccineDue and
 * the vaccine tone use the same 14-day threshold.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

// ── Patient ───────────────────────────────────────────────────────
public sealed record PatientRecord(
    string Id, string Name, string? PhotoKey,
    string Species, string Breed, string Age, string Sex, string Weight,
    string Owner, string Phone,
    string IdLabel, string IdNo,
    string LastVisit,                          // elapsed text
    string Vaccine, Tone VaccineTone,          // "Kuduz · 1 gün geçmiş"
    string Status, Tone StatusTone, Tone Tone,
    string? Alert = null)                      // non-null → kırmızı uyarı
{
    public string Avatar => Fmt.Photo(PhotoKey);          // bounded
    public string Photo => Fmt.Photo(PhotoKey, false);    // full
    /// <summary>
    /// Takes the first character; an empty name yields "?".
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
    public string AgeSex => $"{Age} · {Sex}";
    /// <summary>
    /// An empty breed drops the separator, leaving only the species.
    /// </summary>
    public string SpeciesBreed => Breed.Length > 0 ? $"{Species} · {Breed}" : Species;
    public bool HasAlert => Alert is not null;
    public bool IsCompanion => Species != "Büyükbaş";
    public string OwnerInitials => Fmt.Initials(Owner);
    /// <summary>
    /// Lowercased with Fmt.Tr so that search filters compare against one casing.
    /// </summary>
    public string SearchText => $"{Name} {Owner} {Breed} {IdNo}".ToLower(Fmt.Tr);

    /// Days to the next vaccination; null when none is planned.
    public int? VaccineDays { get; init; }

    /// The owner's own id.
    public string OwnerId { get; init; } = "";

    public bool Neutered { get; init; }

    /// True inside the two weeks before a recorded vaccination falls
    /// due, and while it is overdue.
    public bool VaccineDue =>
        VaccineDays is { } d && d <= 14;

    public static PatientRecord From(JsonElement p)
    {
        var owner = p.Obj("owner"); var vaccine = p.Obj("nextVaccine");
        // A nextVaccine object without "days" leaves due null, so the text is formatted with
        // Fmt.Due(0) while the tone falls to Slate.
        int? due = vaccine is null ? null : vaccine.Value.IntOrNull("days");
        string vaccineText = vaccine is null ? "Planlı aşı yok"
            : vaccine.Value.Str("name") + " · " + Fmt.Due(due.GetValueOrDefault());
        string status = p.Str("status", "Sağlıklı");
        // Vaccine tone: null → Slate, negative → Coral, 0 to 14 → Amber, and above 14 → Teal. For
        // example, due = -1 gives Coral, 10 gives Amber and 20 gives Teal. An empty alert string
        // is stored as null, so HasAlert stays false.
        return new PatientRecord(
            p.Str("id"), p.Str("name"), p.StrOrNull("photoKey"),
            p.Str("species"), p.Str("breed"), Fmt.Age(p.Date("birthDate")), p.Str("sex"),
            Fmt.Kg(p.NumOrNull("weightKg")),
            owner?.Str("name") ?? "", owner?.Str("phone") ?? "",
            p.Str("identifierType", "Kimlik"), p.Str("identifierNo", "—"),
            Fmt.Relative(p.Time("lastVisitUtc")),
            vaccineText, due is null ? Tone.Slate : due < 0 ? Tone.Coral : due <= 14 ? Tone.Amber : Tone.Teal,
            status, Fmt.StatusTone(status), Fmt.ToneOf(p.StrOrNull("tone")),
            p.StrOrNull("alert") is { Length: > 0 } a ? a : null)
            { VaccineDays = due, OwnerId = owner?.Str("id") ?? "", Neutered = p.Bool("neutered") };
    }

    /// Under treatment or being examined.
    public bool InCare => Status is "Tedavide" or "Muayenede";
}

public sealed record Total(string Label, string Value, string Glyph, Tone Tone);
