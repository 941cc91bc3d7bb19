/*
 * Immutable display row for an animal with an open exam. It derives an avatar path, an initial and
 * an action label from its fields.
 */
namespace WELVOLIA.Desktop;

public sealed record OpenExamRow(
    string AnimalId,
    string Name,
    string PhotoKey,
    Tone Tone,
    string Line,
    string Complaint,
    string Action)
{
    public string Avatar => Fmt.Photo(PhotoKey, avatar: true);

    /// <summary>
    /// An empty name gives "?".
    /// </summary>
    public string Initial => Name.Length > 0 ? Name[..1] : "?";

    public string ActionName => Name + ": " + Action;
}
