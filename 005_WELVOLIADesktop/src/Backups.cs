/*
 * View model for the backup screen, built from the JSON returned by GET /backups. Every displayed
 * property is derived on demand from the single stored state element. Each action sends a request
 * and passes the server's reply to Apply. Apply swaps in the new state, raises change
 * notifications for the derived properties, and sets the result message and its tone.
 */
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace WELVOLIA.Desktop;

public sealed record BackupRow(
    string Name,
    string When,
    string Detail)
{
    public string DownloadName => $"{When} yedeğini indir";
}

public sealed class Backups : Observable
{
    private JsonElement _state;
    private string _result = "";
    private Tone _resultTone = Tone.Slate;

    /// <summary>
    /// The constructor is private, so instances come only from LoadAsync, which fetches the initial
    /// state first.
    /// </summary>
    private Backups(JsonElement state) => _state = state;

    public static async Task<Backups> LoadAsync() =>
        new(await Api.GetAsync("/backups"));

    // ---------------- state ------------------------------------------
    public bool Available => _state.Bool("available");

    public bool Unavailable => !Available;

    public string Reason => _state.Str("reason");

    public bool Enabled => _state.Bool("enabled");

    public string StateText => Available ? (Enabled ? "Otomatik açık" : "Otomatik kapalı") : "Kullanılamıyor";

    public Tone StateTone => Available && Enabled ? Tone.Emerald : Tone.Slate;

    /// <summary>
    /// This is false whenever backups are unavailable, even if the server sends "stale" as true.
    /// </summary>
    public bool Stale => Available && _state.Bool("stale");

    /// <summary>
    /// This reads Rows, so at most the six newest listed items are counted; "no backup yet" is
    /// shown only when that list is empty.
    /// </summary>
    public string StaleText =>
        (Rows.Count == 0 ? "Henüz hiç yedek alınmamış. " : "Son yedek 36 saatten eski. ")
        + (Enabled
            ? "Sunucu açık kaldığında otomatik yedek alınır; isterseniz şimdi alın."
            : "Otomatik yedek kapalı; açmanız ya da elle yedek almanız önerilir.");

    public string ToggleText => Enabled ? "Otomatiği Kapat" : "Otomatiği Aç";

    public IReadOnlyList<BackupRow> Rows
    {
        get
        {
            var rows = new List<BackupRow>();
            // Only the first six items become rows. A missing or unparsable creation time is shown
            // as "—".
            rows.AddRange(_state.List("items").Take(6).Select(f => new BackupRow(
                f.Str("name"),
                f.Time("createdAtUtc")?.ToString("dd MMM yyyy HH:mm", Fmt.Tr) ?? "—",
                $"{f.Str("kind")} · {SizeText(f.Num("size"))}")));
            return rows;
        }
    }

    /// <summary>
    /// Rows builds a new list on every read, so this and StaleText each rebuild it.
    /// </summary>
    public bool NoRows => Available && Rows.Count == 0;

    public IReadOnlyList<InfoRow> Info =>
    [
        new("Zaman", _state.Str("schedule")),
        new("Saklanan", $"Son {_state.Int("keep", 14)} yedek · toplam {_state.List("items").Count()} dosya, {SizeText(_state.Num("totalSize"))}"),
        new("Klasör", _state.Str("folder", "—")),
    ];

    public string Result
    {
        get => _result;
        private set { if (Set(ref _result, value)) Raise(nameof(HasResult)); }
    }

    public bool HasResult => _result.Length > 0;

    public Tone ResultTone
    {
        get => _resultTone;
        private set => Set(ref _resultTone, value);
    }

    /// <summary>
    /// 1 MiB and above is shown in MB. Anything smaller is rounded to whole KB with a floor of 1,
    /// so 0 bytes shows as "1 KB".
    /// </summary>
    private static string SizeText(double bytes) =>
        bytes >= 1024 * 1024
            ? Fmt.Number(bytes / 1024.0 / 1024.0, "0.#") + " MB"
            : Math.Max(1, Math.Round(bytes / 1024.0)).ToString("N0", Fmt.Tr) + " KB";

    private void Apply(JsonElement state, string result, Tone tone)
    {
        _state = state;
        // These names must match every property that reads _state. A property left out here would
        // keep showing the old value after an action.
        foreach (var name in new[] { nameof(Available), nameof(Unavailable), nameof(Reason), nameof(Enabled),
            nameof(StateText), nameof(StateTone), nameof(Stale), nameof(StaleText), nameof(ToggleText),
            nameof(Rows), nameof(NoRows), nameof(Info) })
        {
            Raise(name);
        }
        ResultTone = tone;
        Result = result;
    }

    // ---------------- actions ----------------------------------------
    public async Task BackupNowAsync()
    {
        var created = await Api.PostAsync("/backups", new { });
        var file = created.Obj("file") ?? default;
        Apply(
            created.Obj("state") ?? _state,
            "Yedek alındı: " + SizeText(file.Num("size")) + ". Güvenli bir yerde de saklamak için listeden indirin.",
            Tone.Emerald);
    }

    public async Task ToggleAsync()
    {
        // The new value is taken from the current state before the request, and the reply replaces
        // the whole state.
        var next = !Enabled;
        var updated = await Api.PutAsync("/backups/settings", new { enabled = next });
        Apply(
            updated,
            next ? "Otomatik günlük yedek açıldı." : "Otomatik günlük yedek kapatıldı.",
            next ? Tone.Emerald : Tone.Amber);
    }

    public bool KeepDialog()
    {
        // With no options from the server, the list falls back to a single choice of 14.
        var options = _state.List("keepOptions").Select(k => k.GetInt32()).ToList();
        if (options.Count == 0)
        {
            options.Add(14);
        }

        return FormDialog.Show("Saklanacak Yedek Sayısı",
            "Bu sayıdan eski yedekler, yeni yedek alındığında kendiliğinden silinir.",
            [new FormField("keep", "Saklanacak", FieldKind.Choice)
            {
                Options = options.Select(k => $"Son {k} yedek").ToList(),
                Value = $"Son {_state.Int("keep", 14)} yedek",
            }],
            async f =>
            {
                // The chosen label is mapped back to its number by position. For options [7, 14,
                // 30], "Son 14 yedek" gives index 1 and keep 14. A label that is not found gives
                // index -1, which is clamped to 0, so the first option is used.
                var keep = options[Math.Max(0, options.Select(k => $"Son {k} yedek").ToList().IndexOf(f["keep"]))];
                var updated = await Api.PutAsync("/backups/settings", new { keep });
                Apply(updated, "Saklama sayısı kaydedildi.", Tone.Emerald);
            },
            submitLabel: "Kaydet");
    }

    public async Task DownloadAsync(BackupRow row)
    {
        var dialog = new SaveFileDialog
        {
            FileName = row.Name,
            Filter = "Zip dosyası (*.zip)|*.zip",
            Title = "Yedeği kaydet",
        };
        // If the save dialog is cancelled, the method returns before any download, and Result is
        // left unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The backup name is escaped so it forms a single path segment.
        var bytes = await Api.GetBytesAsync("/backups/" + Uri.EscapeDataString(row.Name) + "/download");
        await File.WriteAllBytesAsync(dialog.FileName, bytes);
        ResultTone = Tone.Emerald;
        Result = "Yedek kaydedildi: " + dialog.FileName;
    }
}
