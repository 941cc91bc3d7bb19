/*
 * Builds one display row for a hospital stay from a JSON element and derives the text and flags
 * the UI shows. From reads the stay, its nested animal, its last observation note and its next
 * task, turns them into ready strings and fills the record. The computed properties then combine
 * only the stored fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Bir yatış kaydı.
/// </summary>
public sealed record StayRow(
    string Id,
    string AnimalId,
    string Name,
    string PhotoKey,
    Tone Tone,
    string Kind,
    string Owner,
    string OwnerPhone,
    string Cage,
    int Days,
    string Reason,
    string? Alert,
    string Vet,
    decimal DailyFee,
    DateTime? AdmittedAt,
    DateTime? DischargedAt,
    string Vitals,
    string VitalsTip,
    int OpenTasks,
    int OverdueTasks,
    string NextTask,
    bool Active)
{
    public string Avatar => Fmt.Photo(PhotoKey, avatar: true);

    /// <summary>
    /// An empty name gives "?" instead of failing on the range slice.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";

    /// <summary>
    /// Empty parts are dropped so no stray separator appears; Kind "Kedi" with an empty Owner gives
    /// just "Kedi".
    /// </summary>
    public string Sub => string.Join(" · ", new[] { Kind, Owner }.Where(s => s.Length > 0));

    public string Place => Cage.Length > 0 ? Cage : "Yer belirtilmedi";

    /// <summary>
    /// Active stays show the current day as an ordinal ("3. gün"), while finished stays show the
    /// total count ("3 gün").
    /// </summary>
    public string DayText => Active ? $"{Days}. gün" : $"{Days} gün";

    public bool HasAlert => Alert is not null;
    public bool HasPending => OpenTasks > 0;
    public bool HasOverdue => OverdueTasks > 0;
    /// <summary>
    /// Counts only open tasks, so overdue tasks are assumed to be among them.
    /// </summary>
    public bool NoTasks => OpenTasks == 0;

    public string PendingText => $"{OpenTasks} uygulama bekliyor";
    public string OverdueText => $"{OverdueTasks} gecikti";
    public bool HasNext => NextTask.Length > 0;

    /// <summary>Şimdiye kadarki tahmini bakım bedeli.</summary>
    public decimal Estimate => Days * DailyFee;

    /// <summary>Çıkış tarihi · kaç gün yattığı satırı.</summary>
    public string DischargedLine =>
        $"{HospitalData.DayName(DischargedAt)} {DischargedAt:HH:mm} · {Days} gün yattı";

    public string SelectName => Name + " · " + Place;
    public string OpenName => Name + " yatış özetini aç";

    public static StayRow From(JsonElement h)
    {
        var animal = h.Obj("animal") ?? default;
        var breed = animal.Str("breed");
        // These defaults remain when there is no lastNote or when the note yields no usable text.
        var vitals = "Henüz gözlem girilmedi";
        var tip = "Bu yatış için gözlem kaydı yok";
        if (h.Obj("lastNote") is { } note)
        {
            var parts = new List<string>();
            if (note.NumOrNull("temperatureC") is { } t) parts.Add("Ateş " + Fmt.Number(t, "0.0") + " °C");
            if (note.IntOrNull("pulsePerMin") is { } p) parts.Add($"Nabız {p}");
            if (note.IntOrNull("respirationPerMin") is { } r) parts.Add($"Solunum {r}");
            if (note.StrOrNull("appetite") is { Length: > 0 } ap) parts.Add("İştah: " + ap);
            // Free note text is used only when no measurement was recorded, with line breaks
            // flattened so the vitals stay on one line.
            if (parts.Count == 0 && note.StrOrNull("note") is { Length: > 0 } nt) parts.Add(nt.ReplaceLineEndings(" "));
            if (parts.Count > 0) vitals = string.Join(" · ", parts);
            tip = "Son gözlem · " + HospitalData.When(note.Time("atUtc"));
        }
        // Gives an empty string when there is no next task, which makes HasNext false.
        var next = h.Obj("nextTask") is { } nt2
            ? HospitalData.When(nt2.Time("dueAtUtc")) + " · " + nt2.Str("title")
            : "";
        // Kind joins species and breed only when the breed is non-empty. An empty alert string is
        // stored as null so HasAlert stays false.
        return new StayRow(
            h.Str("id"),
            animal.Str("id"),
            animal.Str("name", "Adsız"),
            animal.StrOrNull("photoKey"),
            Fmt.ToneOf(animal.StrOrNull("tone")),
            breed.Length > 0 ? animal.Str("species") + " · " + breed : animal.Str("species"),
            animal.Str("owner"),
            animal.Str("ownerPhone"),
            h.Str("cage"),
            h.Int("days", 1),
            h.Str("reason"),
            animal.StrOrNull("alert") is { Length: > 0 } a ? a : null,
            h.Str("vetName"),
            h.Dec("dailyFee"),
            h.Time("admittedAtUtc"),
            h.Time("dischargedAtUtc"),
            vitals,
            tip,
            h.Int("openTasks"),
            h.Int("overdueTasks"),
            next,
            h.Bool("active"));
    }
}
