/*
 * Formats values for display with Turkish culture rules and a fixed UTC+3 clock. It also maps
 * colour names and status labels to Tone values, and resolves photo keys to either a PhotoCache
 * path or a bundled pack URI. Apart from the cached culture and the photo key set, all members are
 * stateless.
 */
using System.Globalization;

namespace WELVOLIA.Desktop;

/// Türkçe biçimler ve Türkiye saati.
public static class Fmt
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// Türkiye saati (UTC+3); sunucu damgaları UTC.
    public static readonly TimeSpan Istanbul = TimeSpan.FromHours(3);
    /// <summary>
    /// Adds a fixed three hours to UTC instead of applying time-zone rules, so both values follow a
    /// UTC+3 wall clock.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow + Istanbul);
    public static DateTime Now => DateTime.UtcNow + Istanbul;

    /// <summary>
    /// Rounds to whole lira with Math.Round's default to-even rule, then groups digits with Turkish
    /// separators: 1234.5 gives ₺1.234 and 1235.5 gives ₺1.236.
    /// </summary>
    public static string Lira(decimal amount) => "₺" + Math.Round(amount).ToString("N0", Tr);
    public static string Lira(double amount) => Lira((decimal)amount);

    /// <summary>
    /// The default format keeps at most two decimals with a comma separator: 2.5 gives "2,5" and
    /// 3.0 gives "3".
    /// </summary>
    public static string Number(double value, string format = "0.##") =>
        value.ToString(format, Tr);

    public static string Kg(double? value) => value is { } v ? Number(v) + " kg" : "—";

    public static string Day(DateOnly? date) => date?.ToString("dd MMM yyyy", Tr) ?? "—";
    public static string Day(DateTime? time) => time?.ToString("dd MMM yyyy", Tr) ?? "—";
    public static string Iso(DateOnly date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string Relative(DateTime? time)
    {
        if (time is not { } t) return "—";
        // Compares calendar days only; t is expected in Turkey time, as JsonExtensions.Time
        // produces it. Future times give negative days and fall through to the full date.
        var days = Today.DayNumber - DateOnly.FromDateTime(t).DayNumber;
        return days == 0 ? "Bugün" : days == 1 ? "Dün" : t.ToString("dd MMM yyyy", Tr);
    }

    public static string Age(DateOnly? birth)
    {
        if (birth is not { } b) return "Yaş bilinmiyor";
        // Counts whole months, subtracting one when the current month's day has not yet reached
        // the birth day. Example: born on the 20th, today the 10th, five calendar months later
        // gives 4. Likewise 30 months shows "2 yaş" through integer division.
        var months = (Today.Year - b.Year) * 12 + Today.Month - b.Month - (Today.Day < b.Day ? 1 : 0);
        return months < 1 ? "1 aydan küçük" : months < 24 ? $"{months} ay" : $"{months / 12} yaş";
    }

    /// <summary>
    /// Negative days are overdue. From 60 days on, months are days divided by 30 and rounded down,
    /// so 89 gives "2 ay".
    /// </summary>
    public static string Due(int days) =>
        days == 0 ? "bugün" : days < 0 ? $"Gecikti · {-days} gün" :
        days < 60 ? $"{days} gün" : $"{days / 30} ay";

    public static Tone ToneOf(string name) => name switch
    {
        "teal" => Tone.Teal,
        "indigo" => Tone.Indigo,
        "amber" => Tone.Amber,
        "emerald" => Tone.Emerald,
        "coral" => Tone.Coral,
        "violet" => Tone.Violet,
        _ => Tone.Slate
    };

    /// <summary>
    /// Any status not listed, including one with different spelling or case, maps to Slate.
    /// </summary>
    public static Tone StatusTone(string status) => status switch
    {
        "Sağlıklı" or "Tamamlandı" or "Ödendi" => Tone.Emerald,
        "Muayenede" => Tone.Teal,
        "Tedavide" or "Gelmedi" or "İptal" => Tone.Coral,
        "Bekliyor" or "Lab bekliyor" => Tone.Indigo,
        "Yeni kayıt" or "Kısmi ödendi" or "Onay bekliyor" => Tone.Amber,
        "Yatıyor" or "Gebe" => Tone.Violet,
        _ => Tone.Slate
    };

    /// <summary>
    /// Keys of photos bundled as application resources. Example: "luna" with avatar true gives the
    /// luna-avatar.jpg pack URI, while klinik, ciftlik and hero never get the -avatar suffix. Keys
    /// that are neither listed nor "file:" keys return null.
    /// </summary>
    static readonly HashSet<string> Photos = ["luna", "max", "pamuk", "tarcin", "zeytin", "klinik", "ciftlik", "hero"];

    /// file: ile başlayan anahtar sunucu fotoğrafıdır (PhotoCache).
    public static string? Photo(string? key, bool avatar = false) =>
        key is not null && key.StartsWith("file:", StringComparison.Ordinal) ? PhotoCache.Local(key) :
        key is not null && Photos.Contains(key)
            ? $"pack://application:,,,/Assets/Photos/{key}{(avatar && key is not ("klinik" or "ciftlik" or "hero") ? "-avatar" : "")}.jpg"
            : null;

    /// <summary>
    /// Takes the first letter of up to two words that start with a letter, upper-cased with Turkish
    /// rules so that i becomes İ; an empty name gives an empty string.
    /// </summary>
    public static string Initials(string name) => new(
        name
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0]))
            .Take(2)
            .Select(w => char.ToUpper(w[0], Tr))
            .ToArray()
    );
}
