/*
 * Builds a read-only dashboard view model from the JSON element returned by the /dashboard
 * endpoint. LoadAsync awaits the request and hands the element to the private constructor, which
 * reads each section and fills every property. Absent sections fall back to zero counts,
 * placeholder texts and paired Has/No flags the view can bind to. Brushes made with B are frozen,
 * and the list rows are built as immutable records and wrapped in FixedList or plain lists.
 */
using System.Windows;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

/// <summary>Bir stok uyarısı satırı.</summary>
public sealed record StockItem(
    string Name, string Left, GridLength Fill, GridLength Rest,
    string Note, Brush Tone, Brush Ink);

/// <summary>Sıradaki hastanın özeti.</summary>
public sealed record NextUp(string Name, string Start, string? PhotoKey, Tone Tone)
{
    /// <summary>
    /// Returns the first character of the name, or "?" when the name is empty, so the avatar
    /// placeholder is never blank.
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
    public string Avatar => Fmt.Photo(PhotoKey, avatar: true);
    public string Line => $"{Start} · {Name}";
}

/// <summary>
/// /dashboard yanıtından oluşturulan pano görünüm modeli.
/// </summary>
public sealed class DashboardData
{
    /// <summary>
    /// This is the only way to get an instance because the constructor is private; an exception
    /// from Api.GetAsync reaches the caller unchanged.
    /// </summary>
    public static async Task<DashboardData> LoadAsync()
        => new(await Api.GetAsync("/dashboard"));

    /// <summary>
    /// Species slices take colours by index modulo the length, so a seventh species reuses the
    /// first colour.
    /// </summary>
    private static readonly string[] SpeciesColors =
        { "#167C80", "#5B6CFF", "#E0A03B", "#E8736C", "#8B5CF6", "#1FA971" };

