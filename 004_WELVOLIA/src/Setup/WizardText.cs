using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaBrush = System.Windows.Media.Brush;

namespace WELVOLIA.Setup;

/// <summary>Sihirbaz sayfalarının ortak görünümü.</summary>
internal static class WizardText
{
    /// <summary>Madde dolgusu: metni sola girintili ve küçük puntolu yapar.</summary>
    public static TextBlock Indent(this TextBlock text)
    {
        // Only the left and top margins are kept; right and bottom become zero.
        text.Margin = new Thickness(26, text.Margin.Top, 0, 0);
        text.FontSize = 12.5;
        text.LineHeight = 18;
        return text;
    }
}
