namespace WELVOLIA.Desktop;

public sealed partial class AppointmentsData : Observable
{
}
