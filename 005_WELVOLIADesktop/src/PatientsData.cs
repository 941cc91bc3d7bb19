/*
 * Loads the patient list from the /animals endpoint, turning each item into a PatientRecord and
 * reading the owner count from the same response. The private constructor is reached only through
 * LoadAsync, so the subtitle and totals are computed once for the loaded list and never refreshed.
 * Matches applies one of the Filters labels to a single record. ToCsv exports records as a fully
 * quoted, semicolon-separated table.
 */
using System.Text;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Patient list context for the Patients page, loaded from `/animals`.
/// </summary>
public sealed class PatientsData
{
    /// <summary>
    /// CSV with every cell quoted. Semicolon separator keeps TR/DE
    /// numeric cells (decimal comma) in their own column.
    /// </summary>
    public static string ToCsv(IEnumerable<PatientRecord> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";",
            new[] { "Hasta", "Tür", "Irk", "Yaş", "Cinsiyet", "Kilo", "Sahip", "Telefon",
                    "Kimlik türü", "Kimlik no", "Son ziyaret", "Sıradaki aşı", "Durum", "Uyarı" }
            .Select(Csv)));
        foreach (var p in rows)
            sb.AppendLine(string.Join(";", new[]
            {
                p.Name, p.Species, p.Breed, p.Age, p.Sex, p.Weight, p.Owner, p.Phone,
                p.IdLabel, p.IdNo, p.LastVisit, p.Vaccine, p.Status, p.Alert
            }.Select(Csv)));
        return sb.ToString();
    }

    /// <summary>
    /// Doubles each embedded quote before wrapping the value in quotes, so a"b becomes "a""b", and
    /// a null becomes an empty quoted cell.
    /// </summary>
    static string Csv(string? value) => $"\"{(value ?? "").Replace("\"", "\"\"")}\"";

    public IReadOnlyList<string> Filters { get; } =
        new[] { "Tümü", "Kedi", "Köpek", "Büyükbaş", "Aşısı yaklaşan", "Tedavide" };

    PatientsData(IReadOnlyList<PatientRecord> all, int owners)
    {
        All = all;
        Subtitle = $"{all.Count} kayıtlı hasta · {owners} sahip";
        // Species counts compare against exact strings, so a record with any other species value
        // counts only toward the first total, which alone is formatted with Fmt.Tr group
        // separators.
        Totals = new[]
        {
            new Total("Tüm hastalar", all.Count.ToString("N0", Fmt.Tr), "\uE77B", Tone.Teal),
            new Total("Kedi",
                all.Count(p => p.Species == "Kedi").ToString(), "\uE734", Tone.Indigo),
            new Total("Köpek",
                all.Count(p => p.Species == "Köpek").ToString(), "\uE734", Tone.Emerald),
            new Total("Büyükbaş",
                all.Count(p => p.Species == "Büyükbaş").ToString(), "\uE9D2", Tone.Amber),
            new Total("Aşısı yaklaşan",
                all.Count(p => p.VaccineDue).ToString(), "\uE787", Tone.Coral),
        };
    }

    public static async Task<PatientsData> LoadAsync()
    {
        var patients = await Api.GetAsync("/animals");
        var all = new List<PatientRecord>();
        all.AddRange(patients.List("items").Select(PatientRecord.From));
        return new PatientsData(all, patients.Int("owners"));
    }

    public IReadOnlyList<PatientRecord> All { get; }
    public string Subtitle { get; }
    public IReadOnlyList<Total> Totals { get; }

    /// <summary>
    /// Any label other than Tümü and the two status filters is compared against Species, so an
    /// unknown label matches only records whose species equals it exactly.
    /// </summary>
    public static bool Matches(PatientRecord p, string filter) => filter switch
    {
        "Tümü" => true,
        "Aşısı yaklaşan" => p.VaccineDue,
        "Tedavide" => p.InCare,
        _ => p.Species == filter,
    };
}
