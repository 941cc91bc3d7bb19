using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Hasta dosyası: GET /animals/{id} ve laboratuvar sonuçları; dosyadaki düzenleme, kilo, aşı,
/// ileti ve laboratuvar formları.
/// </summary>
public sealed class PatientFile : Observable
{
    private static readonly string[] SpeciesList = ["Kedi", "Köpek", "Büyükbaş", "Küçükbaş", "Kuş", "Diğer"];
    private static readonly string[] Sexes = ["Dişi", "Erkek"];
    private readonly JsonElement _data;

    private PatientFile(JsonElement data, JsonElement labs)
    {
        _data = data;
        Patient = PatientRecord.From(data);
        OpenStayId = data.StrOrNull("activeStayId");

        var exam = data.Obj("latestExam");
        var measured = exam?.Time("at") is { } at ? "Son muayene · " + Fmt.Relative(at) : "Muayene kaydı yok";
        Vitals =
        [
            new Vital("Kilo", data.NumOrNull("weightKg") is { } kg ? Fmt.Number(kg) : "—", "kg", "Son ölçüm", "\uE7B8", Tone.Teal),
            new Vital("Vücut ısısı", exam?.NumOrNull("temperatureC") is { } t ? Fmt.Number(t, "0.0") : "—", "°C", measured, "\uE9CA", Tone.Coral),
            new Vital("Nabız", exam?.IntOrNull("pulsePerMin") is { } p ? p.ToString() : "—", "/dk", measured, "\uEB51", Tone.Indigo),
            new Vital("Solunum", exam?.IntOrNull("respirationPerMin") is { } r ? r.ToString() : "—", "/dk", measured, "\uE9D9", Tone.Emerald),
        ];

        var timeline = data.List("timeline").ToList();
        Timeline = timeline.Select((e, i) => new TimelineEntry(
            Fmt.Day(e.Time("at")), e.Str("kind"), e.Str("title"), e.Str("byName"), e.Str("detail"),
            Fmt.ToneOf(e.Str("tone")), i == timeline.Count - 1)
            { ExamId = e.Str("kind") == "Muayene" ? e.StrOrNull("exam") : null }).ToList();

        Labs = labs.Items().Select(l => new LabRow(
            l.Str("id"), l.Str("panel"), Fmt.Day(l.Date("takenOn")), l.List("values").Count(), l.Int("abnormalCount"),
            string.Join(", ", l.List("values").Where(v => v.Str("flag") is "Düşük" or "Yüksek").Select(v => $"{v.Str("name")} {v.Str("flag").ToLower(Fmt.Tr)}")),
            l.Str("enteredByName"))).ToList();

        OtherPets = data.List("siblings").Select(s => new OtherPet(s.Str("id"), s.Str("name"), s.StrOrNull("photoKey"), Fmt.ToneOf(s.Str("tone")))).ToList();
    }

    public PatientRecord Patient { get; }
    /// <summary>Süren yatışın kimliği; yatmıyorsa null.</summary>
    public string? OpenStayId { get; }
    public IReadOnlyList<Vital> Vitals { get; }
    public IReadOnlyList<TimelineEntry> Timeline { get; }
    public IReadOnlyList<LabRow> Labs { get; }
    public IReadOnlyList<OtherPet> OtherPets { get; }

    public static async Task<PatientFile> LoadAsync(string id)
    {
        var data = Api.GetAsync($"/animals/{id}");
        var labs = Api.GetAsync($"/animals/{id}/lab-results");
        await Task.WhenAll(data, labs);
        return new PatientFile(data.Result, labs.Result);
    }

