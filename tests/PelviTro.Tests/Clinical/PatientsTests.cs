using Microsoft.EntityFrameworkCore;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Prescriptions;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Clinical;

/// <summary>A migrated SQLite file with a current clinic, for the clinical tests.</summary>
internal static class Clinic
{
    public static TestDb Db()
    {
        var t = new TestDb();
        t.Clinic.CurrentClinicId = Guid.NewGuid();
        return t;
    }

    /// <summary>
    /// Only the names, phone and allergies are set; the other two inputs stay null.
    /// </summary>
    public static Task<Guid> PatientAsync(PelviTroDbContext db, string first, string last, string phone = "", string? allergies = null) =>
        new EfPatientRepository(db).CreateAsync(new CreatePatientInput(first, last, phone, null, null, allergies));
}

public class PatientsTests
{
    [Fact]
    public async Task Patient_is_created_edited_and_found_by_name_phone_and_code()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var repo = new EfPatientRepository(db);
        // Codes are numbered per database, so the first patient here is P-0001.
        var a = await Clinic.PatientAsync(db, "Ëlira", "Berisha", "+383 44 123 456");
        var b = await Clinic.PatientAsync(db, "Arben", "Krasniqi", "049 555 777");

        // Codes follow creation order, so the second patient is P-0002.
        Assert.Equal("P-0002", (await repo.GetAsync(b))!.Code);
        // Search ignores case and diacritics, so "elira" finds Ëlira.
        Assert.Equal(a, Assert.Single(await repo.SearchAsync("elira")).Id);
        Assert.Equal(a, Assert.Single(await repo.SearchAsync("38344123456")).Id);   // digits only, other separators
        Assert.Equal(b, Assert.Single(await repo.SearchAsync("P-0002")).Id);

        // The household name is trimmed, as ListHouseholdsAsync shows.
        var household = await repo.CreateHouseholdAsync(" Berisha ");
        // Naming a patient as their own guardian is ignored; GuardianPatientId reads back null.
        await repo.UpdateAsync(a, new CreatePatientInput("Elira", "Gashi", "044 1", null, null, "Latex", HouseholdId: household, GuardianPatientId: a));
        var edit = (await repo.GetForEditAsync(a))!;
        Assert.Equal(("Gashi", household, (Guid?)null), (edit.LastName, edit.HouseholdId, edit.GuardianPatientId));
        Assert.Single(await repo.SearchAsync("gashi"));
        // The old surname no longer matches, and neither does the household name.
        Assert.Empty(await repo.SearchAsync("berisha"));
        Assert.Equal("Berisha", Assert.Single(await repo.ListHouseholdsAsync()).Name);
        Assert.Equal(2, await repo.CountAsync());
        // Name matching for duplicates ignores case.
        Assert.Equal(b, Assert.Single(await repo.FindSimilarAsync("arben", "KRASNIQI", "")).Id);

