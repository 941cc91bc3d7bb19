/*
 * Turns one JSON animal object into a read-only herd-list row. The constructor works out all
 * display text, tones and a lowercase search string up front, so bindings only read plain
 * properties. Only Picked can change, and it goes through the base class's Set so the view can be
 * told about selection changes.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace WELVOLIA.Desktop;

/// <summary>
/// One animal on the herd list, as loaded from the API.
/// </summary>
public sealed partial class AnimalRow : Observable
{
    public AnimalRow(JsonElement a)
    {
        Id        = a.Str("id");
        Version   = a.Long("version");
        RawName   = a.StrOrNull("name") ?? "";   // null leaves the box empty, not "null"
        BirthDate = a.Date("birthDate");
        CalvingOn = a.Date("calvingOn");
        Tag       = a.Str("earTag", "");
        // The name is read again so that DisplayName can fall back to a placeholder when it is
        // null or empty. SearchText also uses this raw value, and a null name adds nothing to it.
        string? name = a.StrOrNull("name");
        DisplayName = name is { Length: > 0 } ? name : "İsimsiz";
        Breed   = a.Str("breed", "—");
        Age     = Fmt.Age(a.Date("birthDate"));
        Group   = a.Str("group", "Diğer");
        Health  = a.Str("health", "Sağlıklı");
        decimal milk = a.Dec("milk");
        // Zero or negative milk is stored as null, so HasMilk is false and NoMilk is true.
        Milk    = milk > 0 ? milk : null;
        IsDue       = a.Bool("due");
        AppliedOn   = a.Date("appliedOn");
        // Tag, name and breed are lower-cased with the Fmt.Tr culture, giving filters a single
        // case to compare against.
        SearchText  = $"{Tag} {name} {Breed}".ToLower(Fmt.Tr);
    }

    public string Id        { get; }
    public long   Version   { get; }
    public string RawName   { get; }   // what the edit dialog shows — "" when unnamed
    public DateOnly? BirthDate { get; }
    public DateOnly? CalvingOn { get; }
    public string EditName => Tag + " düzenle";
    public string Tag         { get; }
    public string DisplayName { get; }
    public string Breed     { get; }
    public string Age       { get; }
    public string Group     { get; }
    public string Health    { get; }
    public decimal? Milk    { get; }
    public bool     HasMilk  => Milk is not null;
    public bool     NoMilk   => !HasMilk;
    /// <summary>
    /// For example, 12.34 gives "12.3 L". With no milk the text is just " L".
    /// </summary>
    public string MilkText  => (Milk?.ToString("0.#", Fmt.Tr) ?? "") + " L";
    public bool  IsDue      { get; }
    public DateOnly? AppliedOn { get; }
    public string SearchText { get; }
    public string PickName => Tag + " seç";

    public Tone GroupTone => Farm.GroupTone(Group);
    /// <summary>
    /// Any health value outside the three known ones falls back to Slate.
    /// </summary>
    public Tone HealthTone => Health switch
    {
        "Tedavide"  => Tone.Coral,
        "Gözlemde"  => Tone.Amber,
        "Sağlıklı"  => Tone.Emerald,
        _           => Tone.Slate
    };
    /// <summary>
    /// Due wins over any applied date. An applied date of today reads "Bugün yapıldı", and other
    /// dates show day and month. When the animal is not due and has no date, the text is "Tam".
    /// </summary>
    public string VaccineText => IsDue ? "Bekliyor"
        : AppliedOn is { } d ? (d == Fmt.Today ? "Bugün yapıldı" : "Yapıldı · " + d.ToString("dd MMM", Fmt.Tr))
        : "Tam";
    public Tone VaccineTone => IsDue ? Tone.Amber : Tone.Emerald;

    private bool _picked;
    public bool Picked { get => _picked; set => Set(ref _picked, value); }
}