    /// <summary>
    /// Freezing makes the parsed brush immutable, so it can be shared and used from other threads;
    /// the cast assumes the converter yields a solid brush for a hex string.
    /// </summary>
    private static Brush B(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Prefix is empty by default; only the collection metric passes the lira sign.
    /// </summary>
    private static Metric MakeMetric(string label, string glyph, double value, string note, string badge, Tone tone,
        string target, string prefix = "")
    {
        var m = new Metric { Label = label, Glyph = glyph, Value = value, Prefix = prefix, Note = note,
            Badge = badge, Tone = tone, Target = target };
        m.Show(1);
        return m;
    }

    // ---------- görünüm modeli ----------

    public string DateText { get; }
    /// <summary>
    /// The farm defaults below stay in place unless the reply contains a farm object.
    /// </summary>
    public string FarmTitle { get; } = "Çiftlik & Sürü  ↗";
    public string FarmVisit { get; } = "Kayıtlı çiftlik işletmesi yok";
    public string FarmTotal { get; } = "0";
    public string FarmPending { get; } = "0";
    public string FarmTreated { get; } = "0";
    public string Greeting { get; }
    public string HeroLead { get; }
    public string HeroCount { get; }
    public string HeroTail { get; }
    public string NextLead { get; }
    public string NextName { get; }
    public string NextTail { get; }
    public NextUp? Next { get; }
    public bool HasNext { get; }

    public IReadOnlyList<Metric> Metrics { get; }
    public IReadOnlyList<FlowItem> Flow { get; }
    public bool NoFlow { get; }
    public IReadOnlyList<WeekBar> Week { get; }
    public string WeekNote { get; }
    public bool NoWeek { get; }
    public IReadOnlyList<Slice> Species { get; }
    public bool NoSpecies { get; }
    public string PatientTotal { get; }
    public IReadOnlyList<RecentPatient> Recent { get; }
    public bool NoRecent { get; }
    public bool HasFarm { get; }
    public bool NoFarm { get; }
    public string StockAlerts { get; }
    public IReadOnlyList<StockItem> Stock { get; }
    public bool NoStock { get; }

    private DashboardData(System.Text.Json.JsonElement d)
    {
        var appt = d.Obj("appointments");
        // A missing appointments object makes total, completed and waiting all zero.
        int total = appt?.Int("total") ?? 0, done = appt?.Int("completed") ?? 0, awaiting = appt?.Int("waiting") ?? 0;
        var pat = d.Obj("patients");
        int patientCount = pat?.Int("total") ?? 0, owners = pat?.Int("owners") ?? 0;
        int vaccDue = d.Int("vaccinationsDue");
        var stk = d.Obj("stock");
        int stockAlerts = stk?.Int("lowCount") ?? 0;
        decimal revenue = d.Dec("todayInvoiced"), collected = d.Dec("todayCollected");

        // Tarih / karşılama
        var date = d.Date("today") ?? Fmt.Today;
        var branch = Api.User?.Branch ?? "";
        // The branch suffix with its separator is appended only when the user has a non-empty
        // branch.
        DateText = $"{date.ToString("dddd, d MMMM yyyy", Fmt.Tr)}{(branch.Length > 0 ? $" · {branch}" : "")}";
        // The signed-in user's name takes precedence, and the reply's user is used only when
        // that name is missing or empty.
        var name = Api.User?.Name is { Length: > 0 } un ? un : d.Str("user", "");
        var hour = Fmt.Now.Hour;
        // Hours 0–11 give the morning greeting, 12–17 the daytime one and 18 onward the evening
        // one; with no name the greeting ends in "!" instead of a comma and name.
        string g = hour < 12 ? "Günaydın" : hour < 18 ? "İyi günler" : "İyi akşamlar";
        Greeting = name.Length > 0 ? $"{g}, {name}" : $"{g}!";

        // Hero özeti
        if (total > 0)
        {
            // The sentence is split into lead, count and tail so the count can be styled on its
            // own; with no appointments it reads "Bugün için randevu yok.".
            HeroLead = "Bugün ";
            HeroCount = $"{total} randevu";
            HeroTail = " var.";
        }
        else
        {
            HeroLead = "Bugün için ";
            HeroCount = "randevu yok";
            HeroTail = ".";
        }
        // Stays empty when nothing awaits approval, so the tails built from it end without extra
        // text.
        var awaitMsg = awaiting > 0 ? $"{awaiting} randevu onayınızı bekliyor." : "";

        if (d.Obj("next") is { } nx)
        {
            Next = new NextUp(nx.Str("displayName", "Adsız"), nx.Str("start", ""), nx.StrOrNull("photoKey"), ToneFor(nx));
            NextLead = "Sıradaki hasta ";
            NextName = Next.Name;
            var why = nx.Str("reason", "") is { Length: > 0 } r ? r : nx.Str("type", "");
            // TrimEnd drops the trailing space when awaitMsg is empty; start "10:30", reason "Aşı"
            // and nothing waiting give " — 10:30 · Aşı.".
            NextTail = $" — {Next.Start} · {why}. {awaitMsg}".TrimEnd();
        }
        else
        {
            // Without a next patient, the lead depends on whether any appointments exist today at
            // all.
            NextLead = total > 0 ? "Bugün için bekleyen randevu kalmadı. " : "Takvimden yeni randevu ekleyebilirsiniz. ";
            NextName = "";
            NextTail = awaitMsg;
        }
        HasNext = Next != null;

        // Ölçütler
        int pct = revenue > 0 ? (int)Math.Round(collected / revenue * 100) : 0;
        // The collection percentage is rounded from collected over invoiced, e.g. 750 of 1000
        // gives 75, and is 0 when revenue is zero, avoiding a division by zero. The four metrics
        // keep this fixed order, and the collection metric has an empty target.
        Metrics = new FixedList<Metric>(
        [
            MakeMetric("Bugünkü randevu", "\uE787", total, awaiting > 0 ? $"{awaiting} onay bekliyor" : "Onay bekleyen yok",
                       total > 0 ? $"{done} tamamlandı" : "", Tone.Teal, "appointments"),
            MakeMetric("Kayıtlı hasta", "\uE95E", patientCount, $"{owners} sahip", vaccDue > 0 ? $"{vaccDue} aşı yaklaşıyor" : "",
                       Tone.Indigo, "patients"),
            MakeMetric("Stok uyarısı", "\uE7B8", stockAlerts, stockAlerts > 0 ? "Asgari seviyenin altında" : "Tüm ürünler yeterli",
                       stockAlerts > 0 ? "Dikkat" : "", Tone.Amber, "stock"),
            MakeMetric("Günlük tahsilat", "\uE8C7", (double)Math.Round(collected), "Günlük ciro " + Fmt.Lira(revenue),
                       revenue > 0 ? $"%{pct} tahsil edildi" : "", Tone.Emerald, "", "₺"),
        ]);

        // Bugünkü akış
        var flow = d.List("list").ToList();
        var flowItems = new List<FlowItem>();
        // The list is materialised first so each item can compare its index with flow.Count - 1
        // and mark itself as the last row.
        flowItems.AddRange(flow.Select((f, i) =>
        {
            var status = f.Str("status", "");
            var kind = f.Str("type", "");
            // The "Muayenede" row is live and gets a solid teal background with white text instead
            // of the status tone's soft and ink brushes.
            bool live = status == "Muayenede";
            var tone = Fmt.StatusTone(status);
            // Statuses not listed here get a grey dot.
            Brush dot = status switch
            {
                "Tamamlandı" => Tone.Emerald.Fill,
                "Muayenede" => B("#1FA3A0"),
                "Onay bekliyor" => Tone.Amber.Fill,
                "Bekliyor" => Tone.Indigo.Fill,
                _ => B("#CFD8E2"),
            };
            return new FlowItem(f.Str("start", ""), f.Str("displayName", "Adsız"), f.StrOrNull("photoKey"), ToneFor(f), kind,
                f.Str("reason", "") is { Length: > 0 } rs ? rs : kind, f.Str("ownerName", "—"), status, dot,
                live ? B("#167C80") : tone.Soft, live ? Brushes.White : tone.Ink, live, i == flow.Count - 1);
        }));
        Flow = new FixedList<FlowItem>(flowItems);
        NoFlow = Flow.Count == 0;

        // Haftalık grafik
        var week = d.List("week").Select(w => (
            day: w.Str("day", ""), count: w.Int("count"), today: w.Bool("today"))).ToList();
        // The maximum is at least 1, so the division below is safe when the list is empty or every
        // count is zero.
        int max = Math.Max(1, week.Count > 0 ? week.Max(w => w.count) : 1);
        var weekBars = new List<WeekBar>();
        weekBars.AddRange(week.Select(w =>
        {
            // Each bar is its day's share of the busiest day, floored at 0.03 so empty days still
            // show a sliver; counts 0, 5 and 10 give fills 0.03, 0.5 and 1.0, with the rest taking
            // 0.97, 0.5 and 0.
            double fill = Math.Max(0.03, (double)w.count / max);
            return new WeekBar(w.day, w.count, new GridLength(fill, GridUnitType.Star),
                new GridLength(1 - fill, GridUnitType.Star), w.today);
        }));
        Week = new FixedList<WeekBar>(weekBars);
        WeekNote = $"{week.Sum(w => w.count)} randevu";
        NoWeek = week.Count == 0;

        // Tür dağılımı
        const double full = 21.153390534171272;
        // Zero counts are dropped, so sum is positive whenever the loop runs and the division
        // cannot be by zero.
        var species = d.List("bySpecies").Select(s => (label: s.Str("species", "Diğer"), count: s.Int("count")))
            .Where(s => s.count > 0).ToList();
        int sum = species.Sum(s => s.count);
        var slices = new List<Slice>();
        double acc = 0;
        for (int i = 0; i < species.Count; i++)
        {
            double frac = (double)species[i].count / sum;
            double len = full * frac;
            double gap = species.Count > 1 ? full * 0.012 : 0;
            // The two dash entries always add up to full: the visible part is the slice length
            // minus the gap, and the hidden part takes the rest; the gap exists only when there
            // are at least two slices, and the 0.01 floor keeps tiny slices positive.
            var dash = new System.Windows.Media.DoubleCollection { Math.Max(0.01, len - gap), full - len + gap };
            dash.Freeze();
            slices.Add(new Slice(species[i].label, $"%{Math.Round(frac * 100):0}",
                B(SpeciesColors[i % SpeciesColors.Length]), dash, -acc));
            acc += len;
        }
        Species = slices;
        NoSpecies = slices.Count == 0;

        // Son işlemler + hasta özeti
        PatientTotal = patientCount.ToString("N0", Fmt.Tr);
        var recentItems = new List<RecentPatient>();
        recentItems.AddRange(d.List("recentPatients").Select(p =>
        {
            // Breed is preferred over species, and the age is appended only when a birth date is
            // present.
            var breedPart = (p.Str("breed", "") is { Length: > 0 } bb ? bb : p.Str("species", ""))
                + (p.Date("birthDate") is { } bd ? $" · {Fmt.Age(bd)}" : "");
            return new RecentPatient(p.Str("id", ""), p.Str("name", "Adsız"), p.StrOrNull("photoKey"),
                breedPart, p.Str("owner", "—"), p.Str("status", "Kayıtlı"), Fmt.ToneOf(p.StrOrNull("tone")));
        }));
        Recent = new FixedList<RecentPatient>(recentItems);
        NoRecent = Recent.Count == 0;

        // Çiftlik özeti
        if (d.Obj("farm") is { } farm)
        {
            HasFarm = true;
            // The arrow suffix matches the default title.
            FarmTitle = farm.Str("name", "Çiftlik") + "  ↗";
            var nextT = farm.Str("nextVisit", "");
            FarmVisit = nextT.Length > 0 ? nextT : "Planlı ziyaret yok";
            FarmTotal = farm.Int("animals").ToString("N0", Fmt.Tr);
            FarmPending = farm.Int("due").ToString("N0", Fmt.Tr);
            FarmTreated = farm.Int("sick").ToString("N0", Fmt.Tr);
        }
        NoFarm = !HasFarm;

        // Stok uyarıları
        StockAlerts = stockAlerts.ToString();
        var stockItems = new List<StockItem>();
        // A missing stock object or items list yields no rows instead of failing.
        stockItems.AddRange((d.Obj("stock")?.List("items") ?? []).Select(s =>
        {
            double q = s.Num("quantity"), minQ = s.Num("minQuantity");
            // An item is critical below half its minimum: quantity 3 with minimum 10 is critical
            // and coral, while 7 is amber.
            bool critical = q < minQ / 2.0;
            // Fill is quantity against minimum, clamped to 0–100, with a minimum under 1 treated
            // as 1; quantity 3 and minimum 10 give star widths 30 and 70.
            double pct2 = Math.Clamp(q / Math.Max(minQ, 1) * 100, 0, 100);
            var t = critical ? Tone.Coral : Tone.Amber;
            return new StockItem(s.Str("name", ""), (Fmt.Number(q) + " " + s.Str("unit", "")).Trim(),
                new GridLength(pct2, GridUnitType.Star), new GridLength(100 - pct2, GridUnitType.Star),
                (critical ? "Kritik seviye" : "Azalıyor") + " · asgari " + Fmt.Number(minQ),
                t.Fill, t.Ink);
        }));
        Stock = new FixedList<StockItem>(stockItems);
        NoStock = Stock.Count == 0;
    }

    /// <summary>Renk sunucudan gelir; alan yoksa randevu türünden türetilir.</summary>
    private static Tone ToneFor(System.Text.Json.JsonElement appointment)
        => appointment.StrOrNull("tone") is { } stored
            ? Fmt.ToneOf(stored)
            : Appointment.ToneOf(appointment.Str("type", ""));
}
