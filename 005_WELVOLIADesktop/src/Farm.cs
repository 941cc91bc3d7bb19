/*
 * Turns one farm's JSON into a view model: the constructor reads its fields, builds the animal
 * rows, births, group-share bars and milk bars once, and the many label properties are recomputed
 * on every get from that stored state. Each animal's PropertyChanged is wired back to the farm, so
 * ticking animals refreshes the selection readouts. FarmsData fetches "/farms" through Api, wraps
 * each item in a Farm and uses the static LastFarmId to choose the starting farm.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>One farm with its live stock, as returned by the API.</summary>
public sealed class Farm : Observable
{
    public string Id { get; }
    public string Name { get; }
    public string Place { get; }
    public string RawPlace { get; } = "";
    public string Owner { get; }
    public string RawOwner { get; } = "";
    public string RawPhone { get; } = "";
    public string HoldingNo { get; } = "";
    public string Visit { get; }
    public string TreatedText { get; }
    public int Total { get; }
    public int Milking { get; }
    public int Pregnant { get; }
    public int Pending { get; }
    public string Campaign { get; }
    public string RawCampaign { get; } = "";
    public decimal DailyMilk { get; }
    public IReadOnlyList<AnimalRow> Animals { get; }
    public IReadOnlyList<Birth> Births { get; }
    public IReadOnlyList<MilkBar> Milk { get; } = [];
    public string MilkAverage { get; } = "";

    public Farm(JsonElement f)
    {
        Id = f.Str("id");
        Name = f.Str("name");
        Place = f.Str("place", "Konum yok");
        Owner = f.Str("ownerName", "Sahip yok");
        Campaign = f.Str("campaign", "Kampanya");
        // The same keys are read twice, once with display defaults for the labels above and once
        // with empty defaults for these Raw values.
        RawPlace = f.Str("place", "");
        RawOwner = f.Str("ownerName", "");
        RawPhone = f.StrOrNull("phone") ?? "";
        RawCampaign = f.Str("campaign", "");
        HoldingNo = f.StrOrNull("holdingNo") ?? "";
        var visit = f.StrOrNull("nextVisit");
        // A null or empty nextVisit gives the "no planned visit" text.
        Visit = visit is { Length: > 0 } ? visit : "Planlı ziyaret yok";

        var animals = new List<AnimalRow>();
        animals.AddRange(f.List("animals").Select(a => new AnimalRow(a)));
        Animals = [.. animals];
        // The due count from the rows is the fallback for Pending when "pending" is absent, just
        // as the row count is the fallback for Total.
        var due = animals.Count(a => a.IsDue);

        Total = f.Int("total", Animals.Count);
        Milking = f.Int("milking", 0);
        Pregnant = f.Int("pregnant", 0);
        Pending = f.Int("pending", due);
        TreatedText = $"{f.Int("treated", 0)} hayvan tedavide";
        DailyMilk = f.Dec("dailyMilk");

        var births = new List<Birth>();
        births.AddRange(f.List("births").Select(b =>
        {
            var ear = b.Str("earTag", "");
            // Ear tags longer than four characters keep only their last four, so "TR123456" shows
            // as "3456", while shorter tags are kept whole.
            return new Birth(ear.Length > 4 ? ear[^4..] : b.Str("earTag", ""), b.Str("name", "İsimsiz"), b.Date("date"), b.Int("days", 0));
        }));
        Births = [.. births];

        var structure = new List<ShareBar>();
        // There is one bar per group, and its label is count and rounded percent. For example, 3
        // of 8 animals gives "3 · %38" and a width fraction of 0.375. Math.Max keeps the divisor
        // at least 1.
        structure.AddRange(Animals.GroupBy(a => a.Group)
            .Select(g => new ShareBar(g.Key, $"{g.Count()} · %{Percent(g.Count(), Animals.Count)}", (double)g.Count() / Math.Max(Animals.Count, 1), GroupTone(g.Key))));
        Structure = [.. structure];

        // Sorting highest first puts the maximum at index 0, and every bar length is scaled
        // against it.
        var lactating = Animals.Where(a => a.Milk != null).OrderByDescending(a => a.Milk).ToList();
        if (lactating.Count > 0)
        {
            var max = lactating[0].Milk!.Value;
            var bars = new List<MilkBar>();
            // Unnamed animals are labelled with "…" and their last four tag characters. Length is
            // the share of the maximum times 92 with a floor of 4: with a maximum of 20, 5 L gives
            // 23 and 0.5 L gives 4. Only the top row is flagged.
            bars.AddRange(lactating.Select((a, i) => new MilkBar(
                a.DisplayName == "İsimsiz" ? "…" + (a.Tag.Length > 4 ? a.Tag[^4..] : a.Tag) : a.DisplayName,
                a.Milk!.Value.ToString("0.#", Fmt.Tr),
                Math.Max(4, (double)(a.Milk!.Value / max) * 92), i == 0)));
            Milk = [.. bars];
            // The average divides by the animals that have a milk value, not by all animals.
            MilkAverage = $"Hayvan başına ortalama {(lactating.Sum(a => a.Milk!.Value) / lactating.Count).ToString("0.#", Fmt.Tr)} L · {lactating.Count} hayvanın kaydı var";
        }

        // Each animal owns its own ticked state; when any of them changes the
        // list-level readouts change with it, so they are raised from here.
        foreach (var animal in Animals) animal.PropertyChanged += (_, _) => Changed();
    }

    /// <summary>
    /// Any group outside the four named ones falls back to Slate.
    /// </summary>
    public static Tone GroupTone(string group) => group switch
    {
        "Sağmal" => Tone.Teal,
        "Gebe" => Tone.Violet,
        "Düve" => Tone.Indigo,
        "Buzağı" => Tone.Amber,
        _ => Tone.Slate,
    };

    /// <summary>
    /// Returns 0 for an empty whole, and otherwise Math.Round's default rounding applies.
    /// </summary>
    private static int Percent(int part, int whole) => whole == 0 ? 0 : (int)Math.Round(part * 100d / whole);

    public override string ToString() => Name;

    /// <summary>
    /// Editing records and applying the campaign are gated by separate permissions.
    /// </summary>
    public bool CanEdit => Shell.Can("records.write");

    public bool NoBirths => Births.Count == 0;
    public bool NoAnimals => Animals.Count == 0;

    // Labels that read with the campaign's name.
    public string CampaignLower => Campaign.ToLower(Fmt.Tr);
    public string VaccineHeader => Campaign.ToUpper(Fmt.Tr);
    public string RecordLabel => $"{Campaign} Uygula";
    public string PickDueLabel => $"{Campaign} Bekleyenleri Seç";
    public bool AnyDue => Pending > 0;
    public bool CanApply => Shell.Can("clinical.write");

    /// <summary>
    /// A new array is built on every read, so the tiles reflect the current Campaign text.
    /// </summary>
    public IReadOnlyList<Total> Stats => new[]
    {
        new Total("Kayıtlı hayvan", Total.ToString("N0", Fmt.Tr), "\uE80F", Tone.Teal),
        new Total("Sağmal", $"{Milking}", "\uEB42", Tone.Indigo),
        new Total("Gebe", $"{Pregnant}", "\uEB51", Tone.Violet),
        new Total($"{Campaign} bekleyen", $"{Pending}", "\uE95E", Tone.Amber),
    };

    /// <summary>
    /// "Tümü" always comes first with the full count, followed by each distinct group in first-seen
    /// order with its own count.
    /// </summary>
    public IReadOnlyList<StockFilter> Groups
    {
        get
        {
            var all = new List<StockFilter> { new("Tümü", Animals.Count) };
            all.AddRange(Animals.Select(a => a.Group).Distinct().Select(g => new StockFilter(g, Animals.Count(a => a.Group == g))));
            return [.. all];
        }
    }

    /// <summary>
    /// Clamped so that a Pending larger than Total never gives a negative figure.
    /// </summary>
    private int Done => Math.Max(Total - Pending, 0);

    public string CampaignTitle => $"{Campaign} Kampanyası";
    /// <summary>
    /// With Total 40 and Pending 10, Done is 30 and the text reads "%75".
    /// </summary>
    public string CampaignPercent => $"%{Percent(Done, Total)}";
    public string CampaignSummary => Total == 0 ? "Kayıtlı hayvan yok" : $"{Total} hayvandan {Done} tanesi tamam";
    /// <summary>
    /// Counts animals whose AppliedOn equals Fmt.Today.
    /// </summary>
    private int AppliedToday => Animals.Count(a => a.AppliedOn == Fmt.Today);
    public string CampaignNote => Pending == 0 ? "Bekleyen uygulama yok"
        : AppliedToday > 0 ? $"{Pending} hayvan bekliyor · bugün {AppliedToday} uygulama" : $"{Pending} hayvan bekliyor";
    public Tone CampaignTone => Pending == 0 ? Tone.Emerald : Tone.Amber;
    /// <summary>
    /// The fill and rest star widths always add up to 1. With no animals, the whole bar is rest.
    /// </summary>
    public System.Windows.GridLength CampaignFill => new(Total == 0 ? 0 : (double)Done / Total, System.Windows.GridUnitType.Star);
    public System.Windows.GridLength CampaignRest => new(Total == 0 ? 1 : 1 - (double)Done / Total, System.Windows.GridUnitType.Star);

    public IReadOnlyList<ShareBar> Structure { get; }
    public string StructureNote => $"{Animals.Count} hayvan";

    public bool HasMilk => Milk.Count > 0;
    public string MilkTotal => DailyMilk.ToString("#,0.#", Fmt.Tr) + " L";
    public string MilkTag => "Günlük " + MilkTotal + " süt";

    public int PickedCount => Animals.Count(a => a.Picked);
    public int PickedDue => Animals.Count(a => a.Picked && a.IsDue);
    public IReadOnlyList<string> PickedTags => [.. Animals.Where(a => a.Picked).Select(a => a.Tag)];
    public bool AnyPicked => PickedCount > 0;
    public string PickedText => $"{PickedCount} hayvan seçildi";
    public string PickedDueText => $"{PickedDue} tanesi {CampaignLower} bekliyor";
    public string CountText(int shown) => $"{Animals.Count.ToString("N0", Fmt.Tr)} hayvandan {shown} tanesi gösteriliyor";

    /// <summary>
    /// Only the four picked readouts are raised here. PickedCount, PickedDue and PickedTags are
    /// recomputed whenever they are read.
    /// </summary>
    private void Changed()
    {
        Raise(nameof(PickedCount));
        Raise(nameof(AnyPicked));
        Raise(nameof(PickedText));
        Raise(nameof(PickedDueText));
    }

    /// <summary>Ticks every animal in this farm that is overdue for the campaign.</summary>
    public void PickDue()
    {
        // Non-due animals are also unticked, so the selection ends up exactly the due set. Each
        // animal's change runs Changed through the subscription made in the constructor.
        foreach (var animal in Animals) animal.Picked = animal.IsDue;
    }

    public void ClearPicked()
    {
        foreach (var animal in Animals) animal.Picked = false;
    }
}

/// <summary>The farms, as loaded from the API.</summary>
public sealed class FarmsData
{
    /// <summary>The farm chosen last time, so the screen does not start on the first one every visit.</summary>
    public static string? LastFarmId { get; set; }

    /// <summary>
    /// The response from "/farms" goes straight to the private constructor, which is the only way
    /// to create a FarmsData.
    /// </summary>
    public static async Task<FarmsData> LoadAsync() => new(await Api.GetAsync("/farms"));

    private FarmsData(System.Text.Json.JsonElement farms)
    {
        var list = new List<Farm>();
        // Each item becomes a Farm, and all parsing happens in its constructor.
        list.AddRange(farms.Items().Select(f => new Farm(f)));
        Farms = [.. list];
    }

    public IReadOnlyList<Farm> Farms { get; }

    /// <summary>
    /// Falls back to the first farm when LastFarmId is null or matches nothing, and gives null when
    /// there are no farms.
    /// </summary>
    public Farm? Initial => Farms.FirstOrDefault(f => f.Id == LastFarmId) ?? Farms.FirstOrDefault();

    /// <summary>
    /// This sums each farm's Total, which can come from the JSON "total" field rather than the
    /// number of rows.
    /// </summary>
    public string Subtitle => Farms.Count == 0 ? "Kayıtlı işletme yok" : $"{Farms.Count} işletme · {Farms.Sum(f => f.Total)} kayıtlı hayvan";
}
