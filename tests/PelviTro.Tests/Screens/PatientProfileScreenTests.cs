using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Screens;

/// <summary>The patient profile as the program builds it, on a demo-seeded SQLite file.</summary>
public sealed class PatientProfileScreenTests : IDisposable
{
    private readonly TestDb _t = new();
    private readonly string _files = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"pelvitro-files-{Guid.NewGuid():N}")).FullName;
    private readonly TestFiles _saved = new();
    private readonly ServiceProvider _sp;
    private readonly IServiceScope _scope;

    public PatientProfileScreenTests()
    {
        var services = new ServiceCollection();
        DesktopServices.Register(services);
        services.AddSingleton(new DbContextOptionsBuilder<PelviTroDbContext>().UseSqlite($"Data Source={_t.Path}").Options);
        services.AddSingleton<IFileSaveService>(_saved);
        // This is scoped so it shares the scope's DbContext. Stored files go in the same temp
        // folder the seed writes to.
        services.AddScoped<IPatientFileService>(sp => new EfPatientFileService(sp.GetRequiredService<PelviTroDbContext>(), _files, TimeProvider.System));
        _sp = services.BuildServiceProvider();
        // This is set before the scope is created and the seed runs, so the seed and later queries
        // all use the same current clinic.
        _sp.GetRequiredService<ClinicContext>().CurrentClinicId = Guid.NewGuid();
        _scope = _sp.CreateScope();
        // The seed writes its demo files into _files, the folder the file service above reads.
        DemoSeed.SeedClinicalDemo(Db, new Pbkdf2PasswordHasher(), _files);
    }

    public void Dispose()
    {
        _scope.Dispose();
        _sp.Dispose();
        _t.Dispose();
        Directory.Delete(_files, true);
    }

    private PelviTroDbContext Db => _scope.ServiceProvider.GetRequiredService<PelviTroDbContext>();

    /// <summary>
    /// Each call signs in a user with new ids. The role defaults to owner, and a custom role key
    /// can be passed instead.
    /// </summary>
    private PatientProfileViewModel Open(Guid patientId, string role = "owner") => App.CreatePatientProfile(_scope.ServiceProvider,
        new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", role, Guid.NewGuid(), false), patientId);

    /// <summary>
    /// The profile loads in the background. This polls every 20 ms up to 200 times, about 4
    /// seconds, then asserts once more, so a timeout fails as an assertion.
    /// </summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task Profile_loads_a_seeded_patients_timeline()
    {
        var vlora = Db.Patients.Single(p => p.FirstName == "Vlora");
        var vm = Open(vlora.Id);

        await Until(() => vm.HasData && vm.HasTimeline && vm.HasDocuments);
        Assert.Contains("Vlora", vm.FullName);
        Assert.Contains(vm.Timeline.SelectMany(g => g.Files), f => f.FileName == "rtg-periapikale-36.png");
        // Timeline groups must already be ordered newest day first.
        Assert.Equal(vm.Timeline.Select(g => g.Day).OrderByDescending(d => d), vm.Timeline.Select(g => g.Day));
    }

    [Fact]
    public async Task Medical_history_edit_with_an_allergy_raises_an_alert()
    {
        // AsEnumerable makes the case-insensitive Contains run in memory. Both spellings are
        // checked.
        var patient = Db.Patients.AsEnumerable().First(p => (p.Allergies ?? "").Contains("Penicilin", StringComparison.OrdinalIgnoreCase)
            || (p.Allergies ?? "").Contains("Penicillin", StringComparison.OrdinalIgnoreCase));
        var vm = Open(patient.Id);
        await Until(() => vm.HasData);

        vm.OpenMedicalEditorCommand.Execute(null);
        var editor = Assert.IsType<MedicalHistoryEditorViewModel>(vm.MedicalEditor);
        editor.AddMedicationCommand.Execute(null);
        editor.Medications[^1].Name = "Amoxicillin 500 mg";
        await vm.SaveMedicalHistoryCommand.ExecuteAsync(null);

        Assert.False(vm.IsMedicalEditorOpen);
        // Saving the history with a new medication must produce exactly one allergy alert, and
        // that alert is critical.
        var alert = Assert.Single(vm.MedicalAlerts, a => a.Code == "allergy");
        Assert.True(alert.IsCritical);
        Assert.Contains("Amoxicillin 500 mg", vm.CurrentMedications);
    }

    [Fact]
    public void Condition_alerts_fire_only_for_a_procedure_that_needs_them()
    {
        var h = new PelviTro.Domain.Patients.MedicalHistory
        {
            Conditions = PelviTro.Domain.Patients.MedicalConditions.Anticoagulated | PelviTro.Domain.Patients.MedicalConditions.Antiresorptive,
        };
        h.Medications.Add(new PelviTro.Domain.Patients.PatientMedication { Name = "Warfarin" });
        // With no planned procedure (default), no alerts come back, even with both conditions and
        // a listed medication.
        Assert.Empty(PelviTro.Domain.Prescriptions.MedicalAlertEngine.Evaluate(h, null, default, null));
        // For an extraction with an extra drug, the codes come back in this exact order.
        Assert.Equal(["interaction", "bleeding", "mronj"], PelviTro.Domain.Prescriptions.MedicalAlertEngine
            .Evaluate(h, null, PelviTro.Domain.Prescriptions.PlannedProcedure.Extraction, ["Ibuprofen 400 mg"]).Select(a => a.Code));
    }

    [Fact]
    public async Task A_receipt_pdf_is_produced_for_an_invoice()
    {
        var invoice = Db.Invoices.AsEnumerable().First();
        var vm = Open(invoice.PatientId);
        await Until(() => vm.HasInvoices);

        var row = vm.Invoices.Single(i => i.Id == invoice.Id);
        await row.ReceiptCommand.ExecuteAsync(null);

        // Exactly one save. The name has no extension.
        var (name, _, bytes) = Assert.Single(_saved.Saved);
        Assert.Equal($"Receipt-{invoice.Number}", name);
        // The file must start with the PDF header. Latin1 maps each byte to one char, so searching
        // the whole file for the number works.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Contains(invoice.Number, System.Text.Encoding.Latin1.GetString(bytes));
        Assert.Contains(name, vm.ExportMessage);
    }

    [Fact]
    public async Task The_owner_is_offered_pay_void_and_correction_and_a_refused_void_shows_its_reason()
    {
        var invoice = Db.Invoices.AsEnumerable().First(i => i.Status is PelviTro.Domain.Billing.InvoiceStatus.Issued or PelviTro.Domain.Billing.InvoiceStatus.PartiallyPaid);
        // A 1-unit payment makes the invoice paid in part, which is why the void below is refused.
        await _scope.ServiceProvider.GetRequiredService<IPaymentService>().PayAsync(invoice.Id, 1m, PelviTro.Domain.Billing.PaymentMethod.Cash);
        var vm = Open(invoice.PatientId);
        await Until(() => vm.HasInvoices);

        var row = vm.Invoices.Single(i => i.Id == invoice.Id);
        Assert.Equal((true, true, true), (row.CanPay, row.CanVoid, row.CanCorrect));
        await row.VoidCommand.ExecuteAsync(null);
        // The refusal reason is shown through ExportMessage, taken from the localized strings.
        Assert.Equal(_scope.ServiceProvider.GetRequiredService<ILocalizationService>()["Invoice.voidBlockedPaid"], vm.ExportMessage);

        // A custom role without payment.take and invoice.void is offered none of them.
        var role = await _scope.ServiceProvider.GetRequiredService<ICustomRoleService>().CreateAsync("Pritje", ["patients.read"], "reception");
        var limited = Open(invoice.PatientId, role);
        await Until(() => limited.HasInvoices);
        var limitedRow = limited.Invoices.Single(i => i.Id == invoice.Id);
        Assert.Equal((false, false, false), (limitedRow.CanPay, limitedRow.CanVoid, limitedRow.CanCorrect));

        // Once the invoice's month is closed, the owner's void is refused with a period message.
        // That message is a fixed English string, not a localized one.
        await _scope.ServiceProvider.GetRequiredService<IPeriodLockService>().CloseAsync(invoice.IssuedAt.Year, invoice.IssuedAt.Month, null);
        await row.VoidCommand.ExecuteAsync(null);
        Assert.Equal($"Period {invoice.IssuedAt:yyyy-MM} is closed.", vm.ExportMessage);
    }

    [Fact]
    public async Task An_invoice_voided_from_the_profile_offers_neither_pay_nor_void()
    {
        // An invoice with a payment can't be voided; one without can.
        var invoice = Db.Invoices.Where(i => !Db.Payments.Any(p => p.InvoiceId == i.Id)).AsEnumerable()
            .First(i => i.Status == PelviTro.Domain.Billing.InvoiceStatus.Issued);
        var vm = Open(invoice.PatientId);
        await Until(() => vm.HasInvoices);

        var row = vm.Invoices.Single(i => i.Id == invoice.Id);
        // A reason is filled in before voiding.
        row.Reason = "Gabim";
        await row.VoidCommand.ExecuteAsync(null);
        // The row is looked up again because the list is rebuilt after the void.
        var voided = vm.Invoices.Single(i => i.Id == invoice.Id);
        Assert.Equal(("Voided", false, false), (voided.Status, voided.CanPay, voided.CanVoid));
    }

    [Fact]
    public async Task Under_an_expired_licence_an_unpaid_invoice_offers_neither_pay_nor_void()
    {
        var invoice = Db.Invoices.Where(i => !Db.Payments.Any(p => p.InvoiceId == i.Id)).AsEnumerable()
            .First(i => i.Status == PelviTro.Domain.Billing.InvoiceStatus.Issued);
        // The licence state is set on the root holder before the profile opens, so the rows are
        // built under it.
        _sp.GetRequiredService<LicenseStateHolder>().Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var vm = Open(invoice.PatientId);
        await Until(() => vm.HasInvoices);

        var row = vm.Invoices.Single(i => i.Id == invoice.Id);
        Assert.Equal((false, false), (row.CanPay, row.CanVoid));
    }

    [Fact]
    public async Task A_card_refund_from_a_paid_invoice_is_stored_as_card()
    {
        var invoice = Db.Invoices.AsEnumerable().First(i => i.Status == PelviTro.Domain.Billing.InvoiceStatus.FullyPaid);
        var vm = Open(invoice.PatientId);
        await Until(() => vm.HasInvoices);

        // A credit note leaves the paid money over, which is refunded.
        var row = vm.Invoices.Single(i => i.Id == invoice.Id);
        // A credit note for 5 on a fully paid invoice leaves 5 paid over the total. That 5 is then
        // refunded.
        row.CorrectionAmount = "5";
        await row.CreditCommand.ExecuteAsync(null);
        // The row is looked up again because the credit note rebuilds the list.
        row = vm.Invoices.Single(i => i.Id == invoice.Id);
        (row.CorrectionAmount, row.RefundMethodIndex) = ("5", 1);
        await row.RefundCommand.ExecuteAsync(null);

        // RefundMethodIndex 1 must be stored as Card.
        Assert.Equal(PelviTro.Domain.Billing.PaymentMethod.Card, Db.Refunds.AsNoTracking().Single(r => r.InvoiceId == invoice.Id).Method);
    }

    [Fact]
    public async Task A_stored_perio_exam_prints_the_figures_of_its_probed_sites()
    {
        // Stored as the visit stores it: every tooth, unprobed sites at 0.
        var patient = Db.Patients.First();
        // Tooth 16 has two probed sites, 6 and 3, so the mean is (6+3)/2 = 4.5 mm. One of those
        // two sites bleeds, which gives 50%. Zeros count as not probed, so tooth 17 has no probed
        // site.
        await _scope.ServiceProvider.GetRequiredService<IPerioExamService>().SaveAsync(patient.Id, """
            {"16":{"B":[6,3,0],"L":[0,0,0],"BopB":[false,true,false],"BopL":[false,false,false],"Rec":0,"Mob":0,"Furc":0},
             "17":{"B":[0,0,0],"L":[0,0,0],"BopB":[false,false,false],"BopL":[false,false,false],"Rec":0,"Mob":0,"Furc":0}}
            """, null);
        var vm = Open(patient.Id);
        await Until(() => vm.HasPerioHistory);

        await Assert.Single(vm.PerioHistory).PrintCommand.ExecuteAsync(null);

        var pdf = System.Text.Encoding.Latin1.GetString(Assert.Single(_saved.Saved).Content);
        Assert.Contains("(4.5 mm) Tj", pdf);
        Assert.Contains("(50%) Tj", pdf);
        var notProbed = _scope.ServiceProvider.GetRequiredService<ILocalizationService>()["Visit.perio.notProbed"];
        // Exactly one "not probed" line, for tooth 17 alone.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(pdf, System.Text.RegularExpressions.Regex.Escape($"({notProbed}) Tj")));
    }

    [Fact]
    public async Task File_viewer_annotations_round_trip()
    {
        var vlora = Db.Patients.Single(p => p.FirstName == "Vlora");
        var vm = Open(vlora.Id);
        await Until(() => vm.HasDocuments);

        vm.Documents.Single(d => d.FileName == "rtg-periapikale-36.png").PrimaryCommand.Execute(null);
        var viewer = Assert.IsType<PatientFileViewerViewModel>(vm.SelectedFileViewer);
        Assert.Equal("Lezion periapikal", Assert.Single(viewer.Markers).Label);
        viewer.MarkerLabel = "Karies";
        viewer.AddBox(0.1, 0.2, 0.15, 0.1);
        viewer.Fdi = "37";
        await viewer.SaveCommand.ExecuteAsync(null);

        var stored = (await _scope.ServiceProvider.GetRequiredService<IPatientFileService>().ListAsync(vlora.Id))
            .Single(f => f.FileName == "rtg-periapikale-36.png");
        // The stored annotations decode to the viewer's list: the seeded marker first, the new box
        // after it.
        Assert.Equal(viewer.Annotations, FileAnnotationCodec.Decode(stored.Annotations));
        Assert.Equal(["Lezion periapikal", "Karies"], FileAnnotationCodec.Decode(stored.Annotations).Select(a => a.Label));
        Assert.Equal("37", stored.Fdi);
        viewer.CloseCommand.Execute(null);
        Assert.False(vm.IsFileViewerOpen);
    }
}
