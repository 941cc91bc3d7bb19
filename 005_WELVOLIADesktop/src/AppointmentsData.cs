using System.Text.Json;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

/// <summary>
/// Randevular ekranının bir günü (GET /appointments?date=): randevular, toplamlar, tür süzgeci,
/// ay takvimi ve bekleyenler; yeni randevu, taşıma, durum ve iptal formları.
/// </summary>
public sealed class AppointmentsData : Observable
{
    private static readonly string[] TypeNames = ["Muayene", "Aşı", "Kontrol", "Operasyon", "Saha", "Laboratuvar"];
    private static readonly Brush NoDot = Brushes.Transparent;

    private AppointmentsData(DateOnly date, JsonElement doc)
    {
        Date = date;
        All = doc.List("items").Select(i => new Appointment(i)).ToList();

        var counts = doc.Obj("counts") ?? default;
        Totals =
        [
            new Total("Randevu", counts.Int("total").ToString(), "\uE787", Tone.Teal),
            new Total("Tamamlandı", counts.Int("done").ToString(), "\uE73E", Tone.Emerald),
            new Total("Onay bekliyor", counts.Int("pending").ToString(), "\uE823", Tone.Amber),
            new Total("Sırada", counts.Int("planned").ToString(), "\uE916", Tone.Indigo),
        ];

        Types = new[] { new TypeFilter("Tümü", All.Count, NoDot, false) }
            .Concat(TypeNames.Select(t => new TypeFilter(t, All.Count(a => a.Type == t), Appointment.ToneOf(t).Fill, true)))
            .ToList();

        // Pazartesiden başlayan altı haftalık ay ızgarası.
        var marked = doc.List("markedDays").Select(d => d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0).ToHashSet();
        var first = new DateOnly(date.Year, date.Month, 1);
        var start = first.AddDays(-(((int)first.DayOfWeek + 6) % 7));
        Days = Enumerable.Range(0, 42).Select(i => start.AddDays(i)).Select(d => new DayCell(
            d.Day.ToString(), d, d.Month != date.Month, d == date, d == Fmt.Today, d.Month == date.Month && marked.Contains(d.Day))).ToList();

        Queue = All.Where(a => a.Status == ApptStatus.Waiting).Select(a => new QueueEntry(a, $"{a.Start} · {a.What}")).ToList();
    }

    public DateOnly Date { get; }
    public DateOnly PreviousMonth => Date.AddMonths(-1);
    public DateOnly NextMonth => Date.AddMonths(1);
    public IReadOnlyList<Appointment> All { get; }
    public IReadOnlyList<Total> Totals { get; }
    public IReadOnlyList<TypeFilter> Types { get; }
    public IReadOnlyList<DayCell> Days { get; }
    public IReadOnlyList<QueueEntry> Queue { get; }
    /// <summary>Takvim sütunlarının (oda / kaynak 0–2) adları.</summary>
    public IReadOnlyList<string> Resources { get; } = ["1. Muayene odası", "2. Muayene odası", "Ameliyathane · saha"];

    /// <summary>Son iptalde sahibine giden iletinin sonucu; ileti gitmediyse null.</summary>
    public static string? LastNotice { get; private set; }

    public static async Task<AppointmentsData> LoadAsync(DateOnly date) =>
        new(date, await Api.GetAsync("/appointments?date=" + Fmt.Iso(date)));

    /// <summary>Bugünün çizelgesinde şimdiki saatin konumu ve etiketi; başka günde ya da gün
    /// saatleri dışında null.</summary>
    public (double top, string label)? NowLine()
    {
        var now = Fmt.Now;
        var minute = now.Hour * 60 + now.Minute;
        const int dayStart = 480, dayEnd = 20 * 60;
        if (Date != Fmt.Today || minute < dayStart || minute > dayEnd) return null;
        return ((minute - dayStart) / 60.0 * Appointment.HourHeight, now.ToString("HH:mm"));
    }

