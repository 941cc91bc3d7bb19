/*
 * Maps the clinic's domain types to EF Core, keeps each tenant's rows separate, and makes one save
 * also write rows derived from the changes. OnModelCreating uses reflection to give every
 * TenantEntity type a query filter, a concurrency token and a TenantId index; ICurrentUser
 * supplies the tenant, which is read when a query runs. SaveChangesAsync runs consent, cash and
 * TarbilTask tracking over the change tracker, in that order. It then stamps TenantId on added
 * rows and bumps Version on modified ones before committing. ConsentContext is set by callers for
 * the next save and is cleared by the consent step.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using WELVOLIA.Domain.Entities;
namespace WELVOLIA.Infrastructure;

/// <summary>Tenant başına filtre + SaaS (tenant) çapraz sorguları.</summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options, ICurrentUser current) : DbContext(options)
{
    /// <summary>
    /// Source of tenant, user id and user name; query filters, stamping, consent records and audit
    /// rows all read it through this field.
    /// </summary>
    private readonly ICurrentUser _current = current;
    /// <summary>
    /// With no tenant this is Guid.Empty, so the filters then match only rows whose TenantId is
    /// also Guid.Empty. Because the filters use an instance member, EF Core reads this value from
    /// the current context each time a query runs.
    /// </summary>
    private Guid CurrentTenant => _current.TenantId ?? Guid.Empty;

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access, so it reaches the same tracked set as a
    /// direct Set&lt;T&gt;() call.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<AuditEntry> Audit => Set<AuditEntry>();
    public DbSet<ClinicSetting> Settings => Set<ClinicSetting>();
    public DbSet<Owner> Owners => Set<Owner>();
    public DbSet<Animal> Animals => Set<Animal>();
    public DbSet<WeightRecord> Weights => Set<WeightRecord>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<Examination> Examinations => Set<Examination>();
    public DbSet<Vaccination> Vaccinations => Set<Vaccination>();
    public DbSet<VaccineProtocol> VaccineProtocols => Set<VaccineProtocol>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<StockLot> StockLots => Set<StockLot>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<Farm> Farms => Set<Farm>();
    public DbSet<FarmAnimal> FarmAnimals => Set<FarmAnimal>();
    public DbSet<BatchTreatment> BatchTreatments => Set<BatchTreatment>();
    public DbSet<OutboundMessage> Messages => Set<OutboundMessage>();
    public DbSet<MessagingConfig> MessagingConfigs => Set<MessagingConfig>();
    public DbSet<Attachment> Attachments => Set<Attachment>();
    public DbSet<LabResult> LabResults => Set<LabResult>();
    public DbSet<Hospitalization> Hospitalizations => Set<Hospitalization>();
    public DbSet<HospitalNote> HospitalNotes => Set<HospitalNote>();
    public DbSet<HospitalTask> HospitalTasks => Set<HospitalTask>();
    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();
    public DbSet<CashEntry> CashEntries => Set<CashEntry>();
    public DbSet<CashClosing> CashClosings => Set<CashClosing>();
    public DbSet<ConsentRecord> ConsentRecords => Set<ConsentRecord>();
    public DbSet<ConsentText> ConsentTexts => Set<ConsentText>();
    public DbSet<TarbilTask> TarbilTasks => Set<TarbilTask>();
    public DbSet<IysConfig> IysConfigs => Set<IysConfig>();
    public DbSet<IysSubmission> IysSubmissions => Set<IysSubmission>();
    public DbSet<LabInboxItem> LabInboxItems => Set<LabInboxItem>();
    public DbSet<LabIngestKey> LabIngestKeys => Set<LabIngestKey>();
    public DbSet<TrustedDevice> TrustedDevices => Set<TrustedDevice>();
    public DbSet<OwnerPortalLink> OwnerPortalLinks => Set<OwnerPortalLink>();
    public DbSet<LicensedDevice> LicensedDevices => Set<LicensedDevice>();

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The generic helper is private, so it can only be found with NonPublic | Instance; the !
        // assumes the method is always present.
        var method = typeof(AppDbContext).GetMethod(nameof(ApplyTenantRules), BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Only CLR types that derive from TenantEntity get the filter, the token and the index.
        // The types are copied into a list first, so the model is not enumerated while
        // ApplyTenantRules changes it.
        foreach (var entityType in b.Model.GetEntityTypes().Where(t => typeof(TenantEntity).IsAssignableFrom(t.ClrType)).Select(t => t.ClrType).ToList())
            method.MakeGenericMethod(entityType).Invoke(this, new object[] { b });

        // These three filters check TenantId only and have no IsArchived condition.
        b.Entity<StockMovement>().HasQueryFilter(m => m.TenantId == CurrentTenant);
        b.Entity<Payment>().HasQueryFilter(m => m.TenantId == CurrentTenant);
        b.Entity<AuditEntry>().HasQueryFilter(m => m.TenantId == CurrentTenant);
        // The unique index covers Email alone, so two tenants cannot share a user email.
        b.Entity<AppUser>().HasIndex(u => u.Email).IsUnique();

        // İlişkiler ve indeksler
        b.Entity<Animal>().HasOne(a => a.Owner).WithMany(o => o.Animals).HasForeignKey(a => a.OwnerId);
        b.Entity<Animal>().HasMany(a => a.Weights).WithOne().HasForeignKey(w => w.AnimalId);
        b.Entity<Animal>().HasMany(a => a.Vaccinations).WithOne(v => v.Animal).HasForeignKey(v => v.AnimalId);
        b.Entity<Appointment>().HasOne(a => a.Animal).WithMany().HasForeignKey(a => a.AnimalId);
        b.Entity<Appointment>().HasIndex(a => a.StartUtc);
        // EndUtc and the other Ignore calls below leave computed members unmapped, so they have no
        // column and cannot be used in a database-side query.
        b.Entity<Appointment>().Ignore(a => a.EndUtc);
        b.Entity<Examination>().HasOne(e => e.Animal).WithMany().HasForeignKey(e => e.AnimalId);
        b.Entity<Examination>().HasMany(e => e.Findings).WithOne().HasForeignKey(f => f.ExaminationId);
        b.Entity<Examination>().HasMany(e => e.Prescription).WithOne().HasForeignKey(f => f.ExaminationId);
        b.Entity<Examination>().HasMany(e => e.Services).WithOne().HasForeignKey(f => f.ExaminationId);
        b.Entity<Examination>().Ignore(e => e.IsCompleted);
        b.Entity<Vaccination>().Ignore(v => v.IsApplied);
        b.Entity<Product>().HasMany(p => p.Lots).WithOne().HasForeignKey(l => l.ProductId);
        b.Entity<StockMovement>().HasIndex(m => m.ProductId);
        b.Entity<Invoice>().HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.InvoiceId);
        b.Entity<Invoice>().HasMany(i => i.Payments).WithOne().HasForeignKey(p => p.InvoiceId);
        b.Entity<Invoice>().HasOne(i => i.Owner).WithMany().HasForeignKey(i => i.OwnerId);
        b.Entity<InvoiceLine>().Ignore(l => l.LineTotal);
        b.Entity<Farm>().HasMany(f => f.Animals).WithOne().HasForeignKey(a => a.FarmId);
        b.Entity<FarmAnimal>().HasIndex(a => a.EarTag);
        b.Entity<OutboundMessage>().HasIndex(m => m.DedupeKey);
        b.Entity<Attachment>().HasIndex(f => f.AnimalId);
        b.Entity<LabResult>().HasMany(r => r.Values).WithOne().HasForeignKey(v => v.LabResultId);
        b.Entity<LabResult>().HasIndex(r => r.AnimalId);
        b.Entity<Hospitalization>().HasOne(h => h.Animal).WithMany().HasForeignKey(h => h.AnimalId);
        b.Entity<Hospitalization>().HasMany(h => h.Notes).WithOne().HasForeignKey(n => n.HospitalizationId);
        b.Entity<Hospitalization>().HasMany(h => h.Tasks).WithOne().HasForeignKey(t => t.HospitalizationId);
        b.Entity<Hospitalization>().HasIndex(h => h.AnimalId);
        b.Entity<ConsentRecord>().HasIndex(c => c.OwnerId);
        b.Entity<CashEntry>().HasIndex(c => c.RegisterId);
        b.Entity<TarbilTask>().HasIndex(t => t.Status);
        b.Entity<IysSubmission>().HasOne(s => s.Owner).WithMany().HasForeignKey(s => s.OwnerId);
        b.Entity<IysSubmission>().HasIndex(s => s.TransactionId);
        b.Entity<IysSubmission>().HasIndex(s => s.State);
        b.Entity<LabInboxItem>().HasIndex(i => i.Status);
        b.Entity<LabIngestKey>().HasIndex(k => k.KeyHash);
    }

    /// <summary>Her TenantEntity için tenant sorgu filtresi + iyimser eşzamanlılık belirteci.</summary>
    void ApplyTenantRules<T>(ModelBuilder b) where T : TenantEntity
    {
        // Archived rows disappear from every normal query of every TenantEntity type. Code that
        // must see another tenant's rows or archived rows has to call IgnoreQueryFilters, as
        // EnsureRegistersAsync and TrackTarbilAsync do.
        b.Entity<T>().HasQueryFilter(e => e.TenantId == CurrentTenant && !e.IsArchived);
        // SaveChangesAsync increments Version on each modified entity, so the UPDATE matches only
        // the version that was loaded. If another save changed the row in between, zero rows match
        // and EF Core throws DbUpdateConcurrencyException.
        b.Entity<T>().Property(e => e.Version).IsConcurrencyToken();
        b.Entity<T>().HasIndex(e => e.TenantId);
    }

    /// <summary>
    /// KVKK açık rıza geçmişi: Owner'da rıza alanı değiştiğinde tenant-kapsamlı bir rıza kaydı düş.
    /// UI tarafındaki rıza işaretleme <c>ConsentContext</c> üzerinden kanal/not verebilir; aksi halde sistem.
    /// </summary>
    public (string Method, string? Note)? ConsentContext { get; set; }

    /// <summary>
    /// Turns consent changes on tracked Owners into ConsentRecord rows, then queues an
    /// IysSubmission for each new messaging consent. It only adds entities; the commit happens in
    /// SaveChangesAsync.
    /// </summary>
    async Task TrackConsentsAsync(CancellationToken ct)
    {
        var changes = new List<ConsentRecord>();
        // Entries() runs DetectChanges by default, so property edits made since loading are
        // already reflected in State.
        var tracked = ChangeTracker.Entries<Owner>().Where(e => e.State is EntityState.Modified or EntityState.Added).ToList();
        // This return comes before the reset at the end, so ConsentContext stays set when the save
        // has no added or modified Owner.
        if (tracked.Count == 0) return;
        // Example: with no ConsentContext and no signed-in user the method is "Sistem". With a
        // signed-in user it is "Kayıt formu".
        var method = ConsentContext?.Method ?? (_current.UserId is null ? "Sistem" : "Kayıt formu");
        var note = ConsentContext?.Note;
        // The TenantId fallback is needed because a newly added Owner's TenantId is only stamped
        // later, in SaveChangesAsync, after this step has run.
        void Add(string kind, bool granted, Owner o) => changes.Add(new ConsentRecord
        {
            TenantId = o.TenantId == Guid.Empty ? CurrentTenant : o.TenantId,
            OwnerId = o.Id,
            Kind = kind,
            Granted = granted,
            Method = method,
            Note = note,
            UserName = _current.UserName ?? ""
        });
        foreach (var e in tracked)
        {
            // A new owner records only the consents it already has; an empty KVKK date or a false
            // messaging flag produces no record.
            if (e.State == EntityState.Added)
            {
                if (e.Entity.KvkkConsentAtUtc != null) Add(ConsentKind.Kvkk, true, e.Entity);
                if (e.Entity.MessagingConsent) Add(ConsentKind.Messaging, true, e.Entity);
                continue;
            }
            var kvkk = e.Property(x => x.KvkkConsentAtUtc);
            // Only a change in null-ness counts. Null to a date records a grant and a date to null
            // records a withdrawal. Replacing one date with another records nothing.
            if (Equals(kvkk.OriginalValue is null, kvkk.CurrentValue is null) is false)
                Add(ConsentKind.Kvkk, kvkk.CurrentValue is not null, e.Entity);
            var contact = e.Property(x => x.MessagingConsent);
            if (Equals(contact.OriginalValue, contact.CurrentValue) is false)
                Add(ConsentKind.Messaging, contact.CurrentValue, e.Entity);
        }
        // A consent that the same save already records by hand (the consent route) is not recorded twice.
        var recorded = ChangeTracker.Entries<ConsentRecord>().Where(e => e.State == EntityState.Added).Select(e => (e.Entity.OwnerId, e.Entity.Kind)).ToHashSet();
        // Duplicates are matched on the (OwnerId, Kind) pair. Example: if the consent route
        // already added a Messaging record for owner X, the automatic Messaging record for X is
        // dropped, but a Kvkk record for X is kept.
        changes.RemoveAll(c => recorded.Contains((c.OwnerId, c.Kind)));
        if (changes.Count > 0) ConsentRecords.AddRange(changes);
        // Messaging consent changes go to the İYS queue; changes that came from İYS are not sent back.
        var owners = ChangeTracker.Entries<Owner>().Select(e => e.Entity).ToList();
        // This loop reads every added ConsentRecord, including hand-added ones, and skips those
        // whose Method equals IysSource.FromIys.
        foreach (var c in ChangeTracker.Entries<ConsentRecord>().Where(e => e.State == EntityState.Added).Select(e => e.Entity)
                     .Where(c => c.Kind == ConsentKind.Messaging && c.Method != IysSource.FromIys).ToList())
            if (owners.FirstOrDefault(o => o.Id == c.OwnerId) is { } o && IysSource.Recipient(o, "MESAJ") is { } recipient)
                IysSubmissions.Add(new IysSubmission
                {
                    TenantId = c.TenantId, OwnerId = o.Id, OwnerName = o.FullName, Recipient = recipient,
                    Status = c.Granted ? "ONAY" : "RET", Source = IysSource.Map(c.Method), ConsentAtUtc = c.AtUtc
                });
        // Clearing it means a caller's channel and note apply to one save only.
        ConsentContext = null;
    }

    /// <summary>
    /// Kasa: işletmenin kasası yoksa varsayılan set (nakit, POS, banka) oluşturulur.
    /// <paramref name="tenantId"/> için kasalar sorgu filtresi dışında okunur.
    /// </summary>
    public async Task<List<CashRegister>> EnsureRegistersAsync(Guid tenantId, CancellationToken ct = default)
    {
        // Reads past the query filter so a tenant other than the session's can be served. Archived
        // registers are excluded by hand because the filter that would drop them is bypassed.
        var existing = await CashRegisters.IgnoreQueryFilters()
            .Where(r => r.TenantId == tenantId && !r.IsArchived)
            .ToListAsync(ct);
        var list = new List<CashRegister>(existing);
        // Registers added but not yet saved are counted too. Without this, a second call before
        // the commit would create a second default set.
        list.AddRange(ChangeTracker.Entries<CashRegister>()
            .Where(e => e.State == EntityState.Added && e.Entity.TenantId == tenantId && !list.Contains(e.Entity))
            .Select(e => e.Entity));
        // The list returned is never empty: either existing registers are returned, or the three
        // defaults are added.
        if (list.Count > 0) return list;
        foreach (var (name, kind, methods) in new[]
        {
            (Name: "Nakit Kasa", Kind: "Nakit", Methods: "Nakit"),
            (Name: "POS / Kart", Kind: "POS", Methods: "Kart"),
            (Name: "Banka", Kind: "Banka", Methods: "Havale")
        })
        {
            var r = new CashRegister { TenantId = tenantId, Name = name, Kind = kind, Methods = methods };
            // The new registers are only added to the context; they are stored by the next
            // SaveChanges.
            CashRegisters.Add(r);
            list.Add(r);
        }
        return list;
    }

    /// <summary>
    /// Tahsilat/gider → kasa: yeni ödeme ve gider kayıtları için kasa hareketi üretilir,
    /// kasa seçilmediyse ödeme yönteminden ya da nakit kasadan alınır.
    /// </summary>
    async Task TrackCashAsync(CancellationToken ct)
    {
        // Only newly added payments and expenses get cash entries; edits to existing ones produce
        // none.
        var payments = ChangeTracker.Entries<Payment>().Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
        var expenses = ChangeTracker.Entries<Expense>().Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
        if (payments.Count == 0 && expenses.Count == 0) return;
        var invoices = ChangeTracker.Entries<Invoice>().Select(e => e.Entity).ToList();
        // Caches registers per tenant for this save, so many payments for one tenant cost one
        // register lookup.
        var cache = new Dictionary<Guid, List<CashRegister>>();
        async Task<List<CashRegister>> reg(Guid tenant)
        {
            if (cache.TryGetValue(tenant, out var r)) return r;
            return cache[tenant] = await EnsureRegistersAsync(tenant, ct);
        }
        // Picks the register in this order: the requested RegisterId, then one whose
        // pipe-separated Methods list contains the method, then a register of Kind "Nakit", then
        // the first one. Example: a "Kart" payment with no RegisterId goes to a register whose
        // Methods is "Kart" or "Nakit|Kart". list[0] is reached only as a last resort, and reg
        // never returns an empty list.
        static CashRegister RegisterFor(List<CashRegister> list, Guid? wanted, string method) =>
            list.FirstOrDefault(r => r.Id == wanted) ?? list.FirstOrDefault(r => r.Methods.Split('|').Contains(method)) ??
            list.FirstOrDefault(r => r.Kind == "Nakit") ?? list[0];
        foreach (var payment in payments)
        {
            // A payment added in this save may not yet have a TenantId, since stamping happens
            // after this step.
            var tenant = payment.TenantId == Guid.Empty ? CurrentTenant : payment.TenantId;
            var reg1 = RegisterFor(await reg(tenant), payment.RegisterId, payment.Method);
            // The chosen register is written back, so the saved payment and its cash entry point
            // to the same register.
            payment.RegisterId = reg1.Id;
            // Only invoices already tracked in this context are searched. If none matches, invoice
            // is null and the note has no customer or number.
            var invoice = invoices.FirstOrDefault(i => i.Id == payment.InvoiceId || i.Payments.Contains(payment));
            CashEntries.Add(new CashEntry
            {
                TenantId = tenant, RegisterId = reg1.Id, AtUtc = payment.AtUtc, Amount = payment.Amount, Kind = "Tahsilat",
                RefType = "Tahsilat", RefId = payment.Id, UserName = payment.UserName,
                Note = string.Join(" · ", new[] { invoice?.CustomerName, invoice?.Number, payment.Method, payment.Note }.Where(x => !string.IsNullOrWhiteSpace(x)))
            });
        }
        foreach (var expense in expenses)
        {
            var tenant = expense.TenantId == Guid.Empty ? CurrentTenant : expense.TenantId;
            // Expenses always look for a "Nakit" method when no register is chosen.
            var reg1 = RegisterFor(await reg(tenant), expense.RegisterId, "Nakit");
            expense.RegisterId = reg1.Id;
            CashEntries.Add(new CashEntry
            {
                TenantId = tenant, RegisterId = reg1.Id,
                AtUtc = expense.SpentOn == DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3)) ? DateTime.UtcNow : expense.SpentOn.ToDateTime(new TimeOnly(9, 0)),
                Amount = -expense.Amount, // çıkış: negatif hareket
                Kind = "Gider", RefType = "Gider", RefId = expense.Id, UserName = _current.UserName ?? "",
                Note = string.Join(" · ", new[] { expense.Category, expense.Description }.Where(x => !string.IsNullOrWhiteSpace(x)))
            });
        }
    }

    /// <summary>
    /// Türkvet/PetVet kayıt sırası: yeni toplu uygulamalar ve son 30 günde yapılan kuduz aşıları
    /// <c>TarbilTask</c> olarak kuyruğa yazılır; oturum açmış kullanıcı yoksa atlanır.
    /// </summary>
    async Task TrackTarbilAsync(CancellationToken ct)
    {
        // Saves with no signed-in user queue no tasks.
        if (_current.UserId is null) return;
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3));
        var batches = ChangeTracker.Entries<BatchTreatment>().Where(e => e.State == EntityState.Added).Select(e => e.Entity).ToList();
        // A vaccination counts if its AppliedOn is within the last 30 days of today in UTC+3. It
        // must be newly added, or modified with an AppliedOn that was null when loaded, so a shot
        // is queued when it is first marked applied and not on later edits. Names match "kuduz" or
        // "rabies" in any letter case.
        var shots = ChangeTracker.Entries<Vaccination>()
            .Where(e => e.Entity.AppliedOn is { } d && d >= today.AddDays(-30) &&
                (e.State == EntityState.Added || (e.State == EntityState.Modified && e.Property(x => x.AppliedOn).OriginalValue is null)))
            .Select(e => e.Entity)
            .Where(v => v.VaccineName.Contains("kuduz", StringComparison.OrdinalIgnoreCase) || v.VaccineName.Contains("rabies", StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (var batch in batches)
        {
            // The farm is looked up among tracked entities first, then in the database past the
            // query filter. It may still be null, and then the farm fields are passed as null.
            var farm = ChangeTracker.Entries<Farm>().Select(e => e.Entity).FirstOrDefault(f => f.Id == batch.FarmId)
                ?? await Farms.IgnoreQueryFilters().FirstOrDefaultAsync(f => f.Id == batch.FarmId, ct);
            TarbilTasks.Add(new TarbilTask
            {
                TenantId = batch.TenantId == Guid.Empty ? CurrentTenant : batch.TenantId,
                System = "Türkvet", Kind = "Toplu uygulama", FarmId = batch.FarmId,
                RefType = "Toplu uygulama", RefId = batch.Id,
                Title = $"{batch.Treatment} · {batch.AnimalCount} hayvan",
                Subject = farm?.Name ?? "",
                OccurredOn = batch.AppliedOn,
                Fields = TarbilTask.Join([
                    ("İşletme no", farm?.HoldingNo),
                    ("İşletme", farm?.Name),
                    ("İşletme sahibi", farm?.OwnerName),
                    ("Uygulama", batch.Treatment),
                    ("Uygulama tarihi", batch.AppliedOn.ToString("dd.MM.yyyy")),
                    ("Ürün", batch.ProductName),
                    ("Parti no", batch.LotNo),
                    ("Doz", batch.Dose),
                    ("Arınma süresi", batch.WithdrawalDays is { } d ? $"{d} gün" : null),
                    ("Hekim", batch.VetName),
                    ("Hayvan sayısı", batch.AnimalCount.ToString()),
                    ("Küpe numaraları", batch.EarTags.Replace("|", ", "))
                ])
            });
        }
        foreach (var shot in shots)
        {
            // The animal comes from the navigation property, then from the change tracker, then
            // from the database past the filter. Shots for unknown animals, or for species other
            // than the three listed, are skipped.
            var animal = shot.Animal ?? ChangeTracker.Entries<Animal>().Select(e => e.Entity).FirstOrDefault(a => a.Id == shot.AnimalId)
                ?? await Animals.IgnoreQueryFilters().FirstOrDefaultAsync(a => a.Id == shot.AnimalId, ct);
            if (animal is null || animal.Species is not ("Kedi" or "Köpek" or "Gelincik")) continue;
            var owner = animal.Owner ?? await Owners.IgnoreQueryFilters().FirstOrDefaultAsync(o => o.Id == animal.OwnerId, ct);
            TarbilTasks.Add(new TarbilTask
            {
                TenantId = shot.TenantId == Guid.Empty ? (animal.TenantId == Guid.Empty ? CurrentTenant : animal.TenantId) : shot.TenantId,
                System = "PetVet", Kind = "Kuduz aşısı", RefType = "Aşı", RefId = shot.Id,
                Title = shot.VaccineName,
                Subject = animal.Name + " (" + animal.Species + ")",
                OccurredOn = shot.AppliedOn!.Value,
                Fields = TarbilTask.Join([
                    ("Mikroçip no", animal.IdentifierType == "Mikroçip" ? animal.IdentifierNo : null),
                    ("Hayvan", animal.Name),
                    ("Tür / ırk", string.Join(" · ", new[] { animal.Species, animal.Breed }.Where(x => !string.IsNullOrWhiteSpace(x)))),
                    ("Doğum tarihi", animal.BirthDate?.ToString("dd.MM.yyyy")),
                    ("Sahibi", owner?.FullName),
                    ("TC kimlik no", owner?.NationalId),
                    ("Telefon", owner?.Phone),
                    ("Aşı", shot.VaccineName),
                    ("Aşı tarihi", shot.AppliedOn.Value.ToString("dd.MM.yyyy")),
                    ("Parti no", shot.LotNo),
                    ("Hekim", _current.UserName)
                ])
            });
        }
    }

    /// <summary>Sürüden çıkan hayvan için Türkvet kayıt görevi ekler.</summary>
    public void AddTarbilRemoval(Farm farm, FarmAnimal animal, string reason)
    {
        // Only adds the task; the caller must save. The farm is checked with ?. even though the
        // parameter is not nullable, so a null farm gives empty farm fields. The dates use today
        // in UTC+3.
        TarbilTasks.Add(new TarbilTask
        {
            TenantId = animal.TenantId, System = "Türkvet", Kind = "Sürüden çıkış", FarmId = animal.FarmId,
            RefType = "Sürü hayvanı", RefId = animal.Id, Title = "Sürüden çıkış · " + animal.EarTag, Subject = farm?.Name ?? "",
            OccurredOn = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3)),
            Fields = TarbilTask.Join([
                ("İşletme no", farm?.HoldingNo), ("İşletme", farm?.Name), ("Küpe no", animal.EarTag), ("Çıkış nedeni", reason),
                ("Çıkış tarihi", DateTime.UtcNow.AddHours(3).ToString("dd.MM.yyyy")), ("Irk", animal.Breed), ("Doğum tarihi", animal.BirthDate?.ToString("dd.MM.yyyy"))
            ])
        });
    }

    /// <summary>
    /// Only this overload runs the tracking steps. Calling synchronous SaveChanges, or
    /// SaveChangesAsync with acceptAllChangesOnSuccess, goes straight to the base implementation.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken ct = default)
    {
        return Save();
        async Task<int> Save()
        {
            // The order matters. Consent runs first, so its IysSubmissions and ConsentRecords are
            // added before stamping. Cash entries and tasks are added next. The loop below then
            // stamps every row added by these steps.
            await TrackConsentsAsync(ct);
            await TrackCashAsync(ct);
            await TrackTarbilAsync(ct);
            // This loop also runs DetectChanges, so entities changed by the tracking steps get the
            // right state.
            foreach (var entry in ChangeTracker.Entries<TenantEntity>())
            {
                if (entry.State == EntityState.Added && entry.Entity.TenantId == Guid.Empty)
                    entry.Entity.TenantId = CurrentTenant;
                if (entry.State == EntityState.Modified)
                {
                    // Version must be raised after the changes are detected and before the base
                    // save. The new value is written while the original value guards the UPDATE.
                    entry.Entity.Version++;
                    entry.Entity.UpdatedAtUtc = DateTime.UtcNow;
                }
            }
            return await base.SaveChangesAsync(ct);
        }
    }

    /// <summary>Denetim satırı düşürür; tenant ve kullanıcı oturumdan alınır.</summary>
    public void Log(string action, string entityType, object entityId, string summary)
    {
        // The entry is only added to the context. It is stored by the next SaveChangesAsync, whose
        // stamping loop leaves its TenantId unchanged unless it is empty.
        Audit.Add(new AuditEntry
        {
            TenantId = CurrentTenant,
            UserId = _current.UserId,
            UserName = _current.UserName,
            Action = action,
            EntityType = entityType,
            EntityId = entityId.ToString() ?? "",
            Summary = summary,
        });
    }
}
