/*
 * Builds the clinic dashboard data from three API reads: open examinations, today's appointments,
 * and vaccinations due within the window. LoadAsync starts all three requests before awaiting any
 * of them. The private constructor then projects each JSON payload into rows for binding. It also
 * derives notes and four totals from those rows. The user's clinical.write permission, read first,
 * decides the button text on exam rows and whether a waiting row can be acted on.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace WELVOLIA.Desktop;

/// <summary>Aşı gündemi satırı: hasta, aşı, vade ve sahip bilgisi.</summary>
public sealed record DueRow(string AnimalId, string Name, string? PhotoKey, Tone Tone, string Title, string Line, string DueText, Tone DueTone)
{
    public string Avatar => Fmt.Photo(PhotoKey, true);
    /// <summary>
    /// An empty name gives "?" instead of throwing on the slice.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
    public string ActionName => Title + ": hasta dosyasını aç";
}

/// <summary>Klinik panosunun verisi: süren muayeneler, günün sırası ve aşı gündemi.</summary>
public sealed class ClinicData
{
    /// <summary>
    /// The same value drives the request query, the DueWindow label and the totals label, so they
    /// stay in step.
    /// </summary>
    private const int DueWindowDays = 30;
    /// <summary>
    /// Caps the visible due rows; DueNote reports the full count when the cap is exceeded.
    /// </summary>
    private const int DueShown = 12;
    /// <summary>
    /// Only appointments whose status exactly equals one of these strings go into Waiting.
    /// </summary>
    private static readonly string[] WaitingStatuses = { "Bekliyor", "Planlandı", "Onay bekliyor" };

    public bool CanWrite { get; }
    public bool ReadOnly => !CanWrite;
    public string Subtitle { get; }
    public IReadOnlyList<Total> Totals { get; }
    public IReadOnlyList<OpenExamRow> OpenExams { get; }
    public bool NoOpenExams => OpenExams.Count == 0;
    public string OpenCount => OpenExams.Count.ToString();
    public IReadOnlyList<WaitingRow> Waiting { get; }
    public bool NoWaiting => Waiting.Count == 0;
    public IReadOnlyList<DueRow> Due { get; }
    public bool NoDue => Due.Count == 0;
    public string DueNote { get; }
    public string WaitingNote { get; }
    public bool HasDueNote => DueNote.Length > 0;
    public string DueWindow => $"{DueWindowDays} gün";

    /// <summary>
    /// If any awaited request throws, the exception propagates and no instance is built.
    /// </summary>
    public static async Task<ClinicData> LoadAsync()
    {
        var open = Api.GetAsync("/examinations/open");
        var day = Api.GetAsync("/appointments?date=" + Fmt.Iso(Fmt.Today));
        var due = Api.GetAsync($"/vaccinations/due?days={DueWindowDays}");
        return new ClinicData(await open, await day, await due);
    }

    private ClinicData(JsonElement open, JsonElement day, JsonElement due)
    {
        // Set first because the exam and waiting projections below read CanWrite.
        CanWrite = Shell.Can("clinical.write");
        var today = Fmt.Today;

        var exams = new List<OpenExamRow>();
        exams.AddRange(open.Items().Select(e =>
        {
            var animal = e.Obj("animal").GetValueOrDefault();
            var started = e.Time("startedAt");
            // Günü bugün olanda yalnızca saat, aksi halde tarih + saat.
            var status = started is { } at
                ? DateOnly.FromDateTime(at) == today
                    ? $"Başlangıç {at:HH:mm}"
                    : "Başlangıç " + at.ToString("d MMM HH:mm", Fmt.Tr)
                : "";
            // Empty parts are skipped, so a missing owner gives "Başlangıç 09:15 · vet" with no
            // stray separator.
            var meta = string.Join(" · ",
                new[] { animal.Str("owner"), status, e.Str("vetName") }.Where(s => s.Length > 0));
            // A blank or whitespace-only complaint shows the placeholder, and line breaks are
            // flattened so the text stays on one line.
            var complaint = e.Str("complaint").Trim() is { Length: > 0 } c
                ? c.ReplaceLineEndings(" ")
                : "Şikâyet henüz girilmedi";
            return new OpenExamRow(
                animal.Str("id"), animal.Str("name"), animal.StrOrNull("photoKey"),
                Fmt.ToneOf(animal.StrOrNull("tone")),
                meta, complaint, CanWrite ? "Devam et" : "Görüntüle");
        }).Where(e => e.AnimalId.Length > 0));
        OpenExams = new ClinicBindingList<OpenExamRow>(exams);

        var waiting = new List<WaitingRow>();
        waiting.AddRange(day.List("items")
            .Where(a => WaitingStatuses.Contains(a.Str("status")))
            .Select(a =>
            {
                // An empty id counts as no animal, so the row gets the unregistered note and
                // cannot be acted on.
                var animalId = a.StrOrNull("animalId") is { Length: > 0 } id ? id : null;
                var status = a.Str("status");
                var note = animalId is null
                    ? "Kayıtsız hasta · muayene için önce hasta kaydı açın"
                    : string.Join(" · ", new[] { a.Str("reason") is { Length: > 0 } r ? r : a.Str("type"), a.Str("ownerName") }.Where(s => s.Length > 0));
                return new WaitingRow(
                    a.Str("id"), animalId, a.Str("displayName", "Adsız"), a.StrOrNull("photoKey"),
                    Fmt.ToneOf(a.StrOrNull("tone")),
                    a.Str("start"), note, status, Fmt.StatusTone(status),
                    CanWrite && animalId is not null);
            }));
        Waiting = new ClinicBindingList<WaitingRow>(waiting);

        // Each row keeps its day count so overdue can be counted over the whole list, not just the
        // shown rows.
        var scheduled = due.Items()
            .Select(v =>
            {
                var animal = v.Obj("animal").GetValueOrDefault();
                var owner = v.Obj("owner").GetValueOrDefault();
                // A missing daysUntil becomes 0 and shows "Bugün". Otherwise -3 gives "3 gün
                // gecikti" in coral, 5 gives amber, and 8 gives slate.
                var days = v.Int("daysUntil", 0);
                return (days, row: new DueRow(
                    animal.Str("id"), animal.Str("name"), animal.StrOrNull("photoKey"),
                    Fmt.ToneOf(animal.StrOrNull("tone")),
                    animal.Str("name") + " · " + v.Str("vaccineName"),
                    string.Join(" · ", new[] { Fmt.Day(v.Date("dueOn")), owner.Str("name"), owner.Str("phone") }.Where(s => s.Length > 0)),
                    days < 0 ? $"{-days} gün gecikti" : days == 0 ? "Bugün" : $"{days} gün",
                    days < 0 ? Tone.Coral : days <= 7 ? Tone.Amber : Tone.Slate));
            })
            .Where(v => v.row.AnimalId.Length > 0)
            .ToList();
        var dueRows = new List<DueRow>();
        // Rows are taken in the order the API returned them.
        dueRows.AddRange(scheduled.Take(DueShown).Select(v => v.row));
        Due = new ClinicBindingList<DueRow>(dueRows);
        var overdue = scheduled.Count(v => v.days < 0);
        // With 15 scheduled rows this reads "İlk 12 kayıt gösteriliyor · toplam 15". With 12 or
        // fewer it is empty and HasDueNote is false.
        DueNote = scheduled.Count > DueShown
            ? $"İlk {DueShown} kayıt gösteriliyor · toplam {scheduled.Count}"
            : "";
        var unregistered = Waiting.Count(w => w.Unregistered);
        Subtitle = today.ToString("d MMMM yyyy, dddd", Fmt.Tr)
            + " · süren muayeneler, günün sırası ve aşı gündemi";
        // Five waiting rows with two unregistered read "5 randevu · 2 kayıtsız".
        WaitingNote = Waiting.Count == 0
            ? ""
            : unregistered > 0
                ? $"{Waiting.Count} randevu · {unregistered} kayıtsız"
                : $"{Waiting.Count} randevu";
        // The upcoming count excludes overdue rows, so the two tiles don't overlap. For example,
        // 15 scheduled with 4 overdue gives 11 and 4.
        Totals = new FixedList<Total>(new[]
        {
            new Total("Süren muayene", OpenExams.Count.ToString(), "\uE95E", Tone.Teal),
            new Total("Bugün sırada", Waiting.Count.ToString(), "\uE823", Tone.Indigo),
            new Total($"{DueWindowDays} günde aşısı gelen", (scheduled.Count - overdue).ToString(), "\uE787", Tone.Amber),
            new Total("Geciken aşı", overdue.ToString(), "\uE7BA", Tone.Coral),
        });
    }
}
