/*
 * Turns one server JSON appointment into a read-only view object for the calendar. Missing or
 * invalid fields fall back to defaults. Text, layout and brush values are derived so the view can
 * bind to them directly. Vertical placement depends on DayStart and HourHeight, while the caller
 * sets Lane to choose the margins. Selected and Dimmed are the only state that changes, and their
 * setters notify every property that depends on them.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>
/// Takvimdeki bir randevu; sunucunun yanıtından kurulur.
/// Renkler, koordinatlar ve metinler hazır halde sunulur.
/// </summary>
public sealed class Appointment : INotifyPropertyChanged
{
    /// <summary>
    /// Pixels drawn per hour of schedule; used by Offset and BlockHeight.
    /// </summary>
    public const double HourHeight = 88;

    private static readonly Brush Navy = MakeNavy();

    private static Brush MakeNavy()
    {
        var brush = new SolidColorBrush(Color.FromRgb(16, 36, 58));
        // Freezing makes the shared static brush immutable, so every instance and thread can use
        // it.
        brush.Freeze();

        return brush;
    }

    public Appointment(JsonElement data)
    {
        Id = data.Str("id", "");
        Version = data.Long("version");
        // Resource index is clamped to the columns 0–2; for example, 5 becomes 2.
        Column = Math.Clamp(data.Int("resource", 0), 0, 2);
        // An unparsable time gives minute 0; "09:30" gives 570.
        StartMinute = ToMinutes(data.Str("start", ""));
        Date = data.Date("date") ?? Fmt.Today;
        Start = ToClock(StartMinute);
        // Duration is at least 5 minutes and defaults to 30.
        Minutes = Math.Max(5, data.Int("durationMinutes", 30));
        var pet = data.Str("displayName", ""); Pet = pet.Length > 0 ? pet : "Adsız";
        Type = data.Str("type", "Muayene");
        Reason = data.Str("reason", "");
        var owner = data.Str("ownerName", ""); Owner = owner.Length > 0 ? owner : "—";
        Status = data.Str("status", "Planlandı");
        // The notes line can hold an online-request label and free notes. A "+"-prefixed phone is
        // added only when a phone exists and no animal is linked. Empty parts are dropped, and the
        // result is null when nothing remains.
        string[] notes = [data.Str("source", "") == "Online" ? "Online randevu isteği" : "",
                          string.IsNullOrEmpty(data.StrOrNull("phone")) || data.StrOrNull("animalId") != null ? "" : "Telefon: +" + data.StrOrNull("phone"),
                          data.Str("notes", "")];
        var joined = string.Join(" · ", notes.Where(note => note.Length > 0));
        Notes = joined.Length > 0 ? joined : null;
        PatientId = data.StrOrNull("animalId");
        Avatar = Fmt.Photo(data.StrOrNull("photoKey"), avatar: true);
        Tone = ToneOf(Type);
        StatusTone = Fmt.StatusTone(Status);
    }

    public static int ToMinutes(string clock) => TimeOnly.TryParseExact(clock, ["HH:mm", "H:mm", "HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var time) ? time.Hour * 60 + time.Minute : 0;
    /// <summary>
    /// Wraps any minute into 0–1439, including negative values: 1500 gives "01:00" and -30 gives
    /// "23:30".
    /// </summary>
    public static string ToClock(int minute) { minute = (minute % 1440 + 1440) % 1440; return $"{minute / 60:00}:{minute % 60:00}"; }

    public string Id { get; }
    public long Version { get; }
    public int Column { get; }
    public DateOnly Date { get; }
    public string Start { get; }
    public int StartMinute { get; }
    public int Minutes { get; }
    public string Pet { get; }
    /// <summary>
    /// The constructor never leaves Pet empty, so the range always yields one character.
    /// </summary>
    public string? Initial => Pet[..1];
    public string What => Reason.Length > 0 ? Reason : "Geliş nedeni girilmedi";
    public string Type { get; }
    public string Reason { get; }
    public string Owner { get; }
    public string Status { get; }
    public string? Notes { get; }
    public string? Avatar { get; }
    public string? PatientId { get; }
    public Tone Tone { get; }
    public Tone StatusTone { get; }
    public int Lane { get; set; }
    public int EndMinute => StartMinute + Minutes;

    public string End => ToClock(EndMinute);
    public string TimeAndType => $"{Start}–{End} · {Type}";
    public string TimeRange => $"{Start} – {End} · {Minutes} dk";

    /// <summary>
    /// Lane 2 narrows the left margin and lane 1 the right; other lanes get 6 on both sides. The
    /// top is (570−480)/60×88+2 = 134 for a 09:30 start.
    /// </summary>
    public Thickness Offset => new(Lane == 2 ? 2 : 6, (StartMinute - DayStart) / 60.0 * HourHeight + 2, (double)(Lane == 1 ? 2 : 6), 0);
    /// <summary>
    /// Leaves a 4-pixel gap with an 18-pixel minimum: 30 minutes gives 40, and 10 minutes would
    /// give about 10.7, so it becomes 18.
    /// </summary>
    public double BlockHeight => Math.Max(18, Minutes / 60.0 * HourHeight - 4);
    public bool IsDone => Status == "Tamamlandı";
    public bool IsLive => Status == "Muayenede";
    public bool IsClosed => Status is "Tamamlandı" or "Gelmedi";
    public bool ShowWhat => Minutes >= 60 && Reason.Length > 0;
    public bool Compact => Minutes < 25;
    public string Title => Compact ? Start + " · " + Pet : Pet;
    public bool HasFile => PatientId != null;
    public bool HasNotes => Notes != null;
    public string AccessibleName => Start + " " + Pet;
    public string Tip => $"{Start}–{End} · {Pet} · {(Reason.Length > 0 ? Reason : Type)} · {Status}";

    public Brush Back => Selected ? this.Tone.Fill : this.Tone.Soft;
    public Brush Fore => Selected ? this.Tone.OnFill : Navy;
    public Brush SubFore => Selected ? this.Tone.OnFill : this.Tone.Ink;
    /// <summary>
    /// Dimming takes priority (0.18); closed appointments fade to 0.72 unless selected.
    /// </summary>
    public double Fade => this.Dimmed ? 0.18 : IsClosed && !Selected ? 0.72 : 1;

    public bool Selected
    {
        get => _selected;
        // Dependent brush and fade properties are raised too, so bound visuals refresh when
        // selection changes.
        set { if (_selected == value) return; _selected = value; Raise(nameof(Selected), nameof(Back), nameof(Fore), nameof(SubFore), nameof(Fade)); }
    }
    private bool _selected;

    public bool Dimmed
    {
        get => _dimmed;
        set { if (_dimmed == value) return; _dimmed = value; Raise(nameof(Dimmed), nameof(Fade)); }
    }

    private bool _dimmed;

    private void Raise(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// First visible minute of the day, 480 meaning 08:00; Offset measures from here.
    /// </summary>
    public int DayStart { get; set; } = 480;

    /// <summary>
    /// Unlisted types fall back to Slate.
    /// </summary>
    public static Tone ToneOf(string type) => type switch
    {
        "Muayene" => Tone.Teal,
        "Aşı" => Tone.Emerald,
        "Kontrol" => Tone.Indigo,
        "Operasyon" => Tone.Coral,
        "Saha" => Tone.Amber,
        "Laboratuvar" => Tone.Violet,
        _ => Tone.Slate,
    };
}
