/*
 * Runs one editing session for an animal's examination record. StartAsync loads or opens the exam
 * along with the patient file, product stock and service catalog, and the constructor and Apply
 * copy that JSON into observable collections. Every user edit goes through Touch, which marks the
 * session dirty and restarts a one-second DispatcherTimer whose tick calls SaveNowAsync.
 * SaveNowAsync sends PUTs one at a time through the shared _flight task and carries the record
 * version so the server can report conflicting writes. The static _active and _leaving fields make
 * a new session wait for the previous screen's final save, and FinishAsync saves before posting
 * completion.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WELVOLIA.Desktop;

/// <summary>
/// Etkin muayene oturumu.
/// </summary>
public sealed class ExamSession : Observable
{
    /// <summary>
    /// Shown as the Problem text after a 409 response, and also used by FinishAsync as the failure
    /// reason when the last save ended in a conflict.
    /// </summary>
    private const string ConflictText = "Bu muayene kaydı başka bir yerde değiştirildi. Buradaki son değişiklikler kaydedilmedi; kaydın son hâlini yükleyip devam edin.";

    /// <summary>
    /// These labels are always offered as symptom choices; Fill places them before any saved labels
    /// that are not in this list.
    /// </summary>
    private static readonly string[] SymptomList =
        ["İştahsızlık", "Kusma", "İshal", "Halsizlik", "Öksürük", "Hapşırma", "Kaşıntı", "Topallama", "Kilo kaybı", "Çok su içme"];

    /// <summary>
    /// Diagnosis choices work the same way as SymptomList: the fixed labels come first, then saved
    /// labels that are not among them.
    /// </summary>
    private static readonly string[] DiagnosisList =
        ["Akut gastroenterit", "Mama intoleransı", "Yabancı cisim şüphesi", "Pankreatit şüphesi", "İç parazit", "Gingivitis", "Üst solunum yolu enfeksiyonu", "Dermatit", "Otitis"];

    /// <summary>
    /// Set by Activate and cleared by Leave; StartAsync flushes this session's pending save before
    /// it asks the server for a new one.
    /// </summary>
    private static ExamSession? _active;
    /// <summary>
    /// Holds the save started by the most recent Leave. StartAsync awaits it so the previous
    /// screen's final PUT finishes before the next request goes out; awaiting a task that has
    /// already completed returns at once.
    /// </summary>
    private static Task? _leaving;

    /// <summary>
    /// Fixed at start from the clinical.write permission. Together with _completed it decides
    /// Editable, which every mutating method checks.
    /// </summary>
    private readonly bool _canWrite;
    /// <summary>
    /// Debounce timer for autosave. Touch restarts it at one second, and PutAsync switches it to
    /// six seconds to retry after network or server errors.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<DrugOption> _drugs;
    private readonly List<ServiceItem> _catalog;
    private readonly string? _alert;
    private string _id = "";
    /// <summary>
    /// The server's record version, sent with every PUT and replaced from each successful response;
    /// the server answers 409 when it no longer matches.
    /// </summary>
    private long _version;
    /// <summary>
    /// True only while Apply runs, so the values it loads do not count as user edits through Touch.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while edits exist that have not been sent. PutAsync clears it when a request starts, so
    /// an edit made during the request sets it again.
    /// </summary>
    private bool _dirty;
    private bool _completed;
    /// <summary>
    /// Keeps CanFinish false while FinishAsync runs, which blocks a second completion request.
    /// </summary>
    private bool _finishing;
    private DateTime _started = Fmt.Now;
    private DateTime? _completedAt;
    private string _complaint = "";
    private string _duration = "";
    private string _certainty = "Ön tanı";
    private string _notes = "";
    private string _vet = "";
    /// <summary>
    /// The PutAsync task that is currently running, or null. SaveNowAsync awaits this task instead
    /// of starting a second PUT alongside it.
    /// </summary>
    private Task<bool>? _flight;
    private SaveState _state;
    private DateTime? _savedAt;
    private string? _problem;
    private BcsCell? _bcs;
    private FollowUp? _follow;
    /// <summary>
    /// The follow-up date that is actually saved; _follow only holds the option chosen in the list.
    /// </summary>
    private DateOnly? _followOn;
    private string? _invoiceNumber;
    private decimal? _invoiceTotal;
    /// <summary>
    /// Set from the exam's invoiceId. _invoiceNumber, by contrast, is only filled by FinishAsync
    /// during this session.
    /// </summary>
    private bool _hasInvoice;

    /// <summary>Oturumu başlatır ya da etkin kaydı bulur. Yetkisiz çağrı 403 döner.</summary>
    public static async Task<ExamSession> StartAsync(string animalId, string? appointmentId)
    {
        // Saves whatever the previous session still has pending before the server is asked to open
        // or return an exam.
        var old = _active;
        if (old != null)
        {
            // İstekler birbirini ezmesin diye önce bekleyen kayıt gider, sonra işlem sunucudan istenir.
            await old.SaveNowAsync();
        }
        // Read after the await above, so a Leave that ran in the meantime is awaited as well.
        var leaving = _leaving;
        if (leaving != null)
        {
            await leaving;
        }
        // Writers POST, which returns an exam; readers can only open the exam already listed on
        // the patient file.
        var canWrite = Shell.Can("clinical.write");
        JsonElement exam;
        if (canWrite)
        {
            // A blank or whitespace appointment id is sent as null.
            exam = await Api.PostAsync($"/animals/{animalId}/examinations", new { appointmentId = string.IsNullOrWhiteSpace(appointmentId) ? null : appointmentId });
        }
        else
        {
            // The read-only path finds the exam through the activeExamId on the patient file. If
            // there is none it throws with status 403 and no exam is opened.
            var file = await Api.GetAsync($"/animals/{animalId}");
            var open = JsonExtensions.StrOrNull(file, "activeExamId");
            if (string.IsNullOrEmpty(open))
            {
                throw new ApiException("Bu hastanın açık muayenesi yok. Muayene başlatmak için klinik kayıt yetkisi gerekir.", 403);
            }
            exam = await Api.GetAsync($"/examinations/{open}");
        }
        // The patient file is fetched again on both paths. All three requests are started before
        // any await, so they run at the same time; failures of meta and stock become null through
        // Optional.
        var file2 = Api.GetAsync($"/animals/{animalId}");
        var meta = Optional("/meta");
        var stock = Optional("/inventory/products");
        return new ExamSession(exam, await file2, await meta, await stock, canWrite);
    }

    /// <summary>Panelden beklenen bir sayfa çekilemese bile ekran başlayabilsin diye.</summary>
    private static async Task<JsonElement?> Optional(string path)
    {
        // Only ApiException is turned into null; any other exception still propagates to
        // StartAsync.
        try
        {
            return await Api.GetAsync(path);
        }
        catch (ApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Handlers are attached before Apply is called at the end. Apply sets _loading, so loading the
    /// server values triggers none of these handlers' saves. Apply also needs Vitals, Systems,
    /// _catalog and FollowUps to be built first.
    /// </summary>
    private ExamSession(JsonElement exam, JsonElement file, JsonElement? meta, JsonElement? stock, bool canWrite)
    {
        _canWrite = canWrite;
        Patient = PatientRecord.From(file);
        _alert = Patient.Alert;
        // The ranges object may be missing; Range then gives no limits.
        var ranges = JsonExtensions.Obj(exam, "ranges");
        (double? Low, double? High) Range(string key)
        {
            // Takes the first two numbers of the array at that key, for example [37.5, 39.2] gives
            // (37.5, 39.2). A missing ranges object or an array with fewer than two entries gives
            // (null, null).
            var values = ranges is { } r ? JsonExtensions.List(r, key).Select(v => v.GetDouble()).ToArray() : null;
            return values is { Length: >= 2 } ? (values[0], values[1]) : (null, null);
        }

        var (tempLow, tempHigh) = Range("temperature");
        var (pulseLow, pulseHigh) = Range("pulse");
        var (respLow, respHigh) = Range("respiration");
        var (crtLow, crtHigh) = Range("refillSec");
        // Positions are fixed: 0 temperature, 1 pulse, 2 respiration, 3 capillary refill, 4
        // weight. Apply, Body, RxLine and PatientKg all index by these positions. Weight has no
        // reference range and shows the last weight from the patient file instead.
        Vitals =
        [
            new VitalInput("Vücut ısısı", "°C", "\uE9CA", tempLow, tempHigh),
            new VitalInput("Nabız", "/dk", "\uEB51", pulseLow, pulseHigh, integer: true),
            new VitalInput("Solunum", "/dk", "\uE9D9", respLow, respHigh, integer: true),
            new VitalInput("Kapiller dolum", "sn", "\uEB42", crtLow, crtHigh),
            new VitalInput("Kilo", "kg", "\uE7B8", lastValue: JsonExtensions.NumOrNull(file, "weightKg") is { } kg ? $"Önceki kayıt: {Fmt.Kg(kg)}" : "Önceki kayıt yok"),
        ];
        // Only changes to Text count as edits; other VitalInput property changes do not start a
        // save.
        foreach (var vital in Vitals)
        {
            vital.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(VitalInput.Text))
                {
                    Touch();
                }
            };
        }
        // The systems shown are exactly the system names in the exam's findings array, in server
        // order, so the server decides which systems the form lists.
        var checks = new List<SystemCheck>();
        checks.AddRange(JsonExtensions.List(exam, "findings").Select(f => new SystemCheck(JsonExtensions.Str(f, "system"))));
        Systems = [.. checks];
        foreach (var system in Systems)
        {
            system.PropertyChanged += (_, e) =>
            {
                // Only the note and the reviewed flag count as edits.
                if (e.PropertyName is nameof(SystemCheck.Note) or nameof(SystemCheck.Reviewed))
                {
                    Touch();
                }
            };
        }
        // Builds nine cells: 1–3 and 6–7 use the amber tone, 4–5 emerald, and 8–9 coral. For
        // example n = 6 fails the first two tests and lands in the third branch.
        var cells = new List<BcsCell>();
        cells.AddRange(Enumerable.Range(1, 9).Select(n => n <= 3 ? new BcsCell(n, "Zayıf", Tone.Amber) : n <= 5 ? new BcsCell(n, "İdeal", Tone.Emerald) : n <= 7 ? new BcsCell(n, "Kilolu", Tone.Amber) : new BcsCell(n, "Obez", Tone.Coral)));
        Bcs = [.. cells];

        // İlaç önerileri stoktan, hizmetler katalogdan gelir.
        _drugs = (stock == null ? (IEnumerable<JsonElement>)[] : JsonExtensions.List(stock.Value, "items"))
            .Where(p => JsonExtensions.Str(p, "category") == "İlaç")
            .Select(p => new DrugOption(JsonExtensions.Str(p, "id"), JsonExtensions.Str(p, "name"),
                JsonExtensions.StrOrNull(p, "drugGroup") is { Length: > 0 } group ? group : null,
                "Stokta " + Fmt.Number(JsonExtensions.Num(p, "quantity")) + " " + JsonExtensions.Str(p, "unit")))
            .ToList();
        // If meta could not be loaded the catalog is empty, and Services then holds only the
        // services already saved on the exam.
        _catalog = (meta == null ? (IEnumerable<JsonElement>)[] : JsonExtensions.List(meta.Value, "services"))
            .Select(s => new ServiceItem(JsonExtensions.StrOrNull(s, "id"), JsonExtensions.Str(s, "name"), JsonExtensions.Dec(s, "price"))).ToList();
        // Shows the first five timeline entries in server order. With 8 entries, five are listed
        // and the note reports a total of 8.
        var visits = JsonExtensions.List(file, "timeline").ToList();
        Visits = [.. visits.Take(5).Select(t => new TimelineEntry(
            Fmt.Day(JsonExtensions.Time(t, "at")) + " · " + JsonExtensions.Str(t, "kind"), JsonExtensions.Str(t, "kind"),
            JsonExtensions.Str(t, "title"), JsonExtensions.Str(t, "byName"), JsonExtensions.Str(t, "detail"),
            Fmt.ToneOf(JsonExtensions.StrOrNull(t, "tone"))))];
        VisitsNote = visits.Count > 5 ? $"Son 5 kayıt · toplam {visits.Count}" : "";
        // Any add, remove or clear on Rx counts as an edit. The clear and add calls inside Apply
        // are muted by _loading.
        Rx.CollectionChanged += (_, _) => Touch();
        // The handler stops the timer first, so each burst of edits produces one save. The
        // returned task is discarded; its outcome shows through SaveState.
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); _ = SaveNowAsync(); };
        Apply(exam);
    }

    /// <summary>Sunucu gövdesini oturum state'ine yansıtır.</summary>
    private void Apply(JsonElement e)
    {
        // Set first so that rebuilding collections and setting Vitals text below does not mark the
        // session dirty or schedule a save.
        _loading = true;
        _id = JsonExtensions.Str(e, "id");
        _version = JsonExtensions.Long(e, "version");
        _completed = JsonExtensions.Bool(e, "isCompleted");
        _started = JsonExtensions.Time(e, "startedAt") ?? Fmt.Now;
        _completedAt = JsonExtensions.Time(e, "completedAt");
        _vet = JsonExtensions.Str(e, "vetName");
        _complaint = JsonExtensions.Str(e, "complaint");
        _duration = JsonExtensions.Str(e, "symptomDuration");
        // A missing certainty falls back to the first entry of Certainties.
        _certainty = JsonExtensions.Str(e, "diagnosisCertainty", "Ön tanı");
        _notes = JsonExtensions.Str(e, "notes");
        _hasInvoice = !string.IsNullOrEmpty(JsonExtensions.StrOrNull(e, "invoiceId"));
        Fill(Symptoms, SymptomList, Strings(e, "symptoms"));
        Fill(Diagnoses, DiagnosisList, Strings(e, "diagnoses"));
        // Formats a number, or gives an empty text box when the field is missing or null.
        string V(string key) => JsonExtensions.NumOrNull(e, key) is { } n ? Fmt.Number(n) : "";
        Vitals[0].Text = V("temperatureC");
        Vitals[1].Text = V("pulsePerMin");
        Vitals[2].Text = V("respirationPerMin");
        Vitals[3].Text = V("capillaryRefillSec");
        Vitals[4].Text = V("weightKg");
        // System names in findings must be unique, because ToDictionary throws on a repeated key.
        var findings = JsonExtensions.List(e, "findings").ToDictionary(f => JsonExtensions.Str(f, "system"), f => f);
        foreach (var system in Systems)
        {
            // Status "normal" loads as true and "anormal" as false; any other value, or a missing
            // entry, loads as null, which means not reviewed.
            var state = findings.TryGetValue(system.Name, out var f) ? JsonExtensions.Str(f, "status") : "";
            system.Load(state == "normal" ? true : state == "anormal" ? false : null,
                findings.TryGetValue(system.Name, out f) ? JsonExtensions.Str(f, "note") : "");
        }
        // The Rx list is rebuilt from scratch, and each new line is watched for dose and duration
        // edits.
        Rx.Clear();
        foreach (var p in JsonExtensions.List(e, "prescription"))
        {
            var line = new RxItem(JsonExtensions.StrOrNull(p, "productId"), JsonExtensions.Str(p, "name"), JsonExtensions.Str(p, "dose"), JsonExtensions.Str(p, "duration"),
                JsonExtensions.StrOrNull(p, "drugGroup"));
            Watch(line);
            Rx.Add(line);
        }
        // Runs after Rx is filled, because warnings are matched to lines by name.
        ApplyWarnings(e);
        // Suggestions leave out the drugs that are already prescribed.
        RefreshSuggestions();
        // Saved services are built with their checkbox on and keep the price that was saved with
        // them.
        var chosen = JsonExtensions.List(e, "services")
            .Select(s => new ServiceItem(JsonExtensions.StrOrNull(s, "productId"), JsonExtensions.Str(s, "name"), JsonExtensions.Dec(s, "price"), true)).ToList();
        Services.Clear();
        // Each catalog entry is replaced by a saved service of the same name, or else added as an
        // unchecked copy. Saved names missing from the catalog are appended. Catalog [A, B] with
        // saved [B, C] gives A (off), B (on, saved price), C (on).
        foreach (var service in _catalog
            .Select(c => chosen.FirstOrDefault(x => x.Name == c.Name) ?? new ServiceItem(c.ProductId, c.Name, c.Price, false))
            .Concat(chosen.Where(x => _catalog.All(c => c.Name != x.Name))))
        {
            // Any property change on a service, including its checkbox, counts as an edit.
            service.PropertyChanged += (_, _) => Touch();
            Services.Add(service);
        }
        // A score outside 1–9, or a missing score, leaves no cell selected.
        _bcs = JsonExtensions.IntOrNull(e, "bodyConditionScore") is { } s ? Bcs.FirstOrDefault(b => b.Number == s) : null;
        _followOn = JsonExtensions.Date(e, "followUpOn");
        // A saved date maps back to an option only if it equals today plus that option's days;
        // otherwise _follow is null but FollowDate still shows the date. For example, a date seven
        // days ahead selects the 7-day option. With no date, the first option (0 days) is
        // selected.
        _follow = _followOn is { } on ? FollowUps.FirstOrDefault(f => f.Days > 0 && Fmt.Today.AddDays(f.Days) == on) : FollowUps[0];
        // Loading fully replaces local state, so pending edits and any Error or Conflict state are
        // cleared here.
        _dirty = false;
        _state = SaveState.Clean;
        _problem = null;
        _loading = false;
        Raise("");
        Refresh();
    }

    /// <summary>
    /// Keeps only non-empty string elements; any other JSON kind is dropped.
    /// </summary>
    private static List<string> Strings(JsonElement e, string name) =>
        JsonExtensions.List(e, name).Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "").Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Because of Distinct, a saved label that is already in the fixed list appears once. It is
    /// switched on by an exact, case-sensitive match against the saved labels.
    /// </summary>
    private void Fill(ObservableCollection<Choice> target, string[] suggestions, List<string> selected)
    {
        target.Clear();
        foreach (var label in suggestions.Concat(selected).Distinct())
        {
            target.Add(Watch(new Choice(label, selected.Contains(label))));
        }
    }

    /// <summary>
    /// Any property change on a choice, such as toggling On, counts as an edit.
    /// </summary>
    private Choice Watch(Choice choice)
    {
        choice.PropertyChanged += (_, _) => Touch();
        return choice;
    }

    /// <summary>
    /// Only Dose and Days count as edits. Warning updates from ApplyWarnings after a save therefore
    /// do not mark the session dirty again and start another save.
    /// </summary>
    private void Watch(RxItem line)
    {
        line.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(RxItem.Dose) or nameof(RxItem.Days))
            {
                Touch();
            }
        };
    }

    // ---- Hasta --------------------------------------------------------------

    public string Id => _id;

    public PatientRecord Patient { get; }

    public string VetLine => "Hekim: " + _vet;

    public bool HasVet => _vet.Length > 0;

    public bool Completed => _completed;

    public bool Running => !_completed;

    /// <summary>
    /// Requires the exam to be open and the user to have write permission; the mutating methods
    /// below return early when it is false.
    /// </summary>
    public bool Editable => !_completed && _canWrite;

    /// <summary>
    /// True when the exam is still open but the user can only read it.
    /// </summary>
    public bool ReadOnlyNotice => !_completed && !_canWrite;

    public bool CanFinish => Editable && !_finishing;

    public string StatusText => _completed ? "Tamamlandı" : !_canWrite ? "Salt okunur" : "Muayene sürüyor";

    public string Clock
    {
        get
        {
            // Measures from the start to completion, or to now while the exam is running. A
            // negative span is clamped to zero.
            var span = (_completedAt ?? Fmt.Now) - _started;
            if (span < TimeSpan.Zero)
            {
                span = TimeSpan.Zero;
            }
            // 1 day 3 hours gives "1 gün 3 sa"; 1:02:03 is shown as hours:mm:ss, and 2 minutes 5
            // seconds as "02:05".
            if (span.TotalDays >= 1)
            {
                return $"{(int)span.TotalDays} gün {span.Hours} sa";
            }
            if (span.TotalHours >= 1)
            {
                return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
            }
            return $"{span.Minutes:00}:{span.Seconds:00}";
        }
    }

    public string ClockTip => "Başlangıç: " + _started.ToString("dd MMM yyyy HH:mm", Fmt.Tr);

    /// <summary>
    /// Called from outside the class; once the exam is completed the clock value stops changing, so
    /// it is no longer raised.
    /// </summary>
    public void Tick()
    {
        if (!_completed)
        {
            Raise(nameof(Clock));
        }
    }

    // ---- Adım 1 · Anamnez ---------------------------------------------------

    public string Complaint
    {
        get => _complaint;
        // A null value is stored as an empty string, and only an actual change starts a save.
        set { if (Set(ref _complaint, value ?? "")) Touch(); }
    }

    public string? Duration
    {
        // An empty duration is shown as no selection. The setter ignores null, so a selection
        // cannot be cleared through it.
        get => _duration.Length == 0 ? null : _duration;
        set { if (value != null && Set(ref _duration, value)) Touch(); }
    }

    public ObservableCollection<Choice> Symptoms { get; } = new();

    public IReadOnlyList<string> Durations { get; } = ["Bugün", "2–3 gün", "1 hafta", "Daha uzun"];

    /// <summary>Hazır listede olmayan belirti elle eklenir. Boru karakteri kaydın ayıracı olduğu için kabul edilmez.</summary>
    public bool AddSymptom(string text) => AddChoice(Symptoms, text);

    // ---- Adım 2 · Bulgular --------------------------------------------------

    public bool AddDiagnosis(string text) => AddChoice(Diagnoses, text);

    /// <summary>
    /// Trims the text and rejects an empty or pipe-containing label, or any call when the exam is
    /// not editable. It returns true even if a matching choice was already on.
    /// </summary>
    private bool AddChoice(ObservableCollection<Choice> list, string text)
    {
        var label = text.Trim();
        if (label.Length == 0 || label.Contains('|') || !Editable)
        {
            return false;
        }
        // Matching ignores case under the current culture, so typing an existing label in
        // different case switches that choice on instead of adding a duplicate.
        var existing = list.FirstOrDefault(c => string.Equals(c.Label, label, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            // Switching On fires the choice's watcher, which calls Touch.
            existing.On = true;
        }
        else
        {
            list.Add(Watch(new Choice(label, on: true)));
            // Touch is called explicitly here because additions to the collection itself are not
            // watched.
            Touch();
        }
        return true;
    }

    public IReadOnlyList<VitalInput> Vitals { get; }

    public string VitalsLine => Patient.Species + " için tanımlı referans aralıklarıyla karşılaştırılır";

    public IReadOnlyList<SystemCheck> Systems { get; }

    /// <summary>
    /// Splits the systems into two columns by alternating index: 0, 2, 4… on the left and 1, 3, 5…
    /// on the right.
    /// </summary>
    public IEnumerable<SystemCheck> SystemsLeft => Systems.Where((_, i) => i % 2 == 0);

    public IEnumerable<SystemCheck> SystemsRight => Systems.Where((_, i) => i % 2 == 1);

    public string SystemsLine => $"{Systems.Count(s => s.Reviewed)}/{Systems.Count} değerlendirildi · {Systems.Count(s => s.IsAbnormal)} anormal bulgu";

    /// <summary>
    /// Only shown while the user can edit; it offers MarkRestNormal.
    /// </summary>
    public bool HasUnreviewed => Editable && Systems.Any(s => !s.Reviewed);

    /// <summary>İşaretlenmemiş sistemlerin tamamını normal sayar; işaretlenmiş bulgulara dokunmaz.</summary>
    public void MarkRestNormal()
    {
        // Systems that have already been reviewed, normal or abnormal, keep their state.
        foreach (var system in Systems.Where(s => !s.Reviewed))
        {
            system.IsNormal = true;
        }
    }

    // ---- Adım 3 · Tanı ------------------------------------------------------

    public ObservableCollection<Choice> Diagnoses { get; } = new();

    public string Certainty
    {
        get => _certainty;
        set { if (value != null && Set(ref _certainty, value)) Touch(); }
    }

    public IReadOnlyList<string> Certainties { get; } = ["Ön tanı", "Kesin tanı"];

    /// <summary>
    /// Lists the selected diagnoses in collection order, fixed labels first.
    /// </summary>
    public string DiagnosisLine => Diagnoses.Any(d => d.On) ? string.Join(" · ", Diagnoses.Where(d => d.On).Select(d => d.Label)) : "Henüz tanı seçilmedi";

    public string Notes
    {
        get => _notes;
        set { if (Set(ref _notes, value ?? "")) Touch(); }
    }

    // ---- Adım 4 · Tedavi ----------------------------------------------------

    public ObservableCollection<RxItem> Rx { get; } = new();

    /// <summary>
    /// Adds the dosing weight only when the weight field parses to a positive number.
    /// </summary>
    public string RxLine => $"{Rx.Count} kalem" + (Vitals[4].Value is { } kg and > 0 ? " · " + Fmt.Kg(kg) + " üzerinden" : "");

    public bool RxEmpty => Rx.Count == 0;

    public string RxEmptyText => Editable ? "Reçeteye henüz kalem eklenmedi. İlaç kataloğundan seçin, stoktaki ilaçlardan ekleyin ya da adını yazın." : "Reçeteye kalem eklenmemiş.";

    public ObservableCollection<DrugOption> Suggestions { get; } = new();

    public bool ShowSuggestions => Editable && Suggestions.Count > 0;

    /// <summary>
    /// True when stock has no drug items or the stock request failed.
    /// </summary>
    public bool NoDrugs => Editable && _drugs.Count == 0;

    /// <summary>Önerilen ilaç tek dokunuşla reçeteye eklenir.</summary>
    public void AddRx(DrugOption drug)
    {
        // Duplicate check here is an exact, case-sensitive name match, unlike the text overloads
        // below.
        if (!Editable || Rx.Any(r => r.Name == drug.Name))
        {
            return;
        }
        var line = new RxItem(drug.Id, drug.Name, "", "", drug.Group);
        Watch(line);
        Rx.Add(line);
        // The add already called Touch through CollectionChanged; this recomputes warnings,
        // suggestions and step state.
        AfterRxChange();
    }

    /// <summary>Aynı adlı kalem varsa yalnızca boş doz ve süreyi doldurur; yoksa yeni kalem ekler.</summary>
    public void AddRx(string? productId, string name, string dose, string days, string group)
    {
        // Needs a non-empty trimmed name and an editable exam.
        var label = name.Trim();
        if (label.Length == 0 || !Editable)
        {
            return;
        }
        // Found case-insensitively. Only empty dose or duration fields are filled, so values the
        // user typed are never overwritten. Filling them calls Touch through the watcher, and no
        // new line is added.
        var existing = Rx.FirstOrDefault(r => string.Equals(r.Name, label, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            if (existing.Dose.Length == 0)
            {
                existing.Dose = dose;
            }
            if (existing.Days.Length == 0)
            {
                existing.Days = days;
            }
            return;
        }
        var line = new RxItem(productId, label, dose, days, group);
        Watch(line);
        Rx.Add(line);
        AfterRxChange();
    }

    /// <summary>Tedavi planının adımları notlara eklenir; notlar 4000 karakterle sınırlanır.</summary>
    public void AddPlan(string diagnosis, IReadOnlyList<string> steps)
    {
        if (steps.Count == 0 || !Editable)
        {
            return;
        }
        // Builds a heading with the diagnosis followed by one bullet line per step.
        var block = "Tedavi planı (" + diagnosis + "):\n" + string.Join("\n", steps.Select(s => "• " + s));
        // The new block goes after the existing notes, separated by a blank line, with trailing
        // whitespace trimmed first.
        var merged = string.IsNullOrWhiteSpace(Notes) ? block : Notes.TrimEnd() + "\n\n" + block;
        // Truncation keeps the first 4000 characters, so when notes are already long the end of
        // the new block is lost. Setting Notes calls Touch.
        Notes = merged.Length > 4000 ? merged[..4000] : merged;
    }

    public string PatientSpecies => Patient.Species;

    public IEnumerable<string> SelectedSymptoms => Symptoms.Where(s => s.On).Select(s => s.Label);

    /// <summary>
    /// Null when the weight field is empty, unparsable or not positive.
    /// </summary>
    public double? PatientKg => Vitals[4].Value is { } kg and > 0 ? kg : null;

    /// <summary>Stokta aynı adlı ilaç varsa o kayıtla eklenir; yoksa yazılan adla serbest kalem eklenir.</summary>
    public bool AddRx(string name)
    {
        // Needs a non-empty trimmed name and an editable exam; it returns false only in those two
        // cases.
        var label = name.Trim();
        if (label.Length == 0 || !Editable)
        {
            return false;
        }
        // A case-insensitive stock match adds the stock record, so the line gets that product id
        // and drug group.
        var drug = _drugs.FirstOrDefault(d => string.Equals(d.Name, label, StringComparison.CurrentCultureIgnoreCase));
        if (drug != null)
        {
            AddRx(drug);
            return true;
        }
        // A free-text name already on the list is not added again, yet the call still returns
        // true.
        if (Rx.Any(r => string.Equals(r.Name, label, StringComparison.CurrentCultureIgnoreCase)))
        {
            return true;
        }
        var line = new RxItem(null, label, "", "", null);
        Watch(line);
        Rx.Add(line);
        AfterRxChange();
        return true;
    }

    /// <summary>
    /// Ignored when the exam is not editable; removal calls Touch through CollectionChanged.
    /// </summary>
    public void RemoveRx(RxItem line)
    {
        if (!Editable)
        {
            return;
        }
        Rx.Remove(line);
        AfterRxChange();
    }

    /// <summary>
    /// Recomputes only local allergy warnings, which replaces any server messages until the next
    /// save response runs ApplyWarnings again.
    /// </summary>
    private void AfterRxChange()
    {
        foreach (var line in Rx)
        {
            line.Warning = LocalWarning(line);
        }
        RefreshSuggestions();
        Refresh();
    }

    /// <summary>
    /// Rebuilt after every Rx change so that already prescribed drugs drop out of the offer.
    /// </summary>
    private void RefreshSuggestions()
    {
        Suggestions.Clear();
        foreach (var drug in _drugs.Where(d => Rx.All(r => r.Name != d.Name)))
        {
            Suggestions.Add(drug);
        }
        Raise(nameof(ShowSuggestions));
    }

    /// <summary>İlaç grubu hastanın alerji kaydında geçiyorsa yerel uyarı üretir.</summary>
    private string? LocalWarning(RxItem line)
    {
        // Warns when the patient's alert text contains the drug group, ignoring case with the
        // culture's comparison rules. No group, or no alert, gives no warning.
        if (line.Group is not { } group || _alert is not { } alert ||
            Fmt.Tr.CompareInfo.IndexOf(alert, group, CompareOptions.IgnoreCase) < 0)
        {
            return null;
        }
        return $"Dikkat: hastada “{alert}” kayıtlı. {line.Name}, {group} grubundadır.";
    }

    private void ApplyWarnings(JsonElement e)
    {
        // Groups server warnings by line name and keeps the first message of each group, so
        // repeated names do not make ToDictionary throw.
        var warnings = JsonExtensions.List(e, "allergyWarnings").GroupBy(w => JsonExtensions.Str(w, "name"))
            .ToDictionary(g => g.Key, g => JsonExtensions.Str(g.First(), "message"));
        foreach (var line in Rx)
        {
            // A non-empty server message takes priority; otherwise the local check decides.
            line.Warning = warnings.TryGetValue(line.Name, out var message) && message.Length > 0
                ? message : LocalWarning(line);
        }
        // Raised here because after a save ApplyWarnings runs without Refresh.
        Raise(nameof(WarningCount));
        Raise(nameof(HasWarnings));
        Raise(nameof(WarningLine));
    }

    public int WarningCount => Rx.Count(r => r.HasWarning);

    public bool HasWarnings => WarningCount > 0;

    public string WarningLine => $"{WarningCount} kalemde alerji uyarısı var";

    // ---- Adım 5 · Kapanış ---------------------------------------------------

    public IReadOnlyList<BcsCell> Bcs { get; }

    public BcsCell? SelectedBcs
    {
        get => _bcs;
        set
        {
            // Null is ignored, so once a body condition score is chosen it cannot be cleared from
            // the UI.
            if (value != null && Set(ref _bcs, value))
            {
                Raise(nameof(BcsText));
                Raise(nameof(BcsTone));
                Touch();
            }
        }
    }

    public string BcsText => _bcs == null ? "Seçilmedi" : $"{_bcs.Number}/9 · {_bcs.Text}";

    public Tone BcsTone => _bcs?.Tone ?? Tone.Slate;

    public ObservableCollection<ServiceItem> Services { get; } = new();

    public bool NoServices => Services.Count == 0;

    public int ServiceCount => Services.Count(s => s.On);

    /// <summary>
    /// Sums the prices of checked services only.
    /// </summary>
    public decimal TotalAmount => Services.Where(s => s.On).Sum(s => s.Price);

    public string Total => Fmt.Lira(TotalAmount);

    public string TotalNote
    {
        get
        {
            if (!_completed)
            {
                return "Tamamlandığında bu tutarla fatura kesilir.";
            }
            // After completion the note depends on whether the server recorded an invoice id.
            return _hasInvoice ? "Bu tutarla fatura kesildi." : "Hizmet seçilmediği için fatura kesilmedi.";
        }
    }

    public IReadOnlyList<FollowUp> FollowUps { get; } =
        [new("Yok", 0), new("3 gün", 3), new("1 hafta", 7), new("2 hafta", 14), new("1 ay", 30)];

    public FollowUp? Follow
    {
        get => _follow;
        set
        {
            // Null is ignored; choosing the same option again does nothing.
            if (value != null && Set(ref _follow, value))
            {
                // The date is computed from today at the moment of selection. A 0-day option
                // clears it, and the 14-day option gives two weeks from today.
                _followOn = value.Days <= 0 ? null : Fmt.Today.AddDays(value.Days);
                Raise(nameof(FollowDate));
                Touch();
            }
        }
    }

    public string FollowDate => _followOn is { } on ? Fmt.Day(on) : "Belirlenmedi";

    /// <summary>
    /// The order must match the five tuples built in Refresh, which fills these items by index.
    /// </summary>
    public IReadOnlyList<StepItem> Steps { get; } = [new(1, "Anamnez"), new(2, "Bulgular"), new(3, "Tanı"), new(4, "Tedavi"), new(5, "Kapanış")];

    public IReadOnlyList<TimelineEntry> Visits { get; }

    public bool NoVisits => Visits.Count == 0;

    public string VisitsNote { get; }

    public bool HasVisitsNote => VisitsNote.Length > 0;

    // ---- Kaydetme -----------------------------------------------------------

    public string SaveText => _completed
        ? "Kayıt kilitli"
        : !_canWrite ? "Salt okunur"
        : _state switch
        {
            SaveState.Saving => "Kaydediliyor…",
            SaveState.Dirty => "Değişiklik var",
            SaveState.Error => "Kaydedilemedi",
            SaveState.Conflict => "Kayıt çakışması",
            _ => _savedAt is { } at ? $"Kaydedildi · {at:HH:mm}" : "Kayıt güncel",
        };

    /// <summary>
    /// Completed and read-only share one glyph, Dirty and Saving share another, and Error and
    /// Conflict share a third.
    /// </summary>
    public string SaveGlyph => _completed || !_canWrite ? "\uE72E" :
        _state switch { SaveState.Dirty => "\uE895", SaveState.Saving => "\uE895", SaveState.Error or SaveState.Conflict => "\uE7BA", _ => "\uE73E" };

    public string SaveTip => _completed
        ? "Tamamlanmış muayene değiştirilemez."
        : _canWrite
            ? "Değişiklikler kendiliğinden kaydedilir."
            : "Klinik kayıt yetkiniz olmadığı için bu muayeneyi değiştiremezsiniz.";

    public string? Problem => _problem;

    public bool HasProblem => _problem != null;

    public bool IsConflict => _state == SaveState.Conflict;

    /// <summary>
    /// Counts unsent edits or a request in flight. A conflict is excluded because those edits
    /// cannot be saved until the record is reloaded.
    /// </summary>
    public bool HasPending => Editable && (_dirty || _flight != null) && _state != SaveState.Conflict;

    /// <summary>
    /// Raises every property that depends on the state or the problem text.
    /// </summary>
    private void SetState(SaveState state, string? problem = null)
    {
        _state = state;
        _problem = problem;
        Raise(nameof(SaveText));
        Raise(nameof(SaveGlyph));
        Raise(nameof(Problem));
        Raise(nameof(HasProblem));
        Raise(nameof(IsConflict));
    }

    /// <summary>
    /// Ignored while Apply is loading. Refresh runs even for read-only sessions so the summaries
    /// stay current.
    /// </summary>
    private void Touch()
    {
        if (_loading)
        {
            return;
        }
        Refresh();
        // Read-only and conflict states record nothing, so no save is scheduled.
        if (!Editable || _state == SaveState.Conflict)
        {
            return;
        }
        _dirty = true;
        // During a request the state stays Saving; PutAsync switches it to Dirty when the response
        // arrives.
        if (_state != SaveState.Saving)
        {
            SetState(SaveState.Dirty);
        }
        // Restarting the timer pushes the save back on every edit, so continuous typing saves
        // after a one-second pause. It also resets the six-second error retry back to one second.
        _saveTimer.Stop();
        _saveTimer.Interval = TimeSpan.FromSeconds(1);
        _saveTimer.Start();
    }

    /// <summary>Bekleyen kaydı sırayla gönderir; gönderim sırasında gelen değişiklik de ardından gönderilir.</summary>
    public async Task<bool> SaveNowAsync()
    {
        // Loop: wait for any request in flight and stop with false if it failed; otherwise check
        // again, because edits may have arrived meanwhile. It starts a new request only when there
        // are unsent edits, the exam is editable and there is no conflict.
        _saveTimer.Stop();
        while (true)
        {
            if (_flight is { } flight)
            {
                if (!await flight)
                {
                    return false;
                }
                continue;
            }
            if (!_dirty || !Editable || _state == SaveState.Conflict)
            {
                break;
            }
            // PutAsync runs synchronously up to its first await, clearing _dirty and setting the
            // Saving state; the loop then awaits the task through the branch above.
            _flight = PutAsync();
        }
        // Read-only or already saved sessions return true; a conflict leaves _dirty set and
        // returns false.
        return !_dirty;
    }

    /// <summary>
    /// Sends a full snapshot on every save, not only the changes. Pulse and respiration are cast to
    /// int, findings cover only reviewed systems with a note only for abnormal ones, and only
    /// checked services are included.
    /// </summary>
    private object Body() =>
        new
        {
            complaint = _complaint,
            symptoms = Symptoms.Where(s => s.On).Select(s => s.Label).ToArray(),
            symptomDuration = _duration,
            temperatureC = Vitals[0].Value,
            pulsePerMin = Vitals[1].Value is { } pulse ? (int?)pulse : null,
            respirationPerMin = Vitals[2].Value is { } resp ? (int?)resp : null,
            capillaryRefillSec = Vitals[3].Value,
            weightKg = Vitals[4].Value,
            bodyConditionScore = _bcs?.Number,
            diagnoses = Diagnoses.Where(d => d.On).Select(d => d.Label).ToArray(),
            diagnosisCertainty = _certainty,
            notes = _notes,
            followUpOn = _followOn,
            findings = Systems.Where(s => s.Reviewed)
                .Select(s => new { system = s.Name, normal = s.IsNormal, note = s.IsAbnormal ? s.Note : null }).ToArray(),
            prescription = Rx.Select(r => new { productId = r.ProductId, name = r.Name, dose = r.Dose, duration = r.Days, drugGroup = r.Group }).ToArray(),
            services = Services.Where(s => s.On).Select(s => new { productId = s.ProductId, name = s.Name, price = s.Price }).ToArray(),
            version = _version,
        };

    /// <summary>
    /// Clears _dirty before sending, so edits made during the request are sent in a further pass.
    /// On success it stores the new version and applies the server's warnings.
    /// </summary>
    private async Task<bool> PutAsync()
    {
        _dirty = false;
        SetState(SaveState.Saving);
        try
        {
            var saved = await Api.PutAsync($"/examinations/{_id}", Body());
            _version = JsonExtensions.Long(saved, "version");
            _savedAt = Fmt.Now;
            ApplyWarnings(saved);
            // Dirty if edits arrived during the request; SaveNowAsync's loop or the restarted
            // timer will send them.
            SetState(_dirty ? SaveState.Dirty : SaveState.Clean);
            return true;
        }
        catch (ApiException ex)
        {
            // The snapshot was not stored, so the edits are marked unsent again.
            _dirty = true;
            // 409 switches to Conflict, which stops autosave in Touch and SaveNowAsync until
            // ReloadAsync.
            if (ex.Status == 409)
            {
                SetState(SaveState.Conflict, ConflictText);
                Shell.Notify("Muayene kaydı başka bir yerde değiştirildi; değişiklikleriniz kaydedilmedi.");
            }
            else
            {
                SetState(SaveState.Error, ex.Message);
                // Status 0 or 5xx schedules a retry after six seconds. Other errors, such as 400,
                // stay in Error until the next edit or explicit save.
                if (ex.Status is 0 or >= 500)
                {
                    _saveTimer.Interval = TimeSpan.FromSeconds(6);
                    _saveTimer.Start();
                }
            }
            return false;
        }
        finally
        {
            // Cleared on every outcome, so SaveNowAsync's loop can start the next request.
            _flight = null;
        }
    }

    /// <summary>Çakışmada kaydın son hâli sunucudan alınır; yerel değişiklik korunmaz.</summary>
    public async Task ReloadAsync()
    {
        // Stops any pending tick. Apply then clears the dirty flag, the Conflict state and the
        // problem text and loads the new version.
        _saveTimer.Stop();
        Apply(await Api.GetAsync($"/examinations/{_id}"));
    }

    /// <summary>Oturum ekrana bağlandığında çağrılır.</summary>
    public void Activate() => _active = this;

    /// <summary>Ekran kapanırken son durum kaydedilir.</summary>
    public void Leave()
    {
        // Cleared only if no newer session has called Activate since, so that session's
        // registration is not lost.
        if (ReferenceEquals(_active, this))
        {
            _active = null;
        }
        // The final save is not awaited here; StartAsync awaits it.
        _leaving = SaveNowAsync();
    }

    // ---- Özet ekranı --------------------------------------------------------

    public string Summary
    {
        get
        {
            // Joins the diagnoses, the prescription count and, if set, the follow-up date.
            var parts = new List<string>
            {
                Diagnoses.Any(d => d.On) ? string.Join(", ", Diagnoses.Where(d => d.On).Select(d => d.Label)) : "Tanı girilmedi",
                $"{Rx.Count} kalem reçete",
            };
            if (_followOn is { } on)
            {
                parts.Add("Kontrol: " + Fmt.Day(on));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Filled only by FinishAsync in this session; a record that was already completed when loaded
    /// relies on _hasInvoice.
    /// </summary>
    public bool HasInvoice => _invoiceNumber != null;

    public string InvoiceNumber => _invoiceNumber ?? "";

    public string InvoiceTotal => Fmt.Lira(_invoiceTotal ?? 0);

    public string InvoiceNote => _invoiceNumber != null
        ? "Fatura kesildi; tahsilat Stok & Finans ekranından yapılır."
        : _hasInvoice ? "Bu muayene için fatura kesilmiş." : "Hizmet seçilmediği için fatura kesilmedi.";

    public async Task FinishAsync()
    {
        // Returns without error when the exam is completed, read-only or already finishing.
        if (!CanFinish)
        {
            return;
        }
        _finishing = true;
        Raise(nameof(CanFinish));
        try
        {
            // Kapanış kararı her zaman sunucudaki son kayda dayanır.
            if (!await SaveNowAsync())
            {
                // Failure throws an ApiException with no status, carrying either the conflict text
                // or the last save error.
                var reason = _state == SaveState.Conflict
                    ? ConflictText
                    : "Son değişiklikler kaydedilemedi: " + (_problem ?? "tekrar deneyin");
                throw new ApiException(reason);
            }
            // Sent only after every edit has been stored, so completion works from the server's
            // latest version.
            var result = await Api.PostAsync($"/examinations/{_id}/complete", new { });
            // An empty invoice number is treated as no invoice.
            _invoiceNumber = JsonExtensions.StrOrNull(result, "invoiceNumber") is { Length: > 0 } number ? number : null;
            _invoiceTotal = JsonExtensions.Dec(result, "invoiceTotal");
            if (JsonExtensions.Obj(result, "exam") is { } exam)
            {
                // The returned exam replaces local state, including the completed flag and
                // completedAt.
                Apply(exam);
            }
            else
            {
                // Without a returned exam, completion is only recorded locally, using the client
                // clock.
                _completed = true;
                _completedAt = Fmt.Now;
                Raise("");
                Refresh();
            }
        }
        finally
        {
            // Reset even when saving or completion throws, so the button becomes available again.
            _finishing = false;
            Raise(nameof(CanFinish));
        }
    }

    // ---- Akış takibi --------------------------------------------------------

    private void Refresh()
    {
        // Step completion rules: 1 needs a symptom or a complaint; 2 needs at least one system
        // with every system reviewed; 3 needs a diagnosis; 4 needs a prescription line; 5 needs
        // completion.
        var reviewed = Systems.Count(s => s.Reviewed);
        var dxDone = Diagnoses.Any(d => d.On);
        var tuples = new[]
        {
            ($"{Symptoms.Count(s => s.On)} belirti", Symptoms.Any(s => s.On) || !string.IsNullOrWhiteSpace(_complaint)),
            ($"{reviewed}/{Systems.Count} sistem", Systems.Count > 0 && reviewed == Systems.Count),
            (dxDone ? _certainty : "Seçilmedi", dxDone),
            ($"{Rx.Count} kalem", Rx.Count > 0),
            (_completed ? "Tamamlandı" : "Bekliyor", _completed),
        };
        // The current step is the first one not done, for example index 1 when symptoms exist but
        // only 3 of 8 systems are reviewed. When all are done FindIndex gives -1 and no step is
        // marked current.
        int current = Array.FindIndex(tuples, t => !t.Item2);
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].Sub = tuples[i].Item1;
            Steps[i].Done = tuples[i].Item2;
            Steps[i].Current = i == current;
        }
        Raise(nameof(SystemsLine));
        Raise(nameof(HasUnreviewed));
        Raise(nameof(DiagnosisLine));
        Raise(nameof(RxLine));
        Raise(nameof(RxEmpty));
        Raise(nameof(ServiceCount));
        Raise(nameof(Total));
        Raise(nameof(Summary));
        Raise(nameof(WarningCount));
        Raise(nameof(HasWarnings));
        Raise(nameof(WarningLine));
    }

    /// <summary>
    /// Clean means nothing is pending. Error keeps the edits and allows retry, while Conflict
    /// blocks saving until ReloadAsync.
    /// </summary>
    private enum SaveState { Clean, Dirty, Saving, Error, Conflict }
}
