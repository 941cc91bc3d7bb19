/*
 * Small immutable records that feed chart and list views. Their computed properties turn raw
 * numbers into layout sizes, labels and tones.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brush = System.Windows.Media.Brush;

namespace WELVOLIA.Desktop;

/// <summary>
/// One bar of a share chart: a name, its printed value and its share of the whole.
/// </summary>
public sealed record ShareBar(string Name, string ValueText, double Share, Tone Tone)
{
    /// <summary>
    /// Share is clamped to 0..1 and split into two star widths. For example, 0.3 gives 0.3* filled
    /// and 0.7* rest, and 1.4 fills the whole bar.
    /// </summary>
    public GridLength Fill => new(Math.Clamp(Share, 0, 1), GridUnitType.Star);
    public GridLength Rest => new(1 - Math.Clamp(Share, 0, 1), GridUnitType.Star);
}

public sealed record Birth(string TagEnd, string Name, DateOnly? On, int Days)
{
    public string Initial   => Name.Length > 0 ? Name[..1] : "?";
    public string Detail    => "Küpe …" + TagEnd + " · " + Fmt.Day(On);
    /// <summary>
    /// 0 gives "Bugün", 3 gives "3 gün", and -2 gives "2 gün geçti".
    /// </summary>
    public string DaysText  => Days switch { 0 => "Bugün", > 0 => $"{Days} gün", _ => $"{-Days} gün geçti" };
    /// <summary>
    /// Past dates have negative Days, so they also count as 14 days or fewer and get Coral.
    /// </summary>
    public Tone   Tone      => Days <= 14 ? Tone.Coral : Tone.Violet;
}

public sealed record MilkBar(string Name, string Label, double Height, bool Top);
