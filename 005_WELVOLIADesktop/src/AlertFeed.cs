using System.IO;
using System.Text.Json;

namespace WELVOLIA.Desktop;

/// <summary>A care task whose time has come, or has passed.</summary>
public sealed record TaskAlert(
    string Id,
    string Title,
    string Clock,
    string StayId,
    string AnimalId,
    string Place,
    bool Overdue,
    int MinutesLate
)
{
    /// <summary>
    /// The state is part of the key, so a task that was announced as due is announced again once it
    /// turns late.
    /// </summary>
    public string Key => Id + ":" + (Overdue ? "late" : "due");

    /// <summary>
    /// Whole hours and the remaining minutes, for example 135 gives "2 sa 15 dk", and 45 gives "45
    /// dk".
    /// </summary>
    public string LateText => MinutesLate >= 60
        ? $"{MinutesLate / 60} sa {MinutesLate % 60} dk"
        : $"{MinutesLate} dk";

    public string StateText => Overdue ? LateText + " gecikti" : "zamanı geldi";

    /// <summary>A whole row in one line, for the tray menu.</summary>
    public string MenuText => $"{Clock}  {Place} — {Title} · {StateText}";
}

public sealed class AlertFeed
{
    /// <summary>
    /// Keys we have already announced this session. A task stays in the list until it
    /// is recorded, but it should only make a sound once.
    /// </summary>
    static readonly HashSet<string> Seen = new();

    private AlertFeed(JsonElement feed)
    {
        Items = feed.List("items")
            .Select(a =>
            {
                // The cage is trimmed, so a blank or whitespace-only cage leaves the place as the
                // animal name alone.
                var cage = a.Str("cage").Trim();
                var animal = a.Str("animalName");
                var due = a.Time("dueAtUtc");
                return new TaskAlert(
                    a.Str("id"),
                    a.Str("title"),
                    due?.ToString("HH:mm") ?? "—",
                    a.Str("stayId"),
                    a.Str("animalId"),
                    cage.Length > 0 ? animal + " (" + cage + ")" : animal,
                    a.Str("state") == "Gecikti",
                    a.Int("minutesLate"));
            })
            .ToList();

        // Counted once here, because Summary reads it on every call.
        Overdue = Items.Count(i => i.Overdue);

        var next = feed.Time("nextDueAtUtc");
        NextText = next is not null
            ? $"Sıradaki uygulama: {(next.Value.Date == Fmt.Now.Date ? "bugün" : next.Value.ToString("dd MMM", Fmt.Tr))} {next:HH:mm}"
            : "Planlanmış başka uygulama yok";

        // Fresh must be taken before Seen is replaced, or every item would already count as seen.
        Fresh = Items.Where(i => !Seen.Contains(i.Key)).ToList();
        // Seen is rebuilt from this poll only, so a task that drops out and later comes back is
        // announced again.
        Seen.Clear();
        foreach (var i in Items) Seen.Add(i.Key);
    }

    public static async Task<AlertFeed> LoadAsync()
        => new(await Api.GetAsync("/hospital/alerts"));

    /// <summary>Forget what has been announced.</summary>
    public static void Reset() => Seen.Clear();

    public IReadOnlyList<TaskAlert> Items { get; }

    /// <summary>Only the ones that appeared since the last poll.</summary>
    public IReadOnlyList<TaskAlert> Fresh { get; }

    public int Overdue { get; }

    /// <summary>When the next application is due.</summary>
    public string NextText { get; }

    public string Summary => Items.Count == 0
        ? "Saati gelen uygulama yok"
        : $"{Items.Count} uygulama bekliyor{(Overdue > 0 ? $" · {Overdue} gecikti" : "")}";

    /// <summary>
    /// What to say about the ones that appeared since the last poll; null when there are none.
    /// </summary>
    public string? Announcement => Fresh.Count switch
    {
        0 => null,
        1 => $"{Fresh[0].Place}: {Fresh[0].Title} — {Fresh[0].StateText}",
        _ => $"{Fresh.Count} uygulamanın zamanı geldi{(Fresh.Any(f => f.Overdue) ? " (geciken var)" : "")} · ilki {Fresh[0].Place}: {Fresh[0].Title}",
    };

    /// <summary>
    /// Whether alerts make a sound. Saved per computer; on unless switched off.
    /// </summary>
    public static bool Sound
    {
        get
        {
            // The file is read once per process, and later reads use the cached value.
            if (_sound is not null) return _sound.Value;
            // A missing file, or any content other than "kapali", leaves sound on.
            try { _sound = !File.Exists(SoundFile) || File.ReadAllText(SoundFile).Trim() != "kapali"; }
            catch (IOException) { _sound = true; }
            return _sound.Value;
        }
        set
        {
            // The cache is set before writing, so the choice holds for this session even if saving
            // fails.
            _sound = value;
            try
            {
                // The folder may not exist on first use, and WriteAllText does not create it.
                Directory.CreateDirectory(Path.GetDirectoryName(SoundFile)!);
                File.WriteAllText(SoundFile, value ? "acik" : "kapali");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    static bool? _sound;
    static readonly string SoundFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WELVOLIA", "uyari-sesi.txt");
}
