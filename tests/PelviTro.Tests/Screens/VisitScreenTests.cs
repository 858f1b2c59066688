using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelviTro.Application;
using PelviTro.Application.Abstractions;
using PelviTro.Desktop;
using PelviTro.Desktop.Composition;
using PelviTro.Desktop.ViewModels;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Charting;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using PelviTro.Tests.Desktop;
using Xunit;

namespace PelviTro.Tests.Screens;

public class VisitScreenTests
{
    /// <summary>A clinic with demo data, signed in as its owner; each Visit() is a new window scope.</summary>
    private sealed class Clinic : IDisposable
    {
        /// <summary>
        /// Disposed last, after the scopes and the provider that use it.
        /// </summary>
        private readonly TestDb _db = new();
        private readonly ServiceProvider _sp;
        private readonly List<IServiceScope> _scopes = [];
        public AuthenticatedUser Owner { get; }
        public Guid PatientId { get; }

        public Clinic()
        {
            _sp = DesktopTestServices.On(_db.Path);
            using var scope = _sp.CreateScope();
            // A constructor cannot await, so setup and the patient lookup block on their tasks.
            var setup = scope.ServiceProvider.GetRequiredService<ISetupService>().CompleteAsync(new SetupRequest(Guid.Empty,
                "Klinika", "Klinika SHPK", "Adresa", "", "EUR", "Owner", "owner", "owner-pass-1", true)).GetAwaiter().GetResult();
            // Only the clinic id comes from setup. The user id is new and unrelated to the owner
            // account that was created.
            Owner = new AuthenticatedUser(Guid.NewGuid(), "owner", "Owner", "owner", setup.ClinicId, false);
            _ = new MoneyFormatter("EUR");
            // Throws if setup seeded no patient.
            PatientId = scope.ServiceProvider.GetRequiredService<IPatientRepository>().SearchAsync(null, 1)
                .GetAwaiter().GetResult()[0].Id;
        }

        public async Task<VisitViewModel> Visit()
        {
            // The scope outlives this method because the returned view model uses it. It is
            // disposed with the clinic.
            var scope = _sp.CreateScope();
            _scopes.Add(scope);
            var vm = App.CreateVisit(scope.ServiceProvider, Owner, null);
            await vm.OpenForPatientAsync(PatientId, null);
            return vm;
        }

        public PelviTroDbContext Db() => _sp.CreateScope().ServiceProvider.GetRequiredService<PelviTroDbContext>();

        public LicenseStateHolder Licence => _sp.GetRequiredService<LicenseStateHolder>();

        /// <summary>
        /// Scopes are disposed before the provider that created them, and the database goes last.
        /// </summary>
        public void Dispose()
        {
            foreach (var s in _scopes) s.Dispose();
            _sp.Dispose();
            _db.Dispose();
        }
    }

    [Fact]
    public async Task Completing_a_visit_with_a_discounted_cart_issues_the_invoice_and_takes_the_payment()
    {
        using var clinic = new Clinic();
        var vm = await clinic.Visit();
        // A service that is not tooth-scoped can be added without picking a tooth first.
        var service = vm.Services.First(s => !s.ToothScoped);
        vm.SelectedService = service;
        vm.QtyText = "2";
        vm.AddProcedureCommand.Execute(null);
        // A bare number is read as a percent discount, which matches the Percent 10 expected
        // below.
        vm.DiscountText = "10";
        await vm.CompleteVisitCommand.ExecuteAsync(null);

        // The same calculator in ExcludesVat mode gives the expected figures. This checks what the
        // view model passes in (quantity, discount, mode), not the arithmetic itself.
        var expected = CartCalculator.Compute([new CartLine(service.Price, 2, service.Tax)],
            new Discount(DiscountKind.Percent, 10m), PricingMode.ExcludesVat);
        using var db = clinic.Db();
        var invoice = await db.Invoices.SingleAsync(i => i.Number == vm.InvoiceNumber);
        Assert.Equal(expected.Grand, invoice.Grand);
        Assert.Equal(expected.Discount, invoice.Discount);
        Assert.Equal(InvoiceStatus.FullyPaid, invoice.Status);
        Assert.True(vm.IsCompleted);
        Assert.False(vm.CanAddProcedure);
    }

