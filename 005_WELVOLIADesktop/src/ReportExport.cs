/*
 * Describes one export target with a fixed key, name and CSV-prefixed detail text, plus a Busy
 * flag that drives the derived Idle and ButtonLabel properties.
 */
namespace WELVOLIA.Desktop;

// Report export target
public sealed class ReportExport : Observable
{
    private bool _busy;

    public ReportExport(string key, string name, string note)
    {
        Key = key;
        Name = name;
        Detail = $"CSV · {note}";
    }

    public string Key { get; }

    public string Name { get; }

    public string Detail { get; }

    public bool Busy
    {
        get => _busy;
        set
        {
            // Idle and ButtonLabel are raised only when Set reports that Busy actually changed.
            if (Set(ref _busy, value))
            {
                Raise(nameof(ButtonLabel));
                Raise(nameof(Idle));
            }
        }
    }

    public bool Idle => !_busy;

    public string ButtonLabel => _busy ? "Hazırlanıyor…" : "Dışa aktar";
}
