/*
 * Holds one navigation entry's display data. Glyph, Label, Key and Warn are fixed at construction,
 * while Badge and Active can change later and raise PropertyChanged so bound views refresh those
 * two values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Path = System.Windows.Shapes.Path;

namespace WELVOLIA.Desktop;

public sealed class NavItem : INotifyPropertyChanged
{
    private bool _active;
    private string? _badge;

    public NavItem(string glyph, string label, string? key = null, string? badge = null, bool warn = false)
    {
        Glyph = glyph;
        Label = label;
        Key = key;
        // Assigned to the field directly, so the constructor raises no PropertyChanged event.
        _badge = badge;
        Warn = warn;
    }

    public string Glyph { get; }
    public string Label { get; }
    public string? Key { get; }
    /// <summary>
    /// An equal value returns early, so setting the same badge again raises no event; Active below
    /// follows the same rule.
    /// </summary>
    public string? Badge { get => _badge; set { if (_badge == value) return; _badge = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Badge))); } }
    public bool Warn { get; }
    public bool Active { get => _active; set { if (_active == value) return; _active = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Active))); } }

    public event PropertyChangedEventHandler? PropertyChanged;
}
