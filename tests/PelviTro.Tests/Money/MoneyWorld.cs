using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Identity;
using PelviTro.Domain.Patients;
using PelviTro.Domain.Tenancy;
using PelviTro.Infrastructure.Persistence;

namespace PelviTro.Tests.Money;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// Settable so a test can issue or pay on any chosen date.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>One clinic on a real SQLite file with the money services wired as the program wires them.</summary>
internal sealed class MoneyWorld : IDisposable
{
    /// <summary>
    /// All invoice and credit-note numbers in these tests carry 2026, the year of this date.
    /// </summary>
    public static readonly DateTimeOffset Today = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
    public TestDb T { get; } = new();
    public TestClock Clock { get; } = new(Today);
    public CurrentUser User { get; } = new();
    public PelviTroDbContext Db { get; private set; } = null!;
    public EfPeriodLockService Locks { get; private set; } = null!;
    public EfCashboxService Cashbox { get; private set; } = null!;
    public EfInvoiceService Invoices { get; private set; } = null!;
    public EfPaymentService Payments { get; private set; } = null!;
    public EfCreditNoteService Credits { get; private set; } = null!;

    /// <summary>
    /// A null regime leaves the clinic without a settings row.
    /// </summary>
    public MoneyWorld(VatRegime? regime = VatRegime.Registered) { UseClinic(Guid.NewGuid(), regime); }

    /// <summary>Switches to <paramref name="clinicId"/> with a fresh context and services.</summary>
    public void UseClinic(Guid clinicId, VatRegime? regime = VatRegime.Registered)
    {
        // Null on the first call. Later calls dispose the previous clinic's context before
        // switching.
        Db?.Dispose();
        // Set before Open, so the fresh context and everything written through it belong to this
        // clinic.
        T.Clinic.CurrentClinicId = clinicId;
        Db = T.Open();
        if (regime is { } r) { Db.ClinicSettings.Add(new ClinicSettings { VatRegime = r }); Db.SaveChanges(); }
        Locks = new EfPeriodLockService(Db, Clock);
        Cashbox = new EfCashboxService(Db, Clock, periodLocks: Locks);
        // One allocator serves both invoices and credit notes, which keep separate INV and CN
        // sequences.
        var numbers = new EfInvoiceNumberAllocator(Db, Clock);
        Invoices = new EfInvoiceService(Db, numbers, Clock, periodLocks: Locks, currentUser: User);
        // The cashbox is passed in so that a cash payment can open its own till session.
        Payments = new EfPaymentService(Db, Clock, periodLocks: Locks, cashbox: Cashbox);
        Credits = new EfCreditNoteService(Db, numbers, Clock, periodLocks: Locks);
    }

    public Guid Patient(string first, string last)
    {
        // A random 8-character code keeps several patients in one clinic distinct.
        var p = new Patient { FirstName = first, LastName = last, Code = Guid.NewGuid().ToString("N")[..8] };
        Db.Patients.Add(p); Db.SaveChanges();
        return p.Id;
    }

    public Guid Dentist(string name)
    {
        var u = new ClinicUser { Username = name, DisplayName = name, RoleKey = "dentist" };
        Db.Users.Add(u); Db.SaveChanges();
        return u.Id;
    }

    /// <summary>Issues an invoice on <paramref name="at"/> (default today) by <paramref name="provider"/>.</summary>
    public Task<InvoiceResult> IssueAsync(Guid patient, decimal price, TaxTreatment tax = TaxTreatment.Exempt,
        DateTimeOffset? at = null, Guid? provider = null, string what = "Mbushje", Discount? discount = null)
    {
        // The clock is reset on every call. It stays at this date afterwards, so later payments
        // are dated here too.
        Clock.Now = at ?? Today;
        // Without a provider, the signed-in user is cleared, and the invoice shows as "—" in the
        // reports.
        if (provider is { } id) User.Set(id); else User.Clear();
        return Invoices.IssueAsync(patient, [new InvoiceLineInput(what, price, 1, tax)], discount ?? Discount.None);
    }

    public void Dispose() { Db.Dispose(); T.Dispose(); }
}
