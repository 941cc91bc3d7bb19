using System.Windows;
using System.Windows.Media;

namespace WELVOLIA.Desktop;

/// <summary>
/// Görünümün bağlandığı aktarım nesneleri.
/// </summary>
public sealed record CalendarColumn(string Title, string Sub, string Initials, Brush Accent, IReadOnlyList<Appointment> Items);
/// <summary>
/// HasDot lets a filter hide its colour dot regardless of the Dot brush.
/// </summary>
public sealed record TypeFilter(string Label, int Count, Brush Dot, bool HasDot);

/// <summary>Saat çizelgesindeki bir saat etiketi ve konumu.</summary>
public sealed record HourMark(string Text, Thickness Offset);

/// <summary>Küçük takvimdeki bir gün hücresi.</summary>
public sealed record DayCell(string Text, DateOnly Date, bool Out, bool Selected, bool Today, bool Busy)
{
    /// <summary>
    /// Ekran okuyucu yalnızca gün numarasını değil, tam tarihi okusun diye.
    /// </summary>
    public string AccessibleName => Date.ToString("d MMMM yyyy", Fmt.Tr);
}