    private List<FormField> WhenFields(Appointment? a) =>
    [
        new("date", "Tarih", FieldKind.Date) { Required = true, Half = true, Value = Fmt.Iso(a?.Date ?? Date) },
        new("start", "Saat") { Required = true, Half = true, Value = a?.Start ?? "09:00", Hint = "ÖR. 14:30" },
        new("minutes", "Süre (dk)", FieldKind.Number) { Half = true, Value = (a?.Minutes ?? 30).ToString() },
        new("room", "Oda / kaynak", FieldKind.Choice) { Half = true, Options = Resources, Value = Resources[a?.Column ?? 0] },
    ];

    /// <summary>Yeni randevu; kayıtlı hasta seçilir ya da adı yazılır. Randevunun günü, vazgeçilirse null.</summary>
    public async Task<DateOnly?> CreateDialogAsync()
    {
        const string none = "Kayıtsız hasta (adı aşağıda)";
        var animals = (await Api.GetAsync("/animals")).List("items")
            .Select(a => (id: a.Str("id"), label: $"{a.Str("name")} · {(a.Obj("owner") ?? default).Str("name")}")).ToList();
        var fields = new List<FormField>
        {
            new("animal", "Hasta", FieldKind.Choice) { Options = [none, .. animals.Select(a => a.label)], Value = none },
            new("name", "Kayıtsız hastanın adı") { Half = true },
            new("owner", "Sahibi") { Half = true },
        };
        fields.AddRange(WhenFields(null));
        fields.Add(new("type", "Tür", FieldKind.Choice) { Options = TypeNames, Value = TypeNames[0], Half = true });
        fields.Add(new("reason", "Geliş nedeni") { Half = true });
        fields.Add(new("notes", "Not", FieldKind.Multiline));
        DateOnly? saved = null;
        var ok = FormDialog.Show("Yeni Randevu", "Aynı odada çakışan randevu varsa kayıt yapılmaz.", fields, async f =>
        {
            var animalId = animals.FirstOrDefault(a => a.label == f["animal"]).id;
            await Api.PostAsync("/appointments", new
            {
                date = f.Date("date"), start = f["start"], durationMinutes = f.Whole("minutes"), resource = Array.IndexOf(Resources.ToArray(), f["room"]),
                animalId, displayName = f.Text("name"), ownerName = f.Text("owner"), type = f["type"], reason = f.Text("reason"), notes = f.Text("notes"),
            });
            saved = f.Date("date");
        }, "Randevuyu Kaydet");
        return ok ? saved : null;
    }

    /// <summary>Randevunun günü, saati, süresi ya da odası; yeni günü, vazgeçilirse null.</summary>
    public DateOnly? MoveDialog(Appointment a)
    {
        DateOnly? moved = null;
        var ok = FormDialog.Show($"{a.Pet} · Randevuyu Güncelle", a.TimeRange, WhenFields(a), async f =>
        {
            await Api.PatchAsync($"/appointments/{a.Id}", new
            {
                date = f.Date("date"), start = f["start"], durationMinutes = f.Whole("minutes"),
                resource = Array.IndexOf(Resources.ToArray(), f["room"]), version = a.Version,
            });
            moved = f.Date("date");
        }, "Kaydet");
        return ok ? moved : null;
    }

    /// <summary>Durumu değiştirir ("Geldi": sırada bekliyor); sahibine giden iletinin sonucu ya da null.</summary>
    public static async Task<string?> SetStatusAsync(Appointment a, string status)
    {
        var reply = await Api.PatchAsync($"/appointments/{a.Id}", new
        {
            status = status == "Geldi" ? ApptStatus.Waiting : status, version = a.Version,
        });
        return reply.StrOrNull("notice");
    }

    /// <summary>İptal onayı; iptal edildiyse true, iletinin sonucu <see cref="LastNotice"/>'ta.</summary>
    public static bool CancelDialog(Appointment a)
    {
        LastNotice = null;
        return FormDialog.Show($"{a.Pet} · Randevuyu İptal Et", a.TimeRange,
            [new FormField("info", "Randevu iptal edilir; oda boşalır. Online istekse sahibine ret iletisi gider.", FieldKind.Note)],
            async _ =>
            {
                var reply = await Api.PatchAsync($"/appointments/{a.Id}", new { status = ApptStatus.Cancelled, version = a.Version });
                LastNotice = reply.StrOrNull("notice");
            }, "İptal Et");
    }
}
