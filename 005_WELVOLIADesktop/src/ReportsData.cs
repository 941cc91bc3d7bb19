/*
 * Builds the reports screen's view model from a summary JSON fetched from /reports/summary for one
 * period: KPI cards, revenue bars, donut slices, vet rows and species rows. LoadAsync fetches the
 * "month" period and builds the instance through Apply. Setting SelectedPeriod starts a background
 * reload. A ticket counter lets only the newest reload apply its summary, or roll the selection
 * back on ApiException. Apply rebuilds every derived list from the summary, clears donut focus and
 * raises change notifications for all dependent properties, while Focus toggles a highlighted
 * slice and updates the donut centre.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

/// <summary>
/// <c>ReportsData</c> (Raporlar) — dönem seçimli KPI ızgarası, ciro çubuk grafiği, hizmet kompozisyonu (donut + açıklama),
/// hekim performansı ve tür dağılımı; canlı panolardan (<c>/reports/summary</c>) beslenir.
/// </summary>
public sealed class ReportsData : Observable
{
    /// <summary>
    /// Order matters: LoadAsync takes index 1 ("month") as the starting period.
    /// </summary>
    public static IReadOnlyList<ReportPeriod> AllPeriods { get; } = new ReportPeriod[]
    {
        new("week", "Son 7 gün"), new("month", "Bu ay"), new("quarter", "Son 3 ay"), new("year", "Bu yıl"),
    };

    /// <summary>
    /// Every computed property reads this value, and it is replaced only inside Apply.
    /// </summary>
    private System.Text.Json.JsonElement _summary;
    private ReportPeriod _period;
    /// <summary>
    /// Slice highlighted in the donut; when null, the centre shows total revenue instead.
    /// </summary>
    private ServiceSlice? _focus;
    private bool _busy;
    /// <summary>
    /// Incremented for each reload; a response is used only while its captured ticket still equals
    /// this field, so the latest selection wins.
    /// </summary>
    private int _ticket;

    /// <summary>
    /// Indexed by slice position modulo its length, so the eighth slice reuses the first colour.
    /// </summary>
    private static readonly string[] Palette =
        ["#169097", "#E8736C", "#1FA971", "#5B6CFF", "#E0A03B", "#8B5CF6", "#7B8A9A"];

    private static readonly Tone[] SpeciesTones =
        [Tone.Teal, Tone.Indigo, Tone.Amber, Tone.Coral, Tone.Violet, Tone.Emerald];

    private static readonly (string From, string To)[] Avatars =
    [
        ("#5B6CFF", "#8B5CF6"), ("#1FA3A0", "#167C80"), ("#E8736C", "#E0A03B"), ("#1FA971", "#169097"), ("#8B5CF6", "#E8736C"),
    ];

    /// <summary>
    /// Frozen brushes become unmodifiable and may be shared across threads.
    /// </summary>
    private static Brush B(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>Büyük sayıları B/Mn kısaltması ile.</summary>
    private static string Short(double amount) => amount >= 1_000_000 ? Fmt.Number(amount / 1_000_000, "0.##") + " Mn"
        : amount >= 1_000 ? Fmt.Number(amount / 1_000, "0.#") + " B" : Fmt.Number(amount, "0");

    /// <summary>
    /// No decimal places, with digit grouping taken from the Fmt.Tr culture.
    /// </summary>
    private static string Whole(int value) => value.ToString("N0", Fmt.Tr);

    /// <summary>
    /// Not caught here: a failing first request surfaces to the caller and no instance is created.
    /// </summary>
    public static async Task<ReportsData> LoadAsync()
    {
        var period = AllPeriods[1]; // Bu ay
        return new ReportsData(period, await Api.GetAsync($"/reports/summary?period={period.Key}"));
    }

    private ReportsData(ReportPeriod period, System.Text.Json.JsonElement summary)
    {
        _period = period;
        Apply(summary);
    }

    public IReadOnlyList<ReportPeriod> Periods => AllPeriods;

    public ReportPeriod SelectedPeriod
    {
        get => _period;
        set
        {
            // Null and a repeat of the current period are ignored, so re-selecting sends no
            // request.
            if (value is null || value == _period) return;
            // Kept as the fallback in case the reload fails and the shown summary's period matches
            // no entry.
            var previous = _period;
            _period = value;
            Raise(nameof(SelectedPeriod));
            // Runs without awaiting; the setter returns at once and ReloadAsync handles
            // ApiException itself.
            _ = ReloadAsync(previous);
        }
    }

    public bool Busy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) Raise(nameof(ContentOpacity)); }
    }

    /// <summary>
    /// Dims the content to 45% opacity while a reload is running.
    /// </summary>
    public double ContentOpacity => _busy ? 0.45 : 1;

    private async Task ReloadAsync(ReportPeriod previous)
    {
        // Example: choose "week" (ticket 1), then "quarter" (ticket 2); if the week response
        // arrives last, 1 != 2 and it is dropped.
        var ticket = ++_ticket;
        // Captured so the request uses this call's period even if _period changes during the
        // await.
        var period = _period;
        Busy = true;
        try
        {
            var summary = await Api.GetAsync($"/reports/summary?period={period.Key}");
            if (ticket != _ticket) return; // daha sonraki seçim yarıştaki yanıtın önüne geçti.
            Apply(summary);
        }
        catch (ApiException e)
        {
            if (ticket != _ticket) return;
            // Rolls the selection back to the period of the summary still on screen, matched by
            // its "period" field, or else to previous; raising the change puts the picker back in
            // sync.
            _period = AllPeriods.FirstOrDefault(p => p.Key == _summary.Str("period")) ?? previous;
            Raise(nameof(SelectedPeriod));
            Shell.Notify(e.Message);
        }
        finally
        {
            // Only the newest reload clears Busy, so an older one finishing first cannot hide the
            // loading state.
            if (ticket == _ticket) Busy = false;
        }
    }

    public System.Text.Json.JsonElement Summary => _summary;

    private double Revenue => _summary.Num("revenue");

    public string Range => $"{Fmt.Day(_summary.Date("start"))} – {Fmt.Day(_summary.Date("end"))}";

    /// <summary>
    /// The branch and a " · " separator are prefixed only when the user's branch is non-empty.
    /// </summary>
    public string Subtitle => $"{(Api.User?.Branch is { Length: > 0 } b ? b + " · " : "")}{Range}";

    /// <summary>
    /// The summary's "monthly" flag decides between the monthly and daily chart titles.
    /// </summary>
    public string ChartTitle => _summary.Bool("monthly") ? "Aylık Ciro" : "Günlük Ciro";

    public string ChartNote => $"{Range} · toplam {Fmt.Lira(Revenue)}";

    public IReadOnlyList<ReportStat> Stats { get; private set; } = Array.Empty<ReportStat>();

    public IReadOnlyList<ReportBar> Bars { get; private set; } = Array.Empty<ReportBar>();

    public bool HasRevenue => Revenue > 0;

    public bool NoRevenue => !HasRevenue;

    public IReadOnlyList<ServiceSlice> Services { get; private set; } = Array.Empty<ServiceSlice>();

    public bool HasServices => Services.Count > 0;

    public bool NoServices => !HasServices;

    /// <summary>
    /// Shows the focused slice's amount, or otherwise total revenue, shortened by Short.
    /// </summary>
    public string CenterValue => Short(_focus?.AmountValue ?? Revenue);

    public string CenterCaption => _focus?.Label ?? "toplam ₺";

    public IReadOnlyList<VetRow> Vets { get; private set; } = Array.Empty<VetRow>();

    public bool NoVets => Vets.Count == 0;

    public IReadOnlyList<SpeciesRow> Species { get; private set; } = Array.Empty<SpeciesRow>();

    public bool NoSpecies => Species.Count == 0;

    public string PatientText => $"{Whole(_summary.Int("totalSpecies"))} kayıtlı hasta";

    // ---- Dışa aktarım ---------------------------------------------------------------------------------------------

    /// <summary>Dışa aktarılabilen raporlar.</summary>
    public IReadOnlyList<ReportExport> Exports { get; } = new[]
    {
        new ReportExport("revenue", "Gelir özeti", "Seçili dönem · ciro, kategori"),
        new ReportExport("vaccines", "Aşı takip listesi", "60 gün · yaklaşan, geciken"),
        new ReportExport("stock", "Stok durumu", "Miktar, asgari, son kullanma"),
        new ReportExport("farms", "Sürü listesi", "İşletme bazında hayvanlar"),
    };

    // --- Ciro çubukları ------------------------------------------------------------------------------------------

    private static IReadOnlyList<ReportBar> BuildBars((string Label, double Value)[] series)
    {
        // An empty series yields no bars and skips the Max call.
        if (series.Length == 0) return Array.Empty<ReportBar>();
        // Floored at 1 so the height division never divides by zero when every value is zero or
        // negative.
        var max = Math.Max(1, series.Max(s => s.Value));
        // More than 12 bars gives thin gaps, smaller corners and no value labels above bars.
        var dense = series.Length > 12;
        // Example: 30 daily buckets give ceil(30/9) = 4, so every fourth bar gets an axis label.
        var step = series.Length > 16 ? (int)Math.Ceiling(series.Length / 9.0) : 1;
        var last = series.Length - 1;
        var gap = new Thickness(dense ? 1.5 : 4, 0, dense ? 1.5 : 4, 0);
        var corner = dense ? new CornerRadius(4, 4, 2, 2) : new CornerRadius(9, 9, 5, 5);
        return series.Select((s, i) =>
        {
            // The last bar is always labelled; with 30 bars and step 4, i = 28 is blank because 29
            // - 28 = 1 < min(4, 2), which keeps it from crowding the final label, while i = 24 is
            // labelled.
            var label = i == last || (i % step == 0 && last - i >= Math.Min(step, 2)) ? s.Label : "";
            // Heights scale so the maximum reaches 168, with a minimum of 4 for positive values
            // and 2 otherwise; e.g. 50 against a max of 1000 gives 8.4, raised to 4.
            var height = s.Value > 0 ? Math.Max(s.Value * 168 / max, 4) : 2;
            // The last bar is flagged as the current one, non-positive bars as empty, and the
            // caption carries the full lira amount.
            return new ReportBar(label, dense || s.Value <= 0 ? "" : Short(s.Value), height, i == last, s.Value <= 0,
                $"{s.Label}: {Fmt.Lira(s.Value)}", gap, corner);
        }).ToList();
    }

    // --- Hizmet kompozisyonu (donut) -----------------------------------------------------------------------------

    private static IReadOnlyList<ServiceSlice> BuildSlices(System.Text.Json.JsonElement summary)
    {
        // The constant circum is the full dash cycle; every slice length and the gap are fractions
        // of it.
        const double circum = 20.420352248333653;
        // Each slice gives up 1% of the cycle as a visible gap before the next.
        const double gapLen = circum * 0.01;
        var offset = 0.0;
        var slices = new List<ServiceSlice>();
        foreach (var (c, i) in summary.List("byService").Select((c, i) => (c, i)))
        {
            // Clamped to 0–100 but not normalised, so the slices may not fill the whole ring.
            var pct = Math.Clamp(c.Num("pct"), 0, 100);
            var len = circum * pct / 100;
            // Example: pct 25 gives a drawn length of 0.25·circum - 0.01·circum = 0.24·circum,
            // followed by 0.76·circum of blank; 0.01 is the minimum drawn length.
            var dash = new DoubleCollection { Math.Max(0.01, len - gapLen), circum - Math.Max(0.01, len - gapLen) };
            dash.Freeze();
            // The negative offset starts each slice after the combined length of all earlier
            // slices.
            slices.Add(new ServiceSlice(c.Str("label", "Diğer"), pct, c.Num("amount"),
                B(Palette[i % Palette.Length]), dash, -offset));
            // Advances by the full length, gap included, so slices sit end to end.
            offset += len;
        }
        return slices;
    }

    /// <summary>Dilime tıklayınca vurgula; aynı dilime tekrar tıklayınca seçimi kaldırır.</summary>
    public void Focus(ServiceSlice slice)
    {
        // Compared by reference: clicking the focused slice again clears the focus.
        _focus = ReferenceEquals(_focus, slice) ? null : slice;
        foreach (var x in Services)
        {
            x.Selected = ReferenceEquals(x, _focus);
            // Other slices are dimmed only while some slice is focused.
            x.Dimmed = _focus is not null && !x.Selected;
        }
        Raise(nameof(CenterValue));
        Raise(nameof(CenterCaption));
    }

    // --- Performans panoları -------------------------------------------------------------------------------------

    private static string Initials(string name) => string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Where(w => char.IsLetter(w[0])).TakeLast(2).Select(w => char.ToUpper(w[0], Fmt.Tr)));

    /// <summary>
    /// Negative values are clamped to 0 because GridLength rejects negative sizes.
    /// </summary>
    private static GridLength Star(double value) => new(Math.Max(0, value), GridUnitType.Star);

    private void Apply(System.Text.Json.JsonElement summary)
    {
        _summary = summary;
        // Cleared because the rebuilt Services list holds new slice objects, so the old reference
        // would match none of them.
        _focus = null;

        var stats = new List<ReportStat>
        {
            new("Ciro", Fmt.Lira(Revenue), Whole(summary.Int("invoiceCount")) + " satış", "\uE8C7", Tone.Teal),
            new("Muayene", Whole(summary.Int("examCount")), "tamamlanan", "\uE95E", Tone.Indigo),
            new("Yeni hasta", Whole(summary.Int("newAnimals")), "dönemde kaydedilen", "\uE8FA", Tone.Violet),
            new("Tahsilat oranı", "%" + Fmt.Number(summary.Num("collectionRate"), "0.#"), "bekleyen " + Fmt.Lira(summary.Num("due")), "\uE73E", Tone.Emerald),
        };
        // The expense card is added only when the period has positive expenses.
        if (summary.Num("expenses") > 0) stats.Add(new ReportStat("Gider", Fmt.Lira(summary.Num("expenses")), "dönemde kaydedilen", "\uE7BF", Tone.Coral));
        Stats = stats;
        Bars = BuildBars(summary.List("buckets").Select(s => (Label: s.Str("label"), Value: s.Num("amount"))).ToArray());
        Services = BuildSlices(summary);

        var vets = summary.List("vets").Select(v => (Name: v.Str("name", "Hekim belirtilmemiş"), Exams: v.Int("exams"), Avg: v.Int("avgMinutes"))).ToList();
        // Floored at 1 so remainder bars stay valid when the list is empty.
        var vetMax = Math.Max(1, vets.Count == 0 ? 1 : vets.Max(v => v.Exams));
        // Floored at 1 so a share computed against zero total exams cannot divide by zero.
        var vetSum = Math.Max(1, vets.Sum(v => v.Exams));
        Vets = vets.Select((v, i) =>
        {
            // Avatar gradients cycle every five rows.
            var (fromHex, toHex) = Avatars[i % Avatars.Length];
            Brush avatar = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(fromHex), (Color)ColorConverter.ConvertFromString(toHex), 45);
            avatar.Freeze();
            // Each bar splits into Star(exams) filled and Star(max - exams) empty, so the busiest
            // vet fills the row; e.g. 30 of max 40 gives 30*:10*, i.e. 75%.
            return new VetRow(v.Name, Initials(v.Name), $"Muayene başına ort. {v.Avg} dk", Whole(v.Exams) + " muayene",
                "%" + Fmt.Number(v.Exams * 100.0 / vetSum, "0"), Star(v.Exams), Star(vetMax - v.Exams), avatar);
        }).ToList();

        var species = summary.List("species").Select(s => (Label: s.Str("species", "Diğer"), Count: s.Int("count"))).ToList();
        var speciesMax = Math.Max(1, species.Count == 0 ? 1 : species.Max(s => s.Count));
        // Shares are taken against totalSpecies (floored at 1), not the sum of the listed rows, so
        // they need not add up to 100.
        var patients = Math.Max(1, summary.Int("totalSpecies"));
        Species = species.Select((s, i) => new SpeciesRow(s.Label, $"{Whole(s.Count)} · %{Fmt.Number(s.Count * 100.0 / patients, "0")}",
            Star(s.Count), Star(speciesMax - s.Count), SpeciesTones[i % SpeciesTones.Length])).ToList();

        // Every derived property reads _summary or the rebuilt lists, so all of them are re-raised
        // together.
        foreach (var p in new[] { nameof(Summary), nameof(Range), nameof(Subtitle), nameof(ChartTitle), nameof(ChartNote),
            nameof(Stats), nameof(Bars), nameof(HasRevenue), nameof(NoRevenue), nameof(Services), nameof(HasServices), nameof(NoServices),
            nameof(CenterValue), nameof(CenterCaption), nameof(Vets), nameof(NoVets), nameof(Species), nameof(NoSpecies), nameof(PatientText) })
            Raise(p);
    }
}

/// <summary>İndirilebilir CSV belgesi — dosya adı, içerik ve satır sayısı.</summary>
public sealed record CsvFile(string FileName, string Content, int Rows);
