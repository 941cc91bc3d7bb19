
/*
 * Pairs an appointment with a note and exposes the appointment's display fields as pass-through
 * properties.
 */
namespace WELVOLIA.Desktop;

public sealed record QueueEntry(Appointment Source, string Note)
{
    /// <summary>
    /// These getters read Source on every access and copy nothing when the entry is created.
    /// </summary>
    public string Pet => Source.Pet;
    public string Initial => Source.Initial;
    public string Avatar => Source.Avatar;
    public Tone Tone => Source.Tone;
    public string Status => Source.Status;
    public Tone StatusTone => Source.StatusTone;
};
