using System;
using System.Collections.Generic;
using System.Linq;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Audit;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Cashbox;
using PelviTro.Domain.Clinical;
using PelviTro.Domain.Comms;
using PelviTro.Domain.Common;
using PelviTro.Domain.Expenses;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Idempotency;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Inventory;
using PelviTro.Domain.Lab;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Prescriptions;
using PelviTro.Domain.Scheduling;
using PelviTro.Domain.Recalls;
using PelviTro.Domain.Sync;
using PelviTro.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace PelviTro.Infrastructure.Persistence;

public sealed class PelviTroDbContext(DbContextOptions<PelviTroDbContext> options, IClinicContext clinic)
    : DbContext(options)
{
    private readonly IClinicContext _clinic = clinic;
    /// <summary>
    /// Entities the user deliberately removed and StampAndGuard should NOT turn into a
    /// tombstone — these resolve to a physical DELETE.
    /// </summary>
    private readonly HashSet<object> _physicalDeletes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The clinic this request is scoped to (null on unscoped/platform calls). Internal so
    /// handlers inside the assembly can use it to locate the current clinic.
    /// </summary>
    internal Guid? CurrentClinicId => _clinic.CurrentClinicId;

    /// <summary>
    /// When true, diffs pending changes into <see cref="ChangeLogEntry"/> rows on save — see
    /// <see cref="AppendJournal"/>. Off by default so only data-mutating paths journal,
    /// not boot-time seeding.
    /// </summary>
    public bool JournalChanges { get; set; }

    /// <summary>
    /// Set by the sync-apply path: incoming rows carry their own version and must be stored
    /// verbatim, so <see cref="StampAndGuard"/> bumps neither on save.
    /// </summary>
    public bool ApplyingSync { get; set; }

    /// <summary>
    /// The backup-restore kill switch. Null unless wired on the context. When
    /// <see cref="IReadOnlyModeState.IsReadOnly"/>, refuse any data write — local API and
    /// sync apply alike.
    /// </summary>
    public IReadOnlyModeState? ReadOnlyMode { get; set; }

    /// <summary>
    /// Removes <paramref name="entity"/> PHYSICALLY — no tombstone. Distinct from a plain
    /// <see cref="DbContext.Remove"/>, which on an <see cref="Entity"/> is a <em>soft</em> delete.
    /// </summary>
    public void HardRemove(object entity)
    {
        // The reference-equality set means only this exact object instance is exempt from
        // tombstoning, even if two instances share a key.
        _physicalDeletes.Add(entity);
        // Remove marks the entry Deleted; the physical-vs-soft decision is only made later, in
        // StampAndGuard at save time.
        Remove(entity);
    }

    /// <summary>
    /// Removes many entities PHYSICALLY — see <see cref="HardRemove"/>.
    /// </summary>
    public void HardRemoveRange(IEnumerable<object> entities)
    {
        foreach (var entity in entities)
        {
            _physicalDeletes.Add(entity);
            Remove(entity);
        }
    }

    // Platform-level entities (cross-tenant, carry no TenantId).
    public DbSet<Owner> Owners => Set<Owner>();
    public DbSet<Clinic> Clinics => Set<Clinic>();

    // SaaS tenancy & billing — platform-level, NOT tenant-scoped.
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<PlatformUser> PlatformUsers => Set<PlatformUser>();
    public DbSet<PlatformAuditEntry> PlatformAudit => Set<PlatformAuditEntry>();
    public DbSet<LicenseGrant> LicenseGrants => Set<LicenseGrant>();

    // Clinic-scoped entities.
    public DbSet<Location> Locations => Set<Location>();
    public DbSet<Patient> Patients => Set<Patient>();
    public DbSet<MedicalHistory> MedicalHistories => Set<MedicalHistory>();
    public DbSet<PatientMedication> PatientMedications => Set<PatientMedication>();
    public DbSet<Household> Households => Set<Household>();
    public DbSet<InvoiceNumberCounter> InvoiceNumberCounters => Set<InvoiceNumberCounter>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<CreditNote> CreditNotes => Set<CreditNote>();
    public DbSet<Refund> Refunds => Set<Refund>();
    public DbSet<PeriodLock> PeriodLocks => Set<PeriodLock>();
    public DbSet<ToothChartEntry> ChartEntries => Set<ToothChartEntry>();
    public DbSet<VisitDraft> VisitDrafts => Set<VisitDraft>();
    public DbSet<PerioExam> PerioExams => Set<PerioExam>();
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<WaitlistEntry> Waitlist => Set<WaitlistEntry>();
    public DbSet<BlockedTime> BlockedTimes => Set<BlockedTime>();
    public DbSet<NoteTemplate> NoteTemplates => Set<NoteTemplate>();
    public DbSet<PatientFile> PatientFiles => Set<PatientFile>();
    public DbSet<CashboxSession> CashboxSessions => Set<CashboxSession>();
    public DbSet<CashboxZCounter> CashboxZCounters => Set<CashboxZCounter>();
    public DbSet<Material> Materials => Set<Material>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockLot> StockLots => Set<StockLot>();
    public DbSet<BomLine> BomLines => Set<BomLine>();
    public DbSet<LabCase> LabCases => Set<LabCase>();
    public DbSet<MessageTemplate> MessageTemplates => Set<MessageTemplate>();
    public DbSet<OptInState> OptInStates => Set<OptInState>();
    public DbSet<SentMessage> SentMessages => Set<SentMessage>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<PatientRecall> PatientRecalls => Set<PatientRecall>();
    public DbSet<RecallRule> RecallRules => Set<RecallRule>();
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();
    public DbSet<ClinicUser> Users => Set<ClinicUser>();
    public DbSet<CustomRole> CustomRoles => Set<CustomRole>();
    public DbSet<Prescription> Prescriptions => Set<Prescription>();
    public DbSet<ClinicSettings> ClinicSettings => Set<ClinicSettings>();
    public DbSet<ClinicBankAccount> ClinicBankAccounts => Set<ClinicBankAccount>();
    public DbSet<InvoiceTemplate> InvoiceTemplates => Set<InvoiceTemplate>();
    public DbSet<ServiceCatalogItem> ServiceCatalog => Set<ServiceCatalogItem>();
    public DbSet<BillToCompany> BillToCompanies => Set<BillToCompany>();
    public DbSet<ChangeLogEntry> ChangeLog => Set<ChangeLogEntry>();
    public DbSet<RefreshToken> RefreshTokens => Set<RefreshToken>();
    public DbSet<IdempotencyRecord> IdempotencyRecords => Set<IdempotencyRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        // ----- Value conversions & property shape -----
        modelBuilder.Entity<Patient>(e =>
        {
            // FullName is a computed domain property (Last + First) — never persisted.
            e.Ignore(p => p.FullName);
            e.Property(p => p.Code).HasMaxLength(16);
            // Folded "Last First" key for prefix search — indexed.
            e.Property(p => p.NameSearchKey).HasMaxLength(256);
            e.HasIndex(p => p.NameSearchKey);
            // Patient codes are unique per clinic.
            e.HasIndex(p => new { p.ClinicId, p.Code }).IsUnique();
            // Removing a household clears the patients' link rather than deleting them. Because a
            // soft delete is an update, this only fires on a HardRemove.
            e.HasOne<Household>().WithMany().HasForeignKey(p => p.HouseholdId)
             .OnDelete(DeleteBehavior.SetNull);
            // Self-reference: the named contact paying the bill for a child patient.
            e.HasOne<Patient>().WithMany().HasForeignKey(p => p.GuardianPatientId)
             .OnDelete(DeleteBehavior.NoAction);
        });
        modelBuilder.Entity<Household>(e =>
        {
            e.Property(h => h.Name).HasMaxLength(128);
            e.HasIndex(h => new { h.ClinicId, h.Name });
        });
        modelBuilder.Entity<MedicalHistory>(e =>
        {
            e.Property(h => h.Conditions).HasConversion<int>();
            e.Property(h => h.Smoking).HasConversion<int>();
            e.Property(h => h.Asa).HasConversion<int>();
            e.Property(h => h.ReviewedBy).HasMaxLength(128);
            // Free-form clinician notes beyond the flags — bounded so the column stays compact.
            e.Property(h => h.Notes).HasMaxLength(2048);
            // At most one screening per patient.
            e.HasIndex(h => new { h.ClinicId, h.PatientId }).IsUnique();
            // Medications live inside the history's aggregate and go with it.
            e.HasMany(h => h.Medications).WithOne().HasForeignKey(m => m.MedicalHistoryId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<PatientMedication>(e =>
        {
            e.Property(m => m.Name).HasMaxLength(128);
            e.Property(m => m.Dose).HasMaxLength(64);
            e.Property(m => m.Note).HasMaxLength(256);
        });
        modelBuilder.Entity<InvoiceNumberCounter>(e =>
        {
            // One running counter per (clinic, series, year).
            e.HasIndex(c => new { c.ClinicId, c.Series, c.Year }).IsUnique();
            // Optimistic concurrency on the counter so two concurrent writers can't both read the
            // same LastNumber and hand out the next number twice — the loser sees a
            // DbUpdateConcurrencyException.
            e.Property(c => c.LastNumber).IsConcurrencyToken();
        });
        modelBuilder.Entity<Invoice>(e =>
        {
            e.Property(i => i.Number).HasMaxLength(32);
            // Invoice numbers are unique per clinic.
            e.HasIndex(i => new { i.ClinicId, i.Number }).IsUnique();
            // Secondary filter indexes: a provider's invoices, the clinic's invoices by issue day
            // (IssuedYmd, the issue day as a YYYYMMDD int), a patient's bills, and status views —
            // so none of these full-scan a clinic's whole invoice table. All lead with ClinicId,
            // matching every other tenant-scoped index in this context.
            e.HasIndex(i => new { i.ClinicId, i.ProviderId });
            e.HasIndex(i => new { i.ClinicId, i.IssuedYmd });
            e.HasIndex(i => new { i.ClinicId, i.PatientId });
            e.HasIndex(i => new { i.ClinicId, i.Status });
            // Lines live inside the invoice's aggregate and go with it.
            e.HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.InvoiceId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<Payment>(e =>
        {
            e.HasIndex(p => new { p.ClinicId, p.InvoiceId });
            // Settlement day as a YYYYMMDD int.
            e.HasIndex(p => new { p.ClinicId, p.PaidYmd });
            // A till session summary pulls every payment posted into it.
            e.HasIndex(p => p.SessionId);
        });
        modelBuilder.Entity<CreditNote>(e =>
        {
            e.Property(c => c.Number).HasMaxLength(32);
            e.Property(c => c.Reason).HasMaxLength(512);
            e.Property(c => c.IssuedBy).HasMaxLength(128);
            // Credits per source invoice, numbers unique per clinic, and the issue-day activity.
            e.HasIndex(c => new { c.ClinicId, c.InvoiceId });
            e.HasIndex(c => new { c.ClinicId, c.Number }).IsUnique();
            e.HasIndex(c => new { c.ClinicId, c.IssuedYmd });
        });
        modelBuilder.Entity<Refund>(e =>
        {
            e.Property(r => r.Reason).HasMaxLength(512);
            e.Property(r => r.IssuedBy).HasMaxLength(128);
            e.HasIndex(r => new { r.ClinicId, r.InvoiceId });
            e.HasIndex(r => new { r.ClinicId, r.RefundedYmd });
        });
        modelBuilder.Entity<PeriodLock>(e =>
        {
            e.Property(p => p.LockedBy).HasMaxLength(128);
            e.Property(p => p.Note).HasMaxLength(512);
            e.HasIndex(p => new { p.ClinicId, p.Year, p.Month }).IsUnique();
        });
        modelBuilder.Entity<ToothChartEntry>(e =>
        {
            e.Property(c => c.Fdi).HasMaxLength(2);
            e.HasIndex(c => new { c.PatientId, c.Sequence });
        });
        modelBuilder.Entity<VisitDraft>(e =>
        {
            e.HasIndex(d => new { d.PatientId, d.Status });
        });
        modelBuilder.Entity<PerioExam>(e =>
        {
            e.HasIndex(x => x.PatientId);
        });
        modelBuilder.Entity<CashboxSession>(e =>
        {
            e.Property(s => s.ZNumber).HasMaxLength(32);
            e.HasIndex(s => new { s.ClinicId, s.LocationId, s.Status });
            // A till session holds every cash-in/out movement of its shift — the movements
            // live inside the session's aggregate and go with it.
            e.HasMany(s => s.Movements).WithOne().HasForeignKey(m => m.SessionId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        // One running shift counter per (clinic, year). Plain monotonic assignment, so no
        // optimistic-concurrency token like the invoice counter.
        modelBuilder.Entity<CashboxZCounter>(e =>
        {
            e.HasIndex(c => new { c.ClinicId, c.Year }).IsUnique();
        });
        modelBuilder.Entity<Material>(e =>
        {
            e.Property(m => m.Sku).HasMaxLength(64);
            e.Property(m => m.Name).HasMaxLength(256);
            e.Property(m => m.Unit).HasMaxLength(16);
            e.HasIndex(m => new { m.ClinicId, m.Sku }).IsUnique();
            e.Ignore(m => m.IsLowStock);
        });
        modelBuilder.Entity<StockMovement>(e =>
        {
            e.HasIndex(s => s.MaterialId);
            e.HasIndex(s => s.StockLotId);
            e.HasIndex(s => s.ServiceCatalogItemId);
            e.HasIndex(s => s.VisitId);
        });
        modelBuilder.Entity<StockLot>(e =>
        {
            e.Property(l => l.LotNumber).HasMaxLength(64);
            e.Property(l => l.SupplierName).HasMaxLength(128);
            e.Ignore(l => l.IsDepleted);
            e.HasIndex(l => new { l.ClinicId, l.MaterialId });
        });
        modelBuilder.Entity<BomLine>(e =>
        {
            e.HasIndex(b => new { b.ClinicId, b.ServiceCatalogItemId });
        });
        modelBuilder.Entity<MessageTemplate>(e =>
        {
            e.Property(t => t.Key).HasMaxLength(64);
            e.HasIndex(t => new { t.ClinicId, t.Key }).IsUnique();
        });
        modelBuilder.Entity<OptInState>(e =>
        {
            e.HasIndex(o => new { o.ClinicId, o.PatientId, o.Channel }).IsUnique();
        });
        modelBuilder.Entity<SentMessage>(e =>
        {
            e.Property(m => m.ProviderMessageId).HasMaxLength(128);
            e.Property(m => m.FailureReason).HasMaxLength(256);
            e.HasIndex(m => new { m.ClinicId, m.PatientId });
            // A delivery-status callback is resolved by its provider id alone — without an
            // index it would table-scan the whole send history.
            e.HasIndex(m => m.ProviderMessageId);
        });
        modelBuilder.Entity<Expense>(e =>
        {
            e.Property(x => x.Description).HasMaxLength(256);
            e.Property(x => x.VendorName).HasMaxLength(128);
            e.HasIndex(x => new { x.ClinicId, x.Date });
        });
        modelBuilder.Entity<PatientRecall>(e =>
        {
            e.HasIndex(r => new { r.ClinicId, r.DueOn });
        });
        modelBuilder.Entity<Prescription>(e =>
        {
            e.Property(p => p.PrescriberName).HasMaxLength(128);
            e.Property(p => p.Diagnosis).HasMaxLength(256);
            e.Property(p => p.Notes).HasMaxLength(1024);
            e.Property(p => p.AllergyOverrideReason).HasMaxLength(512);
            e.HasIndex(p => new { p.ClinicId, p.PatientId });
            e.HasIndex(p => new { p.ClinicId, p.IssuedOn });
            // Items live inside the prescription aggregate.
            e.HasMany(p => p.Items).WithOne().HasForeignKey(i => i.PrescriptionId)
             .OnDelete(DeleteBehavior.Cascade);
        });
        modelBuilder.Entity<PrescriptionItem>(e =>
        {
            e.Property(i => i.DrugName).HasMaxLength(128);
            e.Property(i => i.Dosage).HasMaxLength(64);
            e.Property(i => i.Frequency).HasMaxLength(64);
            e.Property(i => i.Duration).HasMaxLength(64);
            e.Property(i => i.Instructions).HasMaxLength(256);
        });
        modelBuilder.Entity<ClinicSettings>(e =>
        {
            e.Property(x => x.DisplayName).HasMaxLength(128);
            e.Property(x => x.LegalName).HasMaxLength(128);
            e.Property(x => x.FiscalNumber).HasMaxLength(32);
            e.Property(x => x.VatNumber).HasMaxLength(32);
            e.Property(x => x.Nui).HasMaxLength(32);
            e.Property(x => x.Address).HasMaxLength(256);
            e.Property(x => x.Phone).HasMaxLength(48);
            e.Property(x => x.Email).HasMaxLength(128);
            e.Property(x => x.Iban).HasMaxLength(48);
            e.Property(x => x.Bank).HasMaxLength(128);
            e.Property(x => x.InvoiceFooter).HasMaxLength(256);
            e.Property(x => x.Currency).HasMaxLength(8);
            e.Property(x => x.DisabledModules).HasMaxLength(128);
            e.Property(x => x.SmtpHost).HasMaxLength(256);
            e.Property(x => x.SmtpFrom).HasMaxLength(256);
            e.Property(x => x.SmtpUsername).HasMaxLength(256);
            e.Property(x => x.SmtpPassword).HasMaxLength(512);
            // One settings row per clinic.
            e.HasIndex(x => x.ClinicId).IsUnique();
        });
        modelBuilder.Entity<ClinicBankAccount>(e =>
        {
            e.Property(x => x.Label).HasMaxLength(64);
            e.Property(x => x.BankName).HasMaxLength(128);
            e.Property(x => x.Iban).HasMaxLength(48);
            e.HasIndex(x => new { x.ClinicId, x.SortOrder });
        });
        modelBuilder.Entity<InvoiceTemplate>(e =>
        {
            e.Property(x => x.AccentColorHex).HasMaxLength(9);
            e.Property(x => x.HeaderStyle).HasMaxLength(16);
            e.Property(x => x.FooterText).HasMaxLength(256);
            e.Property(x => x.ThankYouText).HasMaxLength(256);
            e.Property(x => x.PaperSize).HasMaxLength(8);
            // One template row per clinic.
            e.HasIndex(x => x.ClinicId).IsUnique();
        });
        modelBuilder.Entity<ServiceCatalogItem>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(128);
            e.Property(x => x.Code).HasMaxLength(32);
            e.HasIndex(x => new { x.ClinicId, x.SortOrder });
        });
        modelBuilder.Entity<BillToCompany>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(128);
            e.Property(x => x.FiscalNumber).HasMaxLength(32);
            e.Property(x => x.VatNumber).HasMaxLength(32);
            e.Property(x => x.Nui).HasMaxLength(32);
            e.HasIndex(x => new { x.ClinicId, x.SortOrder });
        });
        modelBuilder.Entity<ChangeLogEntry>(e =>
        {
            e.Property(x => x.EntityType).HasMaxLength(64);
            e.Property(x => x.EntityId).HasMaxLength(64);
            e.Property(x => x.Op).HasMaxLength(16);
            // The pull query ("changes after seq N") is the hot path.
            e.HasIndex(x => new { x.ClinicId, x.Seq });
        });
        modelBuilder.Entity<IdempotencyRecord>(e =>
        {
            e.Property(x => x.Key).HasMaxLength(200);
            e.Property(x => x.Method).HasMaxLength(16);
            e.Property(x => x.Path).HasMaxLength(256);
            // One record per (clinic, key). Concurrent inserts of the SAME key let one win.
            e.HasIndex(x => new { x.ClinicId, x.Key }).IsUnique();
        });
        modelBuilder.Entity<RefreshToken>(e =>
        {
            e.Property(x => x.TokenHash).HasMaxLength(64);      // sha256 hex
            e.Property(x => x.Username).HasMaxLength(64);
            e.Property(x => x.DisplayName).HasMaxLength(128);
            e.Property(x => x.RoleKey).HasMaxLength(32);
            e.HasIndex(x => x.TokenHash).IsUnique();             // lookup by presented token
        });
        modelBuilder.Entity<AuditLogEntry>(e =>
        {
            // Forensic log — entity shape for the read queries.
            e.HasKey(a => a.Id);
            e.Property(a => a.Actor).HasMaxLength(128);
            e.Property(a => a.Action).HasMaxLength(64);
            e.Property(a => a.EntityType).HasMaxLength(64);
            e.Property(a => a.EntityId).HasMaxLength(64);
            e.Property(a => a.Summary).HasMaxLength(512);
            e.HasIndex(a => new { a.ClinicId, a.At });           // per-clinic feed ordering
        });
        modelBuilder.Entity<NoteTemplate>(e =>
        {
            e.Property(t => t.Name).HasMaxLength(128);
            e.Property(t => t.BodySq).HasMaxLength(2048);
            e.Property(t => t.BodyEn).HasMaxLength(2048);
            e.HasIndex(t => new { t.ClinicId, t.SortOrder });
        });
        modelBuilder.Entity<PatientFile>(e =>
        {
            e.Property(f => f.FileName).HasMaxLength(256);
            e.Property(f => f.StoredName).HasMaxLength(256);
            e.Property(f => f.Fdi).HasMaxLength(2);              // FDI tooth number ("11") or null
            e.HasIndex(f => new { f.ClinicId, f.PatientId });
            e.HasIndex(f => new { f.ClinicId, f.PatientId, f.Fdi });
        });
        modelBuilder.Entity<WaitlistEntry>(e =>
        {
            e.Property(w => w.Name).HasMaxLength(128);
            e.Property(w => w.Note).HasMaxLength(256);
            e.HasIndex(w => new { w.ClinicId, w.Status });
        });
        modelBuilder.Entity<BlockedTime>(e =>
        {
            e.Property(b => b.Note).HasMaxLength(256);
            e.HasIndex(b => b.ClinicId);
        });
        modelBuilder.Entity<ClinicUser>(e =>
        {
            e.Property(u => u.Username).HasMaxLength(64);
            e.Property(u => u.DisplayName).HasMaxLength(128);
            e.Property(u => u.PasswordHash).HasMaxLength(256);
            e.Property(u => u.RoleKey).HasMaxLength(32);
            e.HasIndex(u => new { u.ClinicId, u.Username }).IsUnique();
        });
        modelBuilder.Entity<Clinic>(e =>
        {
            // Clinics are looked up by their owning Tenant — no DB-level relationship is
            // configured, so without this index every tenancy lookup full-scans the clinics
            // table. Platform-level (unscoped) — no ClinicId filter.
            e.HasIndex(c => c.TenantId);
        });
        modelBuilder.Entity<Tenant>(e =>
        {
            e.Property(t => t.Name).HasMaxLength(128);
            e.Property(t => t.SuspendReason).HasMaxLength(256);
            e.Property(t => t.PlatformDisabledModules).HasMaxLength(256);
            // One owner account → many tenancies; lookups filter by OwnerId.
            e.HasIndex(t => t.OwnerId);
        });
        modelBuilder.Entity<Plan>(e =>
        {
            e.Property(p => p.Key).HasMaxLength(32);
            e.Property(p => p.DisplayName).HasMaxLength(64);
            e.Property(p => p.IncludedModules).HasMaxLength(256);
            // The catalog is looked up by stable Key, so it must be unique.
            e.HasIndex(p => p.Key).IsUnique();
        });
        modelBuilder.Entity<Subscription>(e =>
        {
            e.Property(s => s.BillingCycle).HasMaxLength(16);
            // Subscription history per tenant — the "current" row is the open one (EndedOn == null).
            e.HasIndex(s => new { s.TenantId, s.EndedOn });
        });
        modelBuilder.Entity<PlatformUser>(e =>
        {
            e.Property(u => u.Username).HasMaxLength(64);
            e.Property(u => u.DisplayName).HasMaxLength(128);
            e.Property(u => u.PasswordHash).HasMaxLength(256);
            e.HasIndex(u => u.Username).IsUnique();
        });
        modelBuilder.Entity<PlatformAuditEntry>(e =>
        {
            e.Property(a => a.Actor).HasMaxLength(128);
            e.Property(a => a.Action).HasMaxLength(64);
            e.Property(a => a.Detail).HasMaxLength(2048);
            // Ordered by its monotonic sequence (Seq).
            e.HasIndex(a => a.Seq);
        });
        modelBuilder.Entity<LicenseGrant>(e =>
        {
            e.Property(g => g.KeyHash).HasMaxLength(64);
            // A presented key is resolved by its hash — must be unique and indexed.
            e.HasIndex(g => g.KeyHash).IsUnique();
            e.HasIndex(g => g.ClinicId);
            e.HasIndex(g => g.TenantId);
        });

        // ----- Global query filters: every clinic-owned query is tenant-scoped -----
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clr = entityType.ClrType;
            // Only types deriving from Entity get a filter; platform rows that are not Entity
            // subclasses are never filtered, not even for IsDeleted.
            if (!typeof(Entity).IsAssignableFrom(clr)) continue;

            // Base: a row exists (isn't soft-deleted).
            var entityParam = System.Linq.Expressions.Expression.Parameter(clr, "e");
            // The filter reads IsDeleted through EF.Property so it translates to SQL;
            // IgnoreQueryFilters() is the only way to see tombstones.
            System.Linq.Expressions.Expression filter =
                System.Linq.Expressions.Expression.Not(System.Linq.Expressions.Expression.Call(
                    typeof(Microsoft.EntityFrameworkCore.EF), nameof(Microsoft.EntityFrameworkCore.EF.Property),
                    [typeof(bool)], entityParam, System.Linq.Expressions.Expression.Constant(nameof(Entity.IsDeleted))));

            // Clinic-owned data is also scoped to the selected clinic. A request with no current clinic
            // (platform-level) sees no clinic-owned rows at all — fail closed.
            if (typeof(IClinicOwned).IsAssignableFrom(clr))
            {
                var clinicProp = System.Linq.Expressions.Expression.Call(
                    typeof(Microsoft.EntityFrameworkCore.EF), nameof(Microsoft.EntityFrameworkCore.EF.Property),
                    [typeof(Guid)], entityParam, System.Linq.Expressions.Expression.Constant(nameof(IClinicOwned.ClinicId)));
                // The closure captures this context's _clinic, so EF re-evaluates CurrentClinicId
                // per query rather than baking in the value at model build time. When it is null,
                // a Guid column never equals null, so the filter returns no rows.
                System.Linq.Expressions.Expression<Func<Guid?>> cur = () => _clinic.CurrentClinicId;
                // The clinic test is placed ahead of the deleted test, so the combined filter
                // reads "ClinicId == current AND NOT IsDeleted".
                filter = System.Linq.Expressions.Expression.AndAlso(
                    System.Linq.Expressions.Expression.Equal(
                        System.Linq.Expressions.Expression.Convert(clinicProp, typeof(Guid?)), cur.Body),
                    filter);
            }

            // Only one query filter applies to each entity type here, so this combined lambda is
            // the whole filter; any later HasQueryFilter call on the same type would replace it.
            modelBuilder.Entity(clr).HasQueryFilter(System.Linq.Expressions.Expression.Lambda(filter, entityParam));
        }
    }

    // A save the database refuses leaves nothing tracked, so none of it is sent again by a later
    // save on the same context.
    public override int SaveChanges()
    {
        // A journaled save holds the write lock from reading the highest Seq to its commit.
        using var journalLock = JournalChanges && Database.CurrentTransaction is null ? Database.BeginTransaction() : null;
        StampAndGuard();
        try { var saved = base.SaveChanges(); journalLock?.Commit(); return saved; }
        catch (DbUpdateException) { ChangeTracker.Clear(); throw; }
    }

    public override async System.Threading.Tasks.Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        System.Threading.CancellationToken cancellationToken = default)
    {
        await using var journalLock = JournalChanges && Database.CurrentTransaction is null
            ? await Database.BeginTransactionAsync(cancellationToken) : null;
        StampAndGuard();
        try
        {
            var saved = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
            if (journalLock is not null) await journalLock.CommitAsync(cancellationToken);
            return saved;
        }
        catch (DbUpdateException) { ChangeTracker.Clear(); throw; }
    }

    private void StampAndGuard()
    {
        // The guard runs first, before any stamping or tombstoning, so a refused save leaves
        // tracked entities and versions unchanged.
        GuardReadOnly();
        // Read once so every check below compares against the same clinic for the whole save.
        var currentClinic = _clinic.CurrentClinicId;

        // Versions are stamped here on save; sync-apply keeps the source's values verbatim.
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            // Entries in Unchanged or Detached state pass through untouched, so their Version is
            // never bumped.
            switch (entry.State)
            {
                case EntityState.Added:
                    // Incoming sync rows carry their own version — bumping one would echo.
                    if (!ApplyingSync)
                        entry.Entity.Version = 1;
                    break;
                case EntityState.Modified:
                    // Incoming sync rows carry the source's version verbatim; stamping +1 here
                    // would make every applied row look like a fresh local edit.
                    if (!ApplyingSync)
                        entry.Entity.Version++;
                    break;
                case EntityState.Deleted:
                    // Deletion is a soft flag, not a row removal: re-save as a tombstone so it
                    // propagates (the query filter then hides it from normal reads). A deliberate
                    // HardRemove is exempt — the row is removed physically, no tombstone.
                    if (!_physicalDeletes.Contains(entry.Entity))
                    {
                        entry.Entity.IsDeleted = true;
                        entry.Entity.Version++;
                        // Flipping to Modified makes EF issue an UPDATE instead of a DELETE, and
                        // the row still passes the tenant check below as a modification. Unlike
                        // the Modified case above, a tombstone bumps Version even while
                        // ApplyingSync is set.
                        entry.State = EntityState.Modified;
                    }
                    break;
            }
        }

        // The day keys (YYYYMMDD ints) track their timestamps on every write.
        foreach (var entry in ChangeTracker.Entries<Entity>())
        {
            // The day keys are recomputed on every add or update, so a caller-set
            // IssuedYmd/PaidYmd/RefundedYmd is always overwritten from the timestamp.
            if (entry.State is not (EntityState.Added or EntityState.Modified)) continue;
            switch (entry.Entity)
            {
                case Invoice x: x.IssuedYmd = Ymd(x.IssuedAt); break;
                case CreditNote x: x.IssuedYmd = Ymd(x.IssuedAt); break;
                case Payment x: x.PaidYmd = Ymd(x.PaidAt); break;
                case Refund x: x.RefundedYmd = Ymd(x.RefundedAt); break;
            }
        }

        // Record the change-log from the now-stamped state (versions final above), so the
        // log carries exactly what a pull would send.
        // New rows left without a clinic take the current one first, so the payload carries it.
        if (JournalChanges)
        {
            foreach (var owned in ChangeTracker.Entries<IClinicOwned>())
                if (owned.State == EntityState.Added && owned.Entity.ClinicId == Guid.Empty && currentClinic is not null)
                    owned.Entity.ClinicId = currentClinic.Value;
            AppendJournal();
        }

        // Clinic-scoped inserts must land in the one clinic this request is bound to.
        // A request with NO current clinic (platform/owner paths) may only create a clinic-owned row
        // for a CONCRETE clinic — never leave it without one.
        foreach (var entry in ChangeTracker.Entries<IClinicOwned>())
        {
            // Deleted entries are not checked here, so a HardRemove of another clinic's row
            // reaches the database unguarded; tombstones were already turned into Modified above
            // and are checked.
            if (entry.State == EntityState.Added)
            {
                // An empty ClinicId means "use the current clinic". A non-empty one is kept as is
                // when there is no current clinic, which lets platform paths write to a named
                // clinic.
                if (entry.Entity.ClinicId == Guid.Empty)
                {
                    if (currentClinic is null)
                        throw new InvalidOperationException(
                            "No clinic in context to stamp the tenant key on a new clinic-owned entity.");
                    entry.Entity.ClinicId = currentClinic.Value;
                }
                else if (currentClinic is not null && entry.Entity.ClinicId != currentClinic.Value)
                    throw new InvalidOperationException(
                        "Cross-tenant write blocked: the entity's ClinicId differs from the current clinic.");
            }
            else if (entry.State == EntityState.Modified
                && currentClinic is not null && entry.Entity.ClinicId != currentClinic.Value)
            {
                throw new InvalidOperationException(
                    "Cross-tenant write blocked: the entity's ClinicId differs from the current clinic.");
            }
        }

        // Cleared only when stamping finishes. If any check above throws, the HardRemove marks
        // stay for the next save on this context.
        _physicalDeletes.Clear();
    }

    /// <summary>
    /// Refuses a save made while a backup-restore is in progress: any added, modified or deleted
    /// entity outside <see cref="ReadOnlyAllowlist"/> makes the save throw a
    /// <see cref="ReadOnlyModeException"/> naming the refused entity types.
    /// </summary>
    private void GuardReadOnly()
    {
        // No wired state (null) counts as writable.
        if (ReadOnlyMode?.IsReadOnly != true) return;
        // Matched by exact runtime type, so a subclass of an allowlisted type is blocked. Every
        // blocked type is collected before throwing, so one exception names them all.
        var blocked = ChangeTracker.Entries()
            .Where(e => e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)
            .Select(e => e.Entity.GetType())
            .Where(t => !ReadOnlyAllowlist.Contains(t))
            .Select(t => t.Name)
            .Distinct()
            .ToList();
        if (blocked.Count > 0) throw new ReadOnlyModeException(blocked);
    }

    /// <summary>
    /// Diffs the pending changes of journaled (<see cref="IClinicOwned"/>) entities into
    /// <see cref="ChangeLog"/> rows, numbered on from the highest sequence so far. Deletions and
    /// tombstones are recorded as "delete"; a physical delete carries no payload.
    /// </summary>
    private void AppendJournal()
    {
        // Only IClinicOwned entities are journaled, so the platform entries in UnjournaledTypes
        // never get this far.
        var pending = ChangeTracker.Entries()
            .Where(e => e.Entity is IClinicOwned
                        && !UnjournaledTypes.Contains(e.Entity.GetType())
                        && (e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
            .Select(e =>
            {
                // A tombstone is still Modified, so IsDeleted is what makes it a "delete" rather
                // than an "update".
                var deleted = e.State == EntityState.Deleted || e.Entity is Entity { IsDeleted: true };
                var op = deleted ? "delete" : e.State == EntityState.Added ? "create" : "update";
                return (
                    Type: e.Entity.GetType().Name,
                    Id: ((Entity)e.Entity).Id.ToString(),
                    Op: op,
                    Payload: e.State == EntityState.Deleted
                        ? null
                        : System.Text.Json.JsonSerializer.Serialize(e.Entity, e.Entity.GetType(), JournalJson));
            })
            .ToList();
        if (pending.Count == 0) return;

        // Seq is computed from the highest stored value, read inside the save's write transaction,
        // so two contexts saving at once cannot hand out the same numbers. For example, if the max
        // is 41, a save of three changes writes 42, 43 and 44.
        var seq = ChangeLog.Any() ? ChangeLog.Max(c => c.Seq) : 0L;
        // One timestamp for the whole save, so every entry from a single SaveChanges shares At.
        var at = DateTimeOffset.UtcNow;
        foreach (var (type, id, op, payload) in pending)
        {
            // Entries are added while still inside SaveChanges; EF picks them up because
            // DetectChanges runs before the actual write.
            ChangeLog.Add(new ChangeLogEntry
            {
                Seq = ++seq,
                EntityType = type,
                EntityId = id,
                Op = op,
                At = at,
                Payload = payload,
            });
        }
    }

    /// <summary>Entity types the read-only guard lets through (see
    /// <see cref="GuardReadOnly"/>).</summary>
    private static readonly HashSet<Type> ReadOnlyAllowlist =
    [
        typeof(ClinicSettings),
        typeof(RefreshToken), typeof(AuditLogEntry), typeof(ChangeLogEntry),
        typeof(LicenseGrant),
        typeof(PlatformAuditEntry),
    ];

    /// <summary>
    /// Entity types whose own writes are deliberately NOT journaled into <see cref="ChangeLog"/>: the
    /// log can't journal itself (infinite feedback), the rest are per-clinic/local-only metadata that
    /// never replicates (refresh tokens, the counters, idempotency records) and Audit (its own
    /// store). Matched by EXACT type, so a subclass is not matched.
    /// </summary>
    private static readonly HashSet<Type> UnjournaledTypes =
    [
        typeof(ChangeLogEntry), typeof(AuditLogEntry), typeof(RefreshToken),
        typeof(InvoiceNumberCounter),
        typeof(CashboxZCounter),
        typeof(ClinicSettings), typeof(ClinicUser), typeof(InvoiceTemplate), typeof(IdempotencyRecord),
        // Platform-level: listed for parity.
        typeof(Tenant), typeof(Plan), typeof(Subscription), typeof(PlatformUser), typeof(PlatformAuditEntry),
        typeof(LicenseGrant),
    ];

    /// <summary>
    /// Serializer for journal payloads — reference cycles are ignored.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JournalJson = new()
    {
        ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
    };

    /// <summary>
    /// The UTC calendar day of <paramref name="at"/> as a YYYYMMDD int — the value the *Ymd
    /// day-key columns hold.
    /// </summary>
    internal static int Ymd(DateTimeOffset at)
    {
        // The UTC date is used, not the local one. For example, 2024-03-01T00:30+02:00 falls on
        // 2024-02-29 in UTC and gives 20240229.
        var d = at.UtcDateTime;
        // Year*10000 + Month*100 + Day keeps numeric order equal to calendar order, so range
        // queries on the int work directly. For example, 2024-12-05 gives 20241205.
        return d.Year * 10000 + d.Month * 100 + d.Day;
    }

    /// <summary>DateOnly sibling of <see cref="Ymd(DateTimeOffset)"/>.</summary>
    internal static int Ymd(DateOnly d) => d.Year * 10000 + d.Month * 100 + d.Day;
}
