/*
 * Turns JSON API responses into CSV exports and writes them as UTF-8 files with a byte-order mark.
 * It also defines the row models that settings screens bind to. PrepareAsync picks an export by
 * key: for vaccines, stock or farms it first fetches JSON through Api, while revenue reuses the
 * summary it is given. Each exporter builds a header row plus data rows as object arrays, Build
 * turns them into text through Cell, and Write saves the result. DayHours follows a cycle: Read
 * loads a stored "1|09:00|18:00" string, Normalize checks it, and Value serialises it back.
 */
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>Excel'de açılan, ayraçlı (CSV) ve UTF-8 (BOM'lu) dışa aktarmalar.</summary>
public static class ReportCsv
{
    /// <summary>
    /// Every cell is quoted and inner quotes are doubled, so semicolons, quotes or line breaks
    /// inside text stay within one cell. DateOnly, double and decimal are matched before
    /// IFormattable, which would otherwise catch them. Numbers use Turkish culture with at most two
    /// decimals, so 1234.5 becomes 1234,5 and 3.0 becomes 3.
    /// </summary>
    private static string Cell(object? value)
    {
        var raw = value switch
        {
            null => "",
            string s => s,
            DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            double n => n.ToString("0.##", Tr),
            decimal d => d.ToString("0.##", Tr),
            IFormattable f => f.ToString(null, Tr),
            _ => value.ToString() ?? "",
        };

        return "\"" + raw.Replace("\"", "\"\"") + "\"";
    }

    private static readonly System.Globalization.CultureInfo Tr =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Rows are joined with CRLF and cells with semicolons, so the decimal commas from Cell never
    /// split a cell. An empty row yields an empty line, and no newline follows the last row.
    /// </summary>
    public static string Build(IEnumerable<object?[]> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join(";", r.Select(Cell))));

    /// <summary>
    /// Passing true to UTF8Encoding writes a BOM, which marks the file as UTF-8 so Turkish letters
    /// and ₺ are read correctly.
    /// </summary>
    public static void Write(string path, string content) =>
        File.WriteAllText(path, content, new System.Text.UTF8Encoding(true));

    private static object? Number(JsonElement e, string name) => e.NumOrNull(name);

    /// <summary>
    /// Builds two tables in one file: per-period buckets followed by totals, then a blank line and
    /// the per-category breakdown. The count passed to CsvFile is the number of buckets, not the
    /// number of rows.
    /// </summary>
    public static CsvFile Revenue(JsonElement summary)
    {
        var rows = new List<object?[]> { new object?[] { "Dönem", "Ciro (₺)" } };
        rows.AddRange(summary.List("buckets").Select(s =>
            new object?[] { s.Str("label"), s.Num("amount") }));
        rows.Add(new object?[] { "Toplam", summary.Num("revenue") });
        rows.Add(new object?[] { "Tahsil edilen", summary.Num("collected") });
        rows.Add(new object?[] { "Bekleyen", summary.Num("due") });
        rows.Add(new object?[] { "Gider", summary.Num("expenses") });
        // An empty array becomes an empty line that separates the two tables.
        rows.Add([]);
        rows.Add(new object?[] { "Kategori", "Tutar (₺)", "Pay (%)" });
        rows.AddRange(summary.List("byService").Select(c =>
            new object?[] { c.Str("label"), c.Num("amount"), c.Num("pct") }));

        return new CsvFile(
            $"welvolia-gelir-{summary.Str("start")}_{summary.Str("end")}.csv",
            Build(rows), summary.List("buckets").Count());
    }

    public static CsvFile Vaccines(JsonElement due)
    {
        var rows = new List<object?[]>
        {
            new object?[] { "Hasta", "Tür", "Aşı", "Vade", "Kalan gün", "Sahip", "Telefon" },
        };
        // When the animal or owner object is absent, the ?. operators yield null, and Cell turns
        // null into an empty quoted cell.
        rows.AddRange(due.Items().Select(v => new object?[]
        {
            v.Obj("animal")?.Str("name"),
            v.Obj("animal")?.Str("species"),
            v.Str("vaccineName"),
            v.Date("dueOn"),
            v.IntOrNull("daysUntil"),
            v.Obj("owner")?.Str("name"),
            v.Obj("owner")?.Str("phone"),
        }));

        // The count excludes the header row, so an empty list reports zero.
        return new CsvFile(
            "welvolia-asi-takip-" + Fmt.Iso(Fmt.Today) + ".csv",
            Build(rows), rows.Count - 1);
    }

    public static CsvFile Stock(JsonElement inventory)
    {
        var rows = new List<object?[]>
        {
            new object?[] { "Ürün", "Kategori", "Miktar", "Birim", "Asgari", "Durum", "En yakın SKT" },
        };
        rows.AddRange(inventory.List("items").Select(p => new object?[]
        {
            p.Str("name"), p.Str("category"), Number(p, "quantity"), p.Str("unit"),
            Number(p, "minQuantity"), p.Str("level"), p.Date("expiresOn"),
        }));

        return new CsvFile(
            "welvolia-stok-" + Fmt.Iso(Fmt.Today) + ".csv",
            Build(rows), rows.Count - 1);
    }

    public static CsvFile Farms(JsonElement farms)
    {
        var rows = new List<object?[]>
        {
            new object?[]
            {
                "İşletme", "Yer", "Sahip", "Kampanya", "Küpe no", "Ad", "Irk",
                "Doğum tarihi", "Grup", "Sağlık", "Günlük süt (L)", "Kampanya bekliyor",
                "Uygulama tarihi",
            },
        };

        // Writes one row per animal, each prefixed by the four farm columns. A farm with no
        // animals still gets a single four-cell row. For example, a farm with three animals gives
        // three 13-cell rows, and an empty farm gives one 4-cell row.
        foreach (var farm in farms.Items())
        {
            var head = new object?[]
            {
                farm.Str("name"), farm.Str("place"), farm.Str("ownerName"), farm.Str("campaign"),
            };
            var animals = farm.List("animals").ToList();

            if (animals.Count == 0)
            {
                rows.Add(head);
            }

            rows.AddRange(animals.Select(a => head.Concat(new object?[]
            {
                a.Str("earTag"), a.Str("name"), a.Str("breed"), a.Date("birthDate"),
                a.Str("group"), a.Str("health"), Number(a, "milk"),
                a.Bool("due") ? "Evet" : "Hayır", a.Date("appliedOn"),
            }).ToArray()));
        }

        // Farm-only rows are included in this count along with animal rows.
        return new CsvFile(
            "welvolia-suru-listesi-" + Fmt.Iso(Fmt.Today) + ".csv",
            Build(rows), rows.Count - 1);
    }

    /// <summary>Sekmeye göre hazır dışa aktarma.</summary>
    public static async Task<CsvFile> PrepareAsync(string key, JsonElement summary) => key switch
    {
        "vaccines" => Vaccines(await Api.GetAsync("/vaccinations/due?days=60")),
        "stock" => Stock(await Api.GetAsync("/inventory/products")),
        "farms" => Farms(await Api.GetAsync("/farms")),
        _ => Revenue(summary),
    };
}