    /// <summary>Hastanın kart alanları (yeni kayıtta boş).</summary>
    private static List<FormField> AnimalFields(JsonElement? a) =>
    [
        new("name", "Hasta adı") { Required = true, Half = true, Value = a?.Str("name") },
        new("species", "Tür", FieldKind.Choice) { Options = SpeciesList, Half = true, Value = a?.Str("species") is { Length: > 0 } s ? s : "Kedi" },
        new("breed", "Irk") { Half = true, Value = a?.Str("breed") },
        new("sex", "Cinsiyet", FieldKind.Choice) { Options = Sexes, Half = true, Value = a?.Str("sex") is { Length: > 0 } x ? x : "Dişi" },
        new("birth", "Doğum tarihi", FieldKind.Date) { Half = true, Value = a?.Date("birthDate") is { } b ? Fmt.Iso(b) : null },
        new("weight", "Kilo (kg)", FieldKind.Number) { Half = true, Value = a?.NumOrNull("weightKg") is { } kg ? Fmt.Number(kg) : null },
        new("idNo", "Mikroçip / küpe no") { Half = true, Value = a?.Str("identifierNo") },
        new("color", "Renk") { Half = true, Value = a?.Str("color") },
        new("neutered", "Kısırlaştırılmış", FieldKind.Check) { Value = a?.Bool("neutered") == true ? "1" : "" },
        new("alert", "Uyarı (alerji, saldırganlık…)") { Value = a?.Str("alert") },
    ];

    /// <summary>Yeni hasta; sahibi telefonuyla bulunur, bulunamazsa yeni sahip açılır. Kaydedilen
    /// hastanın kimliği, vazgeçilirse null.</summary>
    public static string? CreateDialog()
    {
        var fields = AnimalFields(null);
        fields.Insert(0, new FormField("owner", "Sahibin adı soyadı") { Required = true, Half = true });
        fields.Insert(1, new FormField("phone", "Sahibin telefonu") { Required = true, Half = true, Hint = "Kayıtlı bir sahipse hasta ona eklenir." });
        string? id = null;
        var ok = FormDialog.Show("Yeni Hasta", "Hasta ve sahip bilgilerini girin.", fields, async f =>
        {
            var owners = await Api.GetAsync("/owners?q=" + Uri.EscapeDataString(f["phone"]));
            var match = owners.Items().Where(o => o.Str("phone") == f["phone"]).ToList();
            var reply = await Api.PostAsync("/animals", new
            {
                ownerId = match.Count == 1 ? match[0].StrOrNull("id") : null,
                newOwner = match.Count == 1 ? null : new { fullName = f["owner"], phone = f["phone"] },
                name = f["name"], species = f["species"], breed = f.Text("breed"), sex = f["sex"], color = f.Text("color"),
                neutered = f.Checked("neutered"), birthDate = f.Date("birth"), identifierNo = f.Text("idNo"),
                alert = f.Text("alert"), weightKg = f.Number("weight"),
            });
            id = reply.Str("id");
        }, "Hastayı Kaydet");
        return ok ? id : null;
    }

    public bool EditDialog() => FormDialog.Show($"{Patient.Name} · Düzenle", "Hasta kartındaki bilgileri güncelleyin.", AnimalFields(_data),
        f => Api.PatchAsync($"/animals/{Patient.Id}", new
        {
            name = f["name"], species = f["species"], breed = f.Text("breed"), sex = f["sex"], color = f.Text("color"),
            neutered = f.Checked("neutered"), birthDate = f.Date("birth"), identifierType = _data.StrOrNull("identifierType"),
            identifierNo = f.Text("idNo"), alert = f.Text("alert"), weightKg = f.Number("weight"), version = _data.Long("version"),
        }));

    public bool WeightDialog() => FormDialog.Show($"{Patient.Name} · Kilo", "Yeni ölçüm kilo geçmişine eklenir.",
        [
            new FormField("weight", "Kilo (kg)", FieldKind.Number) { Required = true, Half = true },
            new FormField("on", "Ölçüm tarihi", FieldKind.Date) { Half = true, Value = Fmt.Iso(Fmt.Today) },
        ],
        f => f.Number("weight") is { } kg
            ? Api.PostAsync($"/animals/{Patient.Id}/weights", new { weightKg = kg, measuredOn = f.Date("on") })
            : throw new ApiException("Kiloyu sayı olarak yazın.", 400));