    [Fact]
    public async Task A_quantity_raised_in_the_cart_is_invoiced_on_the_line_and_in_the_total()
    {
        using var clinic = new Clinic();
        var vm = await clinic.Visit();
        var service = vm.Services.First(s => !s.ToothScoped);
        vm.SelectedService = service;
        vm.AddProcedureCommand.Execute(null);
        // This raises the quantity from 1 to 2.
        Assert.Single(vm.Cart).QtyUpCommand.Execute(null);
        await vm.CompleteVisitCommand.ExecuteAsync(null);

        var expected = CartCalculator.Compute([new CartLine(service.Price, 2, service.Tax)], Discount.None, PricingMode.ExcludesVat);
        using var db = clinic.Db();
        var invoice = await db.Invoices.Include(i => i.Lines).SingleAsync(i => i.Number == vm.InvoiceNumber);
        Assert.Equal((2, expected.Grand), (Assert.Single(invoice.Lines).Quantity, invoice.Grand));
    }

    [Fact]
    public async Task Under_an_expired_licence_the_visit_shows_its_cart_and_offers_no_save_and_invoice()
    {
        using var clinic = new Clinic();
        var saved = await clinic.Visit();
        saved.SelectedService = saved.Services.First(s => !s.ToothScoped);
        saved.AddProcedureCommand.Execute(null);
        await saved.SaveVisitCommand.ExecuteAsync(null);
        int Invoices() { using var db = clinic.Db(); return db.Invoices.Count(); }
        var before = Invoices();

        // The licence expires between two windows. Only the second window, opened after this, is
        // tested under it.
        clinic.Licence.Set(new LicenseSnapshot(LicenseStatus.Expired, null, null, null));
        var vm = await clinic.Visit();
        Assert.Single(vm.Cart);
        Assert.False(vm.CanEditCart);
        // Completing is refused silently: the visit is not completed and no invoice is added.
        await vm.CompleteVisitCommand.ExecuteAsync(null);
        Assert.Equal((false, before), (vm.IsCompleted, Invoices()));
    }

    [Fact]
    public async Task A_charted_condition_and_the_draft_survive_a_reload()
    {
        using var clinic = new Clinic();
        var vm = await clinic.Visit();
        vm.ConditionTools.Single(t => t.Condition == ToothCondition.Caries).ArmCommand.Execute(null);
        var fdi = vm.UpperTeeth.First(t => t.Condition == ToothCondition.None).Fdi;
        vm.UpperTeeth.Single(t => t.Fdi == fdi).ClickCommand.Execute(null);
        // A manual procedure takes the selected tooth, so the line carries that FDI number.
        vm.ManualProcedureName = "Konsultë";
        vm.PriceText = "20";
        vm.AddProcedureCommand.Execute(null);
        vm.Notes = "Dhimbje";
        vm.DiscountText = "10";
        await vm.SaveVisitCommand.ExecuteAsync(null);

        var again = await clinic.Visit();
        Assert.Equal(ToothCondition.Caries, again.UpperTeeth.Single(t => t.Fdi == fdi).Condition);
        Assert.Equal(("Dhimbje", 10m, true), (again.Notes, decimal.Parse(again.DiscountText, CultureInfo.InvariantCulture), again.DiscountIsPercent));
        var line = Assert.Single(again.Cart);
        Assert.Equal(("Konsultë", 20m, fdi), (line.Label, line.Price, line.Teeth));
        // Undo history is not kept across a reload.
        Assert.False(again.CanUndoChart);
    }

