/*
 * Builds two form dialogs over the API for vaccine scheduling. RunAsync loads an animal's
 * suggested vaccine plan, shows one pre-checked box per suggested dose, and posts the checked ones
 * back. It returns a status message, or null when nothing was planned through the dialog.
 * ProtocolDialog adds, edits or deletes one protocol, prefilling from an existing JSON element
 * when given, and returns FormDialog.Show's result.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Aşı sihirbazı: hayvanın türüne tanımlı protokol grupları arasından vade gelenleri onaylatıp planlar.
/// "Aşı Protokolleri" kartında kullanıcı kendi türlerini ekleyip düzenleyebilir.
/// </summary>
public static class VaccineWizard
{
    /// <summary>
    /// Offered species choices; a stored species outside this list is appended as an extra option
    /// when editing.
    /// </summary>
    static readonly string[] SpeciesList = ["Kedi", "Köpek", "Büyükbaş", "Küçükbaş", "Kuş", "Diğer"];
    /// <summary>
    /// Day counts paired with display labels. Zero means no repeat, and the last entry is 1095
    /// days.
    /// </summary>
    static readonly (int Days, string Label)[] Repeats =
        [(0, "Tekrar yok"), (30, "Ayda bir"), (90, "3 ayda bir"), (180, "6 ayda bir"), (365, "Yılda bir"), (365 * 3, "3 yılda bir")];

    public static async Task<string?> RunAsync(string animalId)
    {
        var wiz = await Api.GetAsync($"/animals/{animalId}/vaccine-plan");
        var animal = wiz.Obj("animal").GetValueOrDefault();
        var birth = animal.Date("birthDate");

        var fields = new List<FormField>
        {
            new("who", $"{animal.Str("species")}{(birth is { } b ? $" · doğum {b.ToString("dd MMM yyyy", Fmt.Tr)}" : " · doğum tarihi kayıtlı değil (yetişkin sayılır)")}", FieldKind.Note),
        };

        var items = new List<(string Key, string Vaccine, string Due)>();
        // When the server reports allPlanned, a note is added and the plan groups are still listed
        // below it.
        if (wiz.Bool("allPlanned"))
        {
            fields.Add(new FormField("none", $"“{animal.Str("species")}” türü için tanımlı aşı protokolü yok. Ayarlar ekranındaki “Aşı Protokolleri” kartından ekleyebilirsiniz.", FieldKind.Note));
        }
        foreach (var g in wiz.List("plan"))
        {
            var p = g.Obj("protocol").GetValueOrDefault();
            var vacc = p.Str("vaccineName");
            fields.Add(new FormField($"g:{p.Str("id")}", $"{vacc} — {g.Str("label")}\n{g.Str("note")} ({p.Str("summary")})", FieldKind.Note));
            foreach (var it in g.List("items"))
            {
                // Keys come from a running count across all groups (i:0, i:1, …), so they stay
                // unique and map checked boxes back to entries in items.
                var key = $"i:{items.Count}";
                var due = it.Date("dueOn");
                // A missing due date is sent as null.
                items.Add((key, vacc, due is { } d ? Fmt.Iso(d) : null));
                // Value "1" starts each suggestion checked.
                fields.Add(new FormField(key, $"{vacc} · {it.Str("label")} · {due?.ToString("dd MMM yyyy", Fmt.Tr)}", FieldKind.Check) { Value = "1" });
            }
        }
        // If allPlanned is true and no items exist, only the earlier note shows. If items exist,
        // the server's note is shown as a hint.
        if (items.Count == 0 && !wiz.Bool("allPlanned"))
            fields.Add(new FormField("uptodate", "Önerilecek yeni aşı yok: protokoldeki aşılar ya planlı ya da güncel.", FieldKind.Note));
        else if (items.Count > 0)
            fields.Add(new FormField("hint", $"{wiz.Str("note")} Tarihleri tek tek değiştirmek için web arayüzündeki sihirbazı kullanabilirsiniz.", FieldKind.Note));

        int created = 0;
        // Null is returned when Show reports false or when there were no items, since then the
        // dialog is only informational.
        if (!FormDialog.Show($"{animal.Str("name")} · Aşı Sihirbazı", "Türün aşı protokollerine göre önerilen takvim. İşaretli aşılar planlanır.", fields,
                async f =>
                {
                    if (items.Count == 0) return;
                    var chosen = items.Where(i => f.Checked(i.Key)).Select(i => new { vaccineName = i.Vaccine, dueOn = i.Due }).ToArray();
                    // An empty selection is reported as an ApiException with status 400 rather
                    // than posting nothing.
                    if (chosen.Length == 0) throw new ApiException("Planlanacak en az bir aşı seçin.", 400);
                    var res = await Api.PostAsync($"/animals/{animalId}/vaccine-plan", new { items = chosen });
                    // The server's added count can be lower than the number chosen. Zero yields
                    // the already-planned message.
                    created = res.Int("added");
                }, items.Count == 0 ? "Tamam" : "Seçilenleri Planla") || items.Count == 0)
            return null;
        return created > 0 ? $"{created} aşı planlandı." : "Seçilen aşılar zaten planlıydı.";
    }

    /// <summary>Protokol ekle, düzenle ya da kaldır.</summary>
    public static bool ProtocolDialog(JsonElement? existing = null)
    {
        var edit = existing is not null;
        var ex = existing ?? default;
        // New protocols, and stored ones lacking repeatDays, default to 365 days.
        var repeat = edit ? ex.Int("repeatDays", 365) : 365;
        // FirstOrDefault on the tuple array yields (0, null) when no entry matches, so the null
        // Label triggers a custom label. For example, 45 days gives "45 günde bir".
        var repeatLabel = Repeats.FirstOrDefault(r => r.Days == repeat).Label ?? $"{repeat} günde bir";

        var fields = new[]
        {
            new FormField("species", "Tür", FieldKind.Choice)
            {
                Options = SpeciesList.Contains(edit ? ex.Str("species") : SpeciesList[0]) ? SpeciesList : [.. SpeciesList, edit ? ex.Str("species") : ""],
                Value = edit ? ex.Str("species") : SpeciesList[0], Half = true,
            },
            new FormField("name", "Aşı / uygulama adı", FieldKind.Text) { Required = true, Value = edit ? ex.Str("vaccineName") : "", Half = true, Hint = "ör. Karma aşı" },
            new FormField("age", "İlk doz yaşı (hafta)", FieldKind.Number) { Value = edit && ex.IntOrNull("firstDoseAgeWeeks") is { } am ? am.ToString() : "", Half = true, Hint = "Yavruda bu yaş beklenir. Boş: yaş aranmaz." },
            new FormField("doses", "İlk aşılamada doz sayısı", FieldKind.Choice) { Options = ["1", "2", "3", "4", "5", "6"], Value = (edit ? ex.Int("doses", 1) : 1).ToString(), Half = true },
            new FormField("interval", "Dozlar arası (gün)", FieldKind.Number) { Value = (edit ? ex.Int("doseIntervalDays", 21) : 21).ToString(), Half = true, Hint = "Birden çok doz varsa." },
            new FormField("repeat", "Tekrar", FieldKind.Choice)
            {
                Options = Repeats.Any(r => r.Days == repeat) ? [.. Repeats.Select(r => r.Label)] : [.. Repeats.Select(r => r.Label), repeatLabel],
                Value = repeatLabel, Half = true,
            },
            new FormField("remove", "Bu protokolü kaldır", FieldKind.Check) { Hint = edit ? "Geçmiş aşı kayıtları etkilenmez; yalnızca yeni planlamada kullanılmaz." : "Yeni protokolde kullanılmaz." },
        };

        return FormDialog.Show(edit ? "Aşı Protokolünü Düzenle" : "Aşı Protokolü Ekle",
            "Aşı sihirbazı ve “sıradaki aşı” tarihi bu değerlere göre hesaplanır.", fields,
            async f =>
            {
                // Removal is checked only when editing. It deletes by id and skips the save.
                if (edit && f.Checked("remove"))
                {
                    await Api.DeleteAsync($"/vaccine-protocols/{ex.Str("id")}");
                    return;
                }
                // doses parses cleanly because its options are the digits 1–6. A blank interval
                // falls back to 21.
                var body = new
                {
                    species = f["species"], vaccineName = f["name"],
                    firstDoseAgeWeeks = f.Whole("age"), doses = int.Parse(f["doses"]),
                    doseIntervalDays = f.Whole("interval") ?? 21,
                    repeatDays = Repeats.FirstOrDefault(r => r.Label == f["repeat"]) is { Label: not null } picked ? picked.Days : repeat,
                };
                // Editing patches the existing id, while adding posts a new protocol.
                if (edit) await Api.PatchAsync($"/vaccine-protocols/{ex.Str("id")}", body);
                else await Api.PostAsync("/vaccine-protocols", body);
            },
            edit ? "Değişiklikleri Kaydet" : "Protokolü Ekle");
    }
}