        // With b in the household and a as its guardian, a's profile lists b both as a member and
        // as a dependent. The member list leaves out a itself.
        await repo.UpdateAsync(b, new CreatePatientInput("Arben", "Krasniqi", null, null, null, null, HouseholdId: household, GuardianPatientId: a));
        // Notes are trimmed when saved.
        await repo.SetNotesAsync(a, " VIP ");
        var profile = (await new EfPatientProfileQueries(db).GetAsync(a))!;
        Assert.Equal(("VIP", "Berisha", b, b), (profile.Notes, profile.HouseholdName, Assert.Single(profile.HouseholdMembers!).Id, Assert.Single(profile.Dependents!).Id));
        Assert.Equal("Elira Gashi", (await new EfPatientProfileQueries(db).GetAsync(b))!.GuardianName);
    }

    [Fact]
    public async Task Merge_moves_the_duplicates_records_to_the_survivor_and_tombstones_it()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var child = await Clinic.PatientAsync(db, "Eni", "Hoxha");
        var keep = await Clinic.PatientAsync(db, "Ana", "Hoxha");
        // Created in the order child, keep, dup, so dup holds P-0003.
        var dup = await Clinic.PatientAsync(db, "Ana", "Hoxha");
        // The child's guardian link points at dup and must be moved to keep.
        await new EfPatientRepository(db).UpdateAsync(child, new CreatePatientInput("Eni", "Hoxha", null, null, null, null, GuardianPatientId: dup));
        await new EfAppointmentRepository(db).CreateAsync(dup, new DateTimeOffset(2030, 3, 4, 9, 0, 0, TimeSpan.Zero), 30, "Kontroll");
        await new EfChartRepository(db).AppendAsync(new ToothChartEntry("11", ToothCondition.Caries, ChartLayer.Existing, ToothSurface.Mesial, DateTimeOffset.UtcNow, 1) { PatientId = dup });
        await new EfLabService(db, TimeProvider.System).CreateAsync(dup, "Kurorë");
        var history = new EfMedicalHistoryService(db, TimeProvider.System);
        await history.SaveAsync(new MedicalHistoryData(keep, 0, 0, 1, null, [new("Aspirin", null, null)], null, null), "dr");
        await history.SaveAsync(new MedicalHistoryData(dup, 0, 0, 1, null, [new("Warfarin", null, null)], null, null), "dr");

        var merge = new EfPatientMergeService(db);
        // Merging a patient into itself is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => merge.MergeAsync(keep, keep));
        await merge.MergeAsync(keep, dup);

        // A fresh context, so the assertions see stored state and not entities tracked by db.
        using var fresh = t.Open();
        // The duplicate is soft-deleted: the query filter hides it, but the row stays.
        Assert.Null(await new EfPatientRepository(fresh).GetAsync(dup));
        Assert.True(fresh.Patients.IgnoreQueryFilters().Single(p => p.Id == dup).IsDeleted);
        Assert.Equal(keep, Assert.Single(await fresh.Appointments.ToListAsync()).PatientId);
        Assert.Single(await new EfChartRepository(fresh).GetForPatientAsync(keep));
        Assert.Equal(keep, Assert.Single(await new EfLabQueries(fresh).ListAsync()).PatientId);
        Assert.Equal(keep, fresh.Patients.Single(p => p.Id == child).GuardianPatientId);
        // The medication lists of both patients are combined, not overwritten.
        var meds = (await new EfMedicalHistoryService(fresh, TimeProvider.System).GetAsync(keep))!.Medications.Select(m => m.Name);
        Assert.Equal(["Aspirin", "Warfarin"], meds.Order());
        // The tombstoned duplicate's code P-0003 is never handed out again.
        Assert.Equal("P-0004", (await new EfPatientRepository(fresh).GetAsync(await Clinic.PatientAsync(fresh, "Vera", "Doda")))!.Code);
    }

    [Fact]
    public async Task Allergy_and_interaction_guard_a_prescription_which_is_then_written_and_listed()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Besa", "Leka", allergies: "Penicillin, Latex");
        var history = new EfMedicalHistoryService(db, TimeProvider.System);
        await history.SaveAsync(new MedicalHistoryData(p, 1 << 7, 0, 2, " warfarin patient ", [new("Aspirin", null, null)], null, null), "dr");
        // This save replaces the first one. Only Warfarin is kept, the blank medication is
        // dropped, and a blank reviewer reads back as "—".
        await history.SaveAsync(new MedicalHistoryData(p, 1 << 7, 0, 2, null, [new("Warfarin", "5 mg", null), new(" ", null, null)], null, null), " ");
        var read = (await history.GetAsync(p))!;
        Assert.Equal(("Warfarin", "—"), (Assert.Single(read.Medications).Name, read.ReviewedBy));

        var rx = new EfPrescriptionService(db);
        // Amoxicillin is matched to the Penicillin allergy; Paracetamol is not flagged.
        Assert.Equal(new AllergyConflict("Amoxicillin 500 mg", "Penicillin"),
            Assert.Single(await rx.CheckAllergiesAsync(p, ["Amoxicillin 500 mg", "Paracetamol"])));
        // Ibuprofen is flagged against the Warfarin on file.
        Assert.Equal("Warfarin", Assert.Single(await rx.CheckInteractionsAsync(p, ["Ibuprofen 400"])).ExistingMedication);

        CreatePrescriptionInput Input(string? reason, params string[] drugs) =>
            new(p, "Dr. Ana", new DateOnly(2030, 3, 4), null, null, reason, drugs.Select(d => new PrescriptionLine(d, "1x", null, null, 10, null)).ToList());
        // With no reason given, the allergy conflict blocks the write.
        var allergy = await Assert.ThrowsAsync<AllergyConflictException>(() => rx.CreateAsync(Input(null, "Augmentin 625")));
        Assert.Equal("Penicillin", Assert.Single(allergy.Conflicts).Allergy);
        // A blank reason counts as none, so the interaction still blocks.
        var interaction = await Assert.ThrowsAsync<MedicationInteractionException>(() => rx.CreateAsync(Input("  ", "Ibuprofen 400")));
        Assert.Equal("Ibuprofen 400", Assert.Single(interaction.Interactions).DrugName);
        // A prescription whose only drug name is blank is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rx.CreateAsync(Input(null, " ")));

        // The reason lets the allergy conflict through, and the empty line is dropped, leaving two
        // lines.
        var id = await rx.CreateAsync(Input("Tested, tolerated", "Augmentin 625", "", "Paracetamol"));
        var listed = Assert.Single(await new EfPrescriptionQueries(db).ForPatientAsync(p));
        // The summary shows the first drug followed by a count of the rest.
        Assert.Equal((id, 2, "Augmentin 625  +1", true, "P-0001"), (listed.Id, listed.ItemCount, listed.Summary, listed.HadAllergyOverride, listed.PatientCode));
        var detail = (await new EfPrescriptionQueries(db).GetAsync(id))!;
        Assert.Equal(["Augmentin 625", "Paracetamol"], detail.Lines.Select(l => l.DrugName));
        Assert.Single(await new EfPrescriptionQueries(db).RecentAsync());
    }
}
