namespace WELVOLIA.Desktop;

public sealed partial class PatientFile : Observable
{
}
