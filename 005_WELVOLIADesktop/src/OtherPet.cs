/*
 * Immutable pet record that derives an avatar from its photo key and falls back to "?" when the
 * name is empty.
 */
using System.Runtime.CompilerServices;

namespace WELVOLIA.Desktop;

public sealed record OtherPet(string Id, string Name, string PhotoKey, Tone Tone)
{
    public string Avatar => Fmt.Photo(PhotoKey, true);
    public string Initial => Name.Length > 0 ? Name[..1] : "?";
}