    [Fact]
    public async Task A_treatment_is_billed_in_treatment_mode_only_and_undo_takes_it_back()
    {
        using var clinic = new Clinic();
        var vm = await clinic.Visit();
        var extraction = vm.ConditionTools.Single(t => t.Condition == ToothCondition.Extracted);

        // Existing mode records the extraction without billing it. Treatment mode bills it.
        vm.SetExistingModeCommand.Execute(null);
        extraction.ArmCommand.Execute(null);
        var teeth = vm.LowerTeeth.Where(t => t.Condition == ToothCondition.None).Take(2).ToList();
        teeth[0].ClickCommand.Execute(null);
        Assert.Empty(vm.Cart);

        vm.SetTreatmentModeCommand.Execute(null);
        teeth[1].ClickCommand.Execute(null);
        // The treatment may open the plan flip instead of adding to the cart, and either result
        // counts as one.
        Assert.Equal(1, vm.Cart.Count + (vm.IsPlanFlipOpen ? 1 : 0));
        vm.CancelPlanFlipCommand.Execute(null);

        // Undo reverts only the latest charting and its cart line. The earlier extraction stays.
        vm.UndoChartCommand.Execute(null);
        Assert.Empty(vm.Cart);
        Assert.Equal(ToothCondition.None, teeth[1].Condition);
        Assert.Equal(ToothCondition.Extracted, teeth[0].Condition);
    }

    [Fact]
    public async Task The_perio_tab_computes_its_figures_from_the_probed_sites()
    {
        using var clinic = new Clinic();
        var vm = await clinic.Visit();
        vm.ShowPerioCommand.Execute(null);
        // With nothing probed, each figure shows as zero.
        Assert.Equal(("0.0", "0%", "0"), (vm.PerioMeanPpd, vm.PerioBop, vm.PerioDeep));
        var tooth = vm.PerioUpper[0];
        tooth.Buccal[0].SetDepth(6);
        tooth.Buccal[1].SetDepth(3);
        tooth.Buccal[2].SetDepth(5);
        // In BOP mode a tap marks bleeding instead of setting a depth.
        vm.SetPerioBopModeCommand.Execute(null);
        tooth.Buccal[1].TapCommand.Execute(null);
        tooth.CycleMobilityCommand.Execute(null);

        // 5 mm is below the deep threshold, 6 mm is deep.
        Assert.Equal(("4.7", "33%", "1", "1"), (vm.PerioMeanPpd, vm.PerioBop, vm.PerioDeep, vm.PerioMob));
        Assert.Equal("6", tooth.Cal);
    }

    [Fact]
    public async Task A_medication_the_patient_is_allergic_to_raises_a_critical_alert_on_the_visit()
    {
        using var c = new Clinic();
        using (var db = c.Db())
        {
            // The allergy and the medication name differ as text, so this alert does not depend on
            // a literal name match.
            db.Patients.Single(p => p.Id == c.PatientId).Allergies = "Penicillin";
            db.SaveChanges();
        }
        // The medication is saved straight through the service on its own context, before the
        // visit window opens.
        using (var scope = c.Db())
            await new EfMedicalHistoryService(scope, TimeProvider.System).SaveAsync(new MedicalHistoryData(c.PatientId, 0, 0, 0, null,
                [new PatientMedicationData("Amoxicillin", "500 mg", null)], null, null), "Owner");

        var vm = await c.Visit();

        Assert.Contains(vm.Alerts, a => a.IsCritical && a.Code == "allergy");
        Assert.True(vm.HasCriticalAlert);
    }

    [Fact]
    public async Task An_extraction_in_the_cart_raises_the_bleeding_alert_of_an_anticoagulated_patient()
    {
        using var c = new Clinic();
        using (var scope = c.Db())
            await new EfMedicalHistoryService(scope, TimeProvider.System).SaveAsync(new MedicalHistoryData(c.PatientId,
                (int)PelviTro.Domain.Patients.MedicalConditions.Anticoagulated, 0, 0, null,
                [new PatientMedicationData("Warfarin", "5 mg", null)], null, null), "Owner");
        var vm = await c.Visit();
        // Anticoagulation alone does not raise this alert. It needs an extraction in the cart.
        Assert.DoesNotContain(vm.Alerts, a => a.Code == "bleeding");

        // The surgery service is tooth-scoped, so a tooth must be selected before it is added.
        vm.LowerTeeth[0].ClickCommand.Execute(null);
        vm.SelectedService = vm.Services.First(s => s.Category == "Surgery" && s.ToothScoped);
        vm.AddProcedureCommand.Execute(null);
        Assert.Contains(vm.Alerts, a => a.Code == "bleeding");

        // Alerts follow the cart, so removing the line clears the bleeding alert.
        Assert.Single(vm.Cart).RemoveCommand.Execute(null);
        Assert.DoesNotContain(vm.Alerts, a => a.Code == "bleeding");
    }
}
