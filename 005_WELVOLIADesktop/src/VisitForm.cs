using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELVOLIA.Desktop
{
    /// <summary>Tek bir ölçümün girişi; değer normal aralıkla karşılaştırılır.</summary>
    public sealed class VitalInput : Observable
    {
        private double? _low, _high;
        private bool _whole;
        private string _text = "";

        public VitalInput(string label, string unit, string glyph, double? low = null, double? high = null,
            bool integer = false, string? lastValue = null)
        {
            Label = label;
            Unit = unit;
            Glyph = glyph;
            _low = low;
            _high = high;
            _whole = integer;
            HasRange = low is not null && high is not null;
            // The weight shows its previous record; the others their normal range.
            Footnote = lastValue ?? (HasRange ? $"Normal: {low!.Value.ToString("0.#", Fmt.Tr)}–{high!.Value.ToString("0.#", Fmt.Tr)} {unit}" : "");
        }

        public string Label { get; }
        public string Unit { get; }
        public string Glyph { get; }
        public bool HasRange { get; }

        public string Footnote { get; }
        public string Text
        {
            get => _text;
            set
            {
                // Null is stored as an empty string, so Value and State never see null text.
                if (!Set(ref _text, value ?? "")) return;
                Raise(nameof(State)); Raise(nameof(HasState)); Raise(nameof(Tone));
                Raise(nameof(Before)); Raise(nameof(After)); Raise("HasMarker");
            }
        }
        /// <summary>
        /// Both comma and dot are accepted as decimal separator, and infinities or NaN count as
        /// unreadable. Whole-number inputs are rounded, e.g. 38.6 becomes 39.
        /// </summary>
        public double? Value => double.TryParse(_text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d)
            ? (_whole ? Math.Round(d) : d)
            : null;
        private bool Unreadable => _text.Trim().Length > 0 && Value is null;
        /// <summary>
        /// Without both bounds no Düşük/Yüksek/Normal state is given, but unreadable text still
        /// shows Sayı girin.
        /// </summary>
        public string State => Unreadable ? "Sayı girin" : _low is { } low && _high is { } high && Value is { } v
            ? (v < low ? "Düşük" : v > high ? "Yüksek" : "Normal")
            : "";

        public bool HasState => State.Length > 0;
        public Tone Tone => State switch { "" => Tone.Slate, "Normal" => Tone.Emerald, _ => Tone.Coral };

        /// <summary>
        /// The bar spans twice the normal range centred on it. For range 38–39 the bar runs
        /// 37.5–39.5, so 38 sits at 0.25 and values beyond either end are clamped to 0 or 1.
        /// </summary>
        private double Position => _low is { } low && _high is { } high && Value is { } v
            ? Math.Clamp((v - (low - (high - low) / 2)) / ((high - low) * 2), 0, 1)
            : 0.5;
        public GridLength Before => new(Position, GridUnitType.Star);
        public GridLength After => new(1 - Position, GridUnitType.Star);
    }

    /// <summary>Muayenede tek bir sistemin bulgusu ve notu.</summary>
    public sealed class SystemCheck : Observable
    {
        /// <summary>Dondurulmuş fırçalar tüm kartlarca paylaşılır.</summary>
        private static readonly Brush NeutralBack = Hex("#F7F9FC"), NeutralLine = Hex("#EEF2F5");
        private static readonly Brush OkBack = Hex("#F1FBF6"), OkLine = Hex("#CFEEDD");
        private static readonly Brush BadBack = Hex("#FFF5F4"), BadLine = Hex("#F6CFCB");

        private static Brush Hex(string hex)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            brush.Freeze();
            return brush;
        }

        private bool? _normal;
        private string _note = "";

        public SystemCheck(string name) => Name = name;

        public string Name { get; }
        /// <summary>Ekran okuyucu kartta hangi sistemin bulgusuyla karşılaştığını söylesin.</summary>
        public string NoteLabel => Name + " bulgusu";
        public string NormalLabel => Name + ": Normal";
        public string AbnormalLabel => Name + ": Anormal";
        public string Note { get => _note; set => Set(ref _note, value ?? ""); }

        /// <summary>Üç durum: Normal / Anormal / yanıtsız.</summary>
        public bool? Normal => _normal;

        /// <summary>Normal ya da Anormal seçildi.</summary>
        public bool Reviewed => _normal is not null;

        /// <summary>Seçili seçeneği kaldırmak bulguyu yanıtsız bırakır.</summary>
        public bool IsNormal { get => _normal == true; set => Change(value ? true : (_normal == true ? null : _normal)); }
        public bool IsAbnormal { get => _normal == false; set => Change(value ? false : (_normal == false ? null : _normal)); }

        public Brush Back => _normal is { } n ? n ? OkBack : BadBack : NeutralBack;
        public Brush Line => _normal is { } n ? n ? OkLine : BadLine : NeutralLine;

        /// <summary>Kayıtlı bulguyu yükler.</summary>
        public void Load(bool? normal, string note)
        {
            // Load writes the fields directly so that equal values still raise notifications for
            // freshly bound views.
            _note = note;
            Raise(nameof(Note));
            _normal = normal;
            RaiseState();
        }

        private void Change(bool? value)
        {
            if (_normal == value) return;
            _normal = value;
            RaiseState();
        }

        private void RaiseState()
        {
            Raise(nameof(IsNormal)); Raise(nameof(IsAbnormal));
            Raise("Reviewed");
            Raise(nameof(Back)); Raise(nameof(Line));
        }
    }

    /// <summary>Reçetedeki tek kalem: ürün, doz ve süre.</summary>
    public sealed class RxItem : Observable
    {
        private string _dose, _days;
        private string _warning;

        public RxItem(string productId, string name, string dose, string days, string group)
        {
            ProductId = productId;
            Name = name;
            // Blank or whitespace groups are stored as null.
            Group = string.IsNullOrWhiteSpace(group) ? null : group;
            _dose = dose;
            _days = days;
        }

        public string ProductId { get; }
        public string Name { get; }
        public string Group { get; }
        public string Dose { get => _dose; set => Set(ref _dose, value ?? ""); }
        public string Days { get => _days; set => Set(ref _days, value ?? ""); }
        public string DoseLabel => Name + " dozu";
        public string DaysLabel => Name + " süresi";
        public string RemoveLabel => Name + " kalemini çıkar";

        /// <summary>Bulunan etkileşim uyarısı.</summary>
        public string Warning { get => _warning; set { if (Set(ref _warning, value)) Raise(nameof(HasWarning)); } }
        public bool HasWarning => _warning is not null;
    }
}
