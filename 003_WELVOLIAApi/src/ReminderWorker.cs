using Microsoft.EntityFrameworkCore;
using WELVOLIA.Infrastructure;

namespace WELVOLIA.Api;

/// Runs automatic message reminders for every club while the service is running.
public sealed partial class ReminderWorker : BackgroundService
{
    // Alanlar, kurucu ve ExecuteAsync: ReminderWorker.2.cs (aynı üyelerin daha dolu kopyası).
}
