/*
 * Loads the embedded JSON catalog resources into drug and disease lists when the service is
 * constructed, and then serves lookups from them. The constructor first reads every matching
 * resource into a flat list of rows. Drugs are built first, so each drug's name and synonyms fill
 * a folded-key lookup. Diseases are built second, and the drug names in their treatments are
 * resolved through FindDrug against that lookup. Both lists are sorted by name under Turkish
 * culture and indexed by id. Fold normalizes keys on both sides of every match, so all matching
 * follows its rules.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WELVOLIA.Api;

/// <summary>
/// Servera paketlenmiş (gömülü) ilaç + hastalık kataloğu.
///
/// Gömülü ".Catalog." JSON kaynaklarından ilaçları (dozlarıyla) ve hastalıkları
/// (tedavileriyle) yükler; tedavi satırlarındaki ilaçları katalogdaki ilaçlara bağlar.
/// </summary>
public sealed class CatalogService
{
    public IReadOnlyList<Drug> Drugs { get; }
    public IReadOnlyList<Disease> Diseases { get; }
    /// <summary>
    /// Each distinct symptom string across diseases, most frequent first; GroupBy is exact, so case
    /// or spelling variants count separately, and ties keep first-seen order.
    /// </summary>
    public IReadOnlyList<string> Symptoms { get; }
    /// <summary>Kaynak kümesinin kimliği — istemci yenilemeyi buna göre geçirir.</summary>
    public string Version { get; }

    // Normalize ad / eş anlamlı → ilaç eşleme panosu.
    private readonly Dictionary<string, Drug> _drugByKey = new();
    /// <summary>
    /// Built from the sorted list; Unique guarantees distinct ids, so ToDictionary cannot hit a
    /// duplicate key.
    /// </summary>
    private readonly Dictionary<string, Drug> _drugById;
    private readonly Dictionary<string, Disease> _diseaseById;

    public CatalogService(ILogger<CatalogService> log)
    {
        var drugs = new List<Drug>();
        var diseases = new List<Disease>();
        // Each row keeps its resource name so the later passes can split drugs from diseases by
        // name, and elements are cloned because each JsonDocument is disposed after its file is
        // read.
        var rows = new List<(string Res, JsonElement E)>();

        var asm = Assembly.GetExecutingAssembly();
        foreach (var res in asm.GetManifestResourceNames()
                     .Where(n => n.Contains(".Catalog.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(n => n, StringComparer.Ordinal))   // deterministik yükleme → kararlı kimlikler
        {
            try
            {
                using var s = asm.GetManifestResourceStream(res)!;
                using var doc = JsonDocument.Parse(s, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // A file whose root is not an array is skipped without a log entry.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) continue;
                foreach (var e in doc.RootElement.EnumerateArray()) rows.Add((res, e.Clone()));
            }
            catch (JsonException ex)
            {
                // Only parse errors are caught; the failed file contributes no rows and loading
                // continues with the next resource.
                log.LogError("Katalog dosyası okunamadı: {File}: {Message}", res, ex.Message);
            }
        }

        // One set is shared by drug and disease ids, but the "i-" and "h-" prefixes keep the two
        // kinds apart, so suffixes only arise within a kind.
        var used = new HashSet<string>();

        // ── İlaçlar ──
        foreach (var (res, el) in rows)
        {
            // The resource name decides the kind; a row whose resource name lacks ".drugs" is
            // ignored here.
            if (!res.Contains(".drugs", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Str(el, "name");
            if (name.Length == 0) continue;

            // Two drugs named "Enrofloksasin" get "i-enrofloksasin" and "i-enrofloksasin-2", with
            // the order set by the sorted resource names.
            var id = Unique("i-" + Slug(name), used);
            // Dose entries with an empty dose text are dropped, and a missing or non-array "doses"
            // gives an empty array.
            var doses = el.TryGetProperty("doses", out var dEls) && dEls.ValueKind == JsonValueKind.Array
                ? dEls.EnumerateArray().Select(d => new Dose(
                        Str(d, "species"), Str(d, "dose"), Str(d, "route"),
                        Str(d, "frequency"), Str(d, "duration"), Str(d, "note")))
                      .Where(d => d.Dose_.Length > 0).ToArray()
                : Array.Empty<Dose>();

            // The unit falls back to "adet" when it is missing or blank.
            var drug = new Drug(id, name, Arr(el, "synonyms"), Str(el, "class"), Str(el, "group"),
                Arr(el, "forms"), (Str(el, "unit") is { Length: > 0 } u ? u : "adet"), doses,
                Str(el, "warnings"), Str(el, "foodAnimal"));
            drugs.Add(drug);

            // Eşleme panosu: ad + her eş anlamlı.
            foreach (var key in drug.Synonyms.Append(drug.Name).Select(Fold).Where(k => k.Length > 2))
                _drugByKey.TryAdd(key, drug);
        }

        // ── Hastalıklar ──
        foreach (var (res, el) in rows)
        {
            // This pass runs after the drug pass, so FindDrug sees the complete lookup.
            if (!res.Contains(".diseases", StringComparison.OrdinalIgnoreCase)) continue;
            var name = Str(el, "name");
            if (name.Length == 0) continue;

            var treatments = el.TryGetProperty("treatments", out var tEls) && tEls.ValueKind == JsonValueKind.Array
                ? tEls.EnumerateArray().Select(t => new Treatment(
                        Str(t, "title"), Str(t, "detail"),
                        t.TryGetProperty("drugs", out var dEls) && dEls.ValueKind == JsonValueKind.Array
                            ? dEls.EnumerateArray().Select(d =>
                              {
                                  var dn = Str(d, "drug");
                                  // Tedavi satırındaki ilacı katalogdaki kayda bağla;
                                  // eşleşirse kaydın kimliği taşınır.
                                  var cat = FindDrug(dn);
                                  // DrugId stays null when no catalog drug matches; those entries
                                  // are what the load log counts as unlinked.
                                  return new TreatmentDrug(dn, cat?.Id,
                                      Str(d, "dose"), Str(d, "route"), Str(d, "frequency"), Str(d, "duration"));
                              }).Where(d => d.Drug.Length > 0).ToArray()
                            : Array.Empty<TreatmentDrug>()))
                      .Where(t => t.Title.Length > 0).ToArray()
                : Array.Empty<Treatment>();

            diseases.Add(new Disease(Unique("h-" + Slug(name), used), name,
                Arr(el, "synonyms"), Arr(el, "species"), Str(el, "system"), Arr(el, "symptoms"),
                Str(el, "summary"), treatments, Bool(el, "zoonotic"), Bool(el, "notifiable")));
        }

        Drugs = drugs.OrderBy(d => d.Name, StringComparer.Create(new CultureInfo("tr-TR"), ignoreCase: true)).ToList();
        Diseases = diseases.OrderBy(d => d.Name, StringComparer.Create(new CultureInfo("tr-TR"), ignoreCase: true)).ToList();
        Symptoms = Diseases.SelectMany(d => d.Symptoms).GroupBy(s => s).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
        _drugById = Drugs.ToDictionary(d => d.Id);
        _diseaseById = Diseases.ToDictionary(d => d.Id);
        // The version changes only with the drug count, the disease count or the assembly version;
        // edits that keep the counts give the same string.
        Version = Drugs.Count + "-" + Diseases.Count + "-" + asm.GetName().Version;

        var unlinked = diseases.SelectMany(d => d.Treatments).SelectMany(t => t.Drugs).Count(d => d.DrugId == null);
        log.LogInformation(
            "Katalog yüklendi: {Diseases} hastalık, {Drugs} ilaç ({Unlinked} tedavi ilacı katalogda eşleşmedi).",
            Diseases.Count, Drugs.Count, unlinked);
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public Drug? Drug_(string id) => _drugById.GetValueOrDefault(id);
    public Disease? Disease_(string id) => _diseaseById.GetValueOrDefault(id);

    /// <summary>Bir ilaç adını bul. Her ad çeşitlemesi için önce normalize tam eşleşme,
    /// sonra boşluktan bağımsız (bitişik / boşluklu) eşleşme; hiçbiri yoksa <c>null</c>.</summary>
    public Drug? FindDrug(string name)
    {
        // Variants are tried in order, so a match on the name as written wins over a match on its
        // stripped or "+" forms.
        foreach (var variant in Variants(name))
        {
            var key = Fold(variant);
            // This mirrors the three-character minimum used when the keys were stored.
            if (key.Length < 3) continue;
            if (_drugByKey.TryGetValue(key, out var d)) return d;
            // Bitişik / boşluksuz yazım ("Biodamox" = "Bio Damox").
            var compact = key.Replace(" ", "");
            // A linear scan over all keys, returning the first whose key without spaces equals the
            // compact form.
            var alt = _drugByKey.FirstOrDefault(p => p.Key.Replace(" ", "") == compact).Value;
            if (alt is not null) return alt;
        }
        return null;
    }

    /// <summary>Adın olası çeşitlemeleri — ÖZGÜN HALİ HER ZAMAN İLK. Ardından parantez
    /// içleri ve "% 50" / "50%" gibi yüzde ekleri atılmış hali (farklıysa), son olarak
    /// "+" içermeyen adlarda tirelerin " + " ile değiştirildiği birleşik ad biçimi.</summary>
    private static IEnumerable<string> Variants(string name)
    {
        yield return name;
        // For "Enrofloksasin %10 (oral)", the parenthesis and then the percentage become spaces,
        // and trimming leaves "Enrofloksasin".
        var bare = Regex.Replace(name, @"\([^)]*\)", " ");
        bare = Regex.Replace(bare, @"%\s*\d+(?:[.,]\d+)?|\d+(?:[.,]\d+)?\s*%", " ").Trim();
        // The comparison is against the trimmed original, so a name that differs only in
        // surrounding whitespace is not yielded a second time.
        if (bare != name.Trim()) yield return bare;
        // Tireyle yazılmış birleşik ad → "X + Y" biçimi; zaten "+" içeren adlara dokunulmaz.
        if (bare.Contains('-') && !bare.Contains('+'))
            yield return bare.Replace("-", " + ");
    }

    /// <summary>Aksan duyarsız, harf/rakam-dışı → tek boşluk. Türkçe İ/ı/Ş/ş/Ğ/ğ ve
    /// Ü/Ö/Ç/Â/Î/Û harfleri düz Latin karşılıklarına açılır.</summary>
    public static string Fold(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text.Trim())
        {
            // Turkish letters are mapped explicitly so results do not depend on culture; "İŞ-Ğüç"
            // folds to "is gguc".
            char lo = ch switch { 'I' or 'İ' or 'ı' => 'i', 'Ş' or 'ş' => 's', 'Ğ' or 'ğ' => 'g',
                'Ü' or 'ü' => 'u', 'Ö' or 'ö' => 'o', 'Ç' or 'ç' => 'c', 'Â' or 'â' => 'a',
                'Î' or 'î' => 'i', 'Û' or 'û' => 'u', _ => char.ToLowerInvariant(ch) };
            // Any run of non-letter, non-digit characters becomes a single space, and leading ones
            // are dropped because nothing has been appended yet.
            if (char.IsLetterOrDigit(lo)) sb.Append(lo);
            else if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Slugs are cut to 60 characters, and the cut can fall inside a word.
    /// </summary>
    private static string Slug(string name) => Fold(name).Replace(' ', '-') is { Length: > 60 } s
        ? s[..60] : Fold(name).Replace(' ', '-');

    private static string Unique(string id, HashSet<string> used)
    {
        var candidate = id;
        // The first free candidate wins: "h-kuduz", then "h-kuduz-2", "h-kuduz-3", and so on.
        for (var i = 2; !used.Add(candidate); i++) candidate = $"{id}-{i}";
        return candidate;
    }

    /// <summary>
    /// Gives "" for a non-object element, a missing property or a non-string value, and trims
    /// everything else.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim()
            : "";

    /// <summary>
    /// Only a JSON true literal counts; the string "true" or the number 1 reads as false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Keeps only non-empty trimmed strings and removes exact duplicates, returning an empty array
    /// for a missing or non-array property.
    /// </summary>
    private static string[] Arr(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).Distinct().ToArray();
    }

    // ---- Kayıt tipleri ----
    public sealed record Dose(string Species, string Dose_, string Route, string Frequency, string Duration, string Note);
    public sealed record Drug(string Id, string Name, string[] Synonyms, string Class, string Group,
        string[] Forms, string Unit, Dose[] Doses, string Warnings, string FoodAnimal);

    /// <summary>Bir tedavi satırındaki tek ilaç; katalogda eşleşirse <c>DrugId</c> doludur.</summary>
    public sealed record TreatmentDrug(string Drug, string? DrugId, string Dose, string Route, string Frequency, string Duration);

    public sealed record Treatment(string Title, string Detail, TreatmentDrug[] Drugs);

    public sealed record Disease(string Id, string Name, string[] Synonyms, string[] Species, string System,
        string[] Symptoms, string Summary, Treatment[] Treatments, bool Zoonotic, bool Notifiable);
}
