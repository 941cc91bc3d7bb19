/*
 * Immutable display row for a waiting-list entry. A null AnimalId marks the entry as unregistered,
 * and both flags are derived from it.
 */
namespace WELVOLIA.Desktop;

public sealed record WaitingRow(
    string Id,
    string? AnimalId,
    string Name,
    string PhotoKey,
    Tone Tone,
    string Start,
    string Line,
    string Status,
    Tone StatusTone,
    bool CanStart)
{
    public string Avatar => Fmt.Photo(PhotoKey, avatar: true);

    public string Initial => Name.Length > 0 ? Name[..1] : "?";

    /// <summary>
    /// These two flags are always opposites.
    /// </summary>
    public bool Registered => AnimalId != null;

    public bool Unregistered => AnimalId == null;

    public string ActionName => Name + ": Muayeneye Başla";
}