/// <summary>Ayarlar → çalışma saatlerinde bir satır — «9:00-18:00» yazılır.</summary>
public sealed class DayHours(int index, string day) : Observable
{
    private bool _open;
    private string _from = "";
    private string _to = "";

    public int Index { get; } = index;
    public string Day { get; } = day;
    /// <summary>
    /// Settings key for this row; index 2 gives "hours.2".
    /// </summary>
    public string Key => $"hours.{Index}";

    public bool Open
    {
        get => _open;
        set => Set(ref _open, value);
    }

    public string From
    {
        get => _from;
        // Null is stored as "", so Trim and Parse never receive null.
        set => Set(ref _from, value ?? "");
    }

    public string To
    {
        get => _to;
        set => Set(ref _to, value ?? "");
    }

    /// <summary>Kaydedilecek sade biçim: «açık|09:00|18:00».</summary>
    public string Value => $"{(_open ? "1" : "0")}|{_from.Trim()}|{_to.Trim()}";

    /// <summary>
    /// Anything other than "1" in the first part means closed, and missing parts become empty. For
    /// example, "1|9:00" gives Open, From "9:00" and To "". The setters are used so that change
    /// notifications are raised.
    /// </summary>
    public void Read(string value)
    {
        var parts = value.Split('|');
        Open = parts[0] == "1";
        From = parts.Length > 1 ? parts[1] : "";
        To = parts.Length > 2 ? parts[2] : "";
    }

    /// <summary>
    /// Accepts 24-hour times with one or two hour digits, such as "9:00" or "09:00". Anything else,
    /// including an empty string, returns null.
    /// </summary>
    private static TimeOnly? Parse(string text) =>
        TimeOnly.TryParseExact(text.Trim(), new[] { "HH:mm", "H:mm" },
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var t)
            ? t
            : null;

    /// <summary>Saatleri denetler ve sade HH:mm biçimine getirir; sorun yoksa null döner.</summary>
    public string? Normalize()
    {
        var from = Parse(_from);
        var to = Parse(_to);

        // A closed day with blank or invalid times passes without error and is left unchanged.
        if (from is null || to is null)
        {
            return _open ? $"{Day} için saatleri 08:00 biçiminde yazın." : null;
        }

        // The ordering check applies only to open days, so a closed day with reversed times also
        // passes.
        if (_open && from >= to)
        {
            return $"{Day} için kapanış saati açılıştan sonra olmalı.";
        }

        // Rewrites valid times to two-digit form, so "9:00" becomes "09:00", before Value is
        // saved.
        From = from.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        To = to.Value.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return null;
    }
}

/// <summary>Bildirimler → E-posta — gerçek davranışa bağlı olanlar kartındaki switch'ler.</summary>
public sealed class NotifySetting(string key, string label, string note) : Observable
{
    private bool _on;

    public string Key { get; } = key;
    public string Label { get; } = label;
    public string Note { get; } = note;

    public bool On
    {
        get => _on;
        set => Set(ref _on, value);
    }
}

/// <summary>Kullanıcılar ve yetkiler sekmesindeki kart.</summary>
public sealed record UserRow(
    string Id, string Name, string Initials, string Email,
    string Role, Tone Tone, string Detail, bool Active, bool IsSelf)
{
    /// <summary>
    /// Inactive users are shown dimmed at 0.45 opacity.
    /// </summary>
    public double Opacity => Active ? 1.0 : 0.45;
}

/// <summary>Denetim günlüğü listesindeki satır.</summary>
public sealed record AuditRow(string When, string Title, string Summary, string User);

/// <summary>Veri ve yedekleme'deki etiket → değer çifti — dağıtımın bilgi satırları.</summary>
public sealed record InfoRow(string Label, string Value);