    public Task<bool> VaccineDialogAsync()
    {
        // The earliest pending vaccination is offered first; its record is filled in by the server.
        var pending = _data.List("vaccinations").FirstOrDefault(v => v.StrOrNull("applied") is null);
        return Task.FromResult(FormDialog.Show($"{Patient.Name} · Aşı Uygula", "Uygulanan aşıyı kaydedin; sonraki doz tarihi verilirse plan oluşur.",
            [
                new FormField("name", "Aşı") { Required = true, Value = pending.ValueKind == JsonValueKind.Object ? pending.Str("name") : null },
                new FormField("on", "Uygulama tarihi", FieldKind.Date) { Half = true, Value = Fmt.Iso(Fmt.Today) },
                new FormField("lot", "Parti no") { Half = true },
                new FormField("next", "Sonraki doz", FieldKind.Date) { Half = true },
                new FormField("notes", "Not") { Half = true },
            ],
            f => Api.PostAsync($"/animals/{Patient.Id}/vaccinations", new
            {
                vaccineName = f["name"], appliedOn = f.Date("on"), lotNo = f.Text("lot"), notes = f.Text("notes"), nextDueOn = f.Date("next"),
            }),
            "Aşıyı Kaydet"));
    }

    /// <summary>Sahibe serbest ileti; gönderildiyse bildirimi, vazgeçilirse null.</summary>
    public string? MessageDialog() => FormDialog.Show($"{Patient.Owner} · İleti", $"{Patient.Name} için sahibine SMS gönderilir.",
        [new FormField("body", "İleti", FieldKind.Multiline) { Required = true, Hint = "En çok 612 karakter." }],
        f => Api.PostAsync("/messages", new { animalId = Patient.Id, body = f["body"] }), "Gönder")
        ? "İleti gönderim sırasına alındı." : null;

    /// <summary>Önce panel seçilir, ardından panelin değerleri girilir.</summary>
    public async Task<bool> LabDialogAsync()
    {
        var catalog = await Api.GetAsync("/lab/panels?species=" + Uri.EscapeDataString(Patient.Species));
        var panels = catalog.List("panels").ToList();
        var names = panels.Select(p => p.Str("name")).ToList();
        if (names.Count == 0) throw new ApiException("Laboratuvar paneli tanımlı değil.", 0);
        FormValues? chosen = null;
        if (!FormDialog.Show("Laboratuvar Sonucu", catalog.Str("note"),
                [
                    new FormField("panel", "Panel", FieldKind.Choice) { Options = names, Value = names[0], Half = true },
                    new FormField("on", "Numune tarihi", FieldKind.Date) { Half = true, Value = Fmt.Iso(Fmt.Today) },
                ],
                f => { chosen = f; return Task.CompletedTask; }, "Devam"))
            return false;

        var panelName = chosen!["panel"];
        var takenOn = chosen.Date("on");
        var analytes = panels.First(p => p.Str("name") == panelName).List("analytes").ToList();
        var fields = analytes.Select((a, i) => new FormField("v" + i, $"{a.Str("name")} ({a.Str("unit")})", FieldKind.Number)
        {
            Half = true,
            Hint = a.NumOrNull("low") is { } lo && a.NumOrNull("high") is { } hi ? $"Referans: {Fmt.Number(lo)}–{Fmt.Number(hi)}" : null,
        }).ToList();
        fields.Add(new FormField("notes", "Not", FieldKind.Multiline));
        return FormDialog.Show($"{Patient.Name} · {panelName}", "Ölçülen değerleri girin; boş bırakılanlar kaydedilmez.", fields,
            f => Api.PostAsync($"/animals/{Patient.Id}/lab-results", new
            {
                panel = panelName, takenOn, notes = f.Text("notes"),
                values = analytes.Select((a, i) => new
                {
                    name = a.Str("name"), unit = a.Str("unit"), value = f.Number("v" + i), text = (string?)null,
                    refLow = a.NumOrNull("low"), refHigh = a.NumOrNull("high"),
                }).Where(v => v.value is not null).ToArray(),
            }),
            "Sonucu Kaydet");
    }
}
