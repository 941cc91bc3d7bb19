using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// Runs automatic message reminders for every clinic while the service is running.
public sealed partial class ReminderWorker : BackgroundService
{
    // Alanlar, kurucu ve ExecuteAsync: ReminderWorker.Members.cs.
}
