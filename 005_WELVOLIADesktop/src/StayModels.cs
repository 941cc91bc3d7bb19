namespace WELVOLIA.Desktop;

// Yatıştaki bir görevin saf modeli. "Yapıldı" ve "Planı iptal et" eylem adları buradan üretilir.
public sealed record StayTask(string Id, string Title, string Clock, string Day, string State, Tone StateTone, string Sub, bool Done, bool Writable, string Product = "")
{
    /// <summary>
    /// An empty Product means the task uses no product; a null Product would throw here rather than
    /// count as none.
    /// </summary>
    public bool HasProduct => Product.Length > 0;
    public bool HasSub => Sub.Length > 0;
    public bool CanDo => Writable && !Done;                      // yapılmış ya da yazılamaz görevde işlem yok
    public string Tip => Sub.Length > 0 ? Title + "\n" + Sub : Title;
    /// <summary>
    /// Example: "Pansuman" at "12:00" on "Pzt" gives "Pansuman (Pzt 12:00): Yapıldı".
    /// </summary>
    public string DoneName => Title + " (" + Day + " " + Clock + "): Yapıldı";
    public string CancelName => Title + " (" + Day + " " + Clock + "): planı iptal et";
}

// Bir hastanın yatış günü kaydı: vitaller, iştah ve yanındaki not.
public sealed record StayNote(string Clock, string Day, string Temperature, string Pulse, string Respiration, string Weight,
                              string Appetite, Tone AppetiteTone, string Note, string By)
{
    public bool HasNote => Note.Length > 0;
    /// <summary>
    /// "—" is the placeholder for an unrecorded appetite, so any other text, even empty, counts as
    /// having one.
    /// </summary>
    public bool HasAppetite => Appetite != "—";
    public bool NoAppetite => !HasAppetite;
}

// Bir işlemde kullanılan ürün/sarf satırı.
public sealed record UsedProduct(string Name, string Detail, decimal Total);
