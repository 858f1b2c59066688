using PelviTro.Domain.Access;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Prescriptions;
using PelviTro.Domain.Scheduling;
using PelviTro.Shared.Contracts;
using Xunit;
using Ov = PelviTro.Domain.Access.PermissionOverride;

namespace PelviTro.Tests.Domain;

public class DomainRulesTests
{
    /// <summary>
    /// Keyword groups are tried in order, and the first match decides the kind. A null reason falls
    /// to Default at 45 minutes.
    /// </summary>
    [Theory]
    [InlineData("crown after checkup", AppointmentKind.Recall, 45)] // first group wins
    [InlineData("Root canal #36", AppointmentKind.Endo, 75)]
    [InlineData("Implant placement", AppointmentKind.Surgery, 90)]
    [InlineData("Bridge prep", AppointmentKind.Crown, 60)]
    [InlineData("Pacient i ri", AppointmentKind.Consult, 30)]
    [InlineData("Composite", AppointmentKind.Filling, 45)]
    [InlineData(null, AppointmentKind.Default, 45)]
    public void AppointmentKind_ClassifiesReasonAndDuration(string? reason, AppointmentKind kind, int minutes)
    {
        Assert.Equal(kind, AppointmentKindClassifier.Classify(reason));
        Assert.Equal(minutes, AppointmentKindClassifier.DefaultDurationMinutes(reason));
    }

    /// <summary>
    /// The result is minutes after midnight on an 08:00–18:00 day. 100 px at 60 px/h is 100 min
    /// past 480, which is 580, and that rounds to 585.
    /// </summary>
    [Theory]
    [InlineData(100, 15, 60, 585)]   // 08:00 + 100 min -> nearest 15-min slot 09:45
    [InlineData(-40, 15, 60, 480)]   // clamped to the day start
    [InlineData(9999, 15, 60, 1065)] // clamped to the last full slot (18:00 - 15)
    [InlineData(100, 0, 60, 585)]    // non-positive slot falls back to 15
    [InlineData(50, 30, 120, 510)]   // 25 min at 120 px/h -> 08:30
    public void SlotAtOffset_RoundsAndClamps(double y, int slot, double hourHeight, int expected) =>
        Assert.Equal(expected, CalendarGeometry.SlotAtOffset(y, 8, 18, slot, hourHeight));

    [Fact]
    public void CalendarLanes_OverlapSharesWidth_TouchingDoesNot()
    {
        // b overlaps both a and c. c starts exactly when a ends, so it reuses lane 0. Input order
        // does not matter because Layout sorts by start.
        CalendarLaneItem a = new(540, 600), b = new(570, 630), c = new(600, 660);
        CalendarLanes.Layout([c, a, b]);
        Assert.Equal((0, 1, 0), (a.Lane, b.Lane, c.Lane));
        Assert.All(new[] { a, b, c }, i => Assert.Equal(2, i.Lanes));

        CalendarLaneItem d = new(540, 600), e = new(600, 660);
        // Layout returns the items sorted by start. Items that only touch do not overlap, so each
        // keeps a single lane.
        var sorted = CalendarLanes.Layout([e, d]);
        Assert.Same(d, sorted[0]);
        Assert.All(new[] { d, e }, i => Assert.Equal((0, 1), (i.Lane, i.Lanes)));
    }

    /// <summary>
    /// A fixed instant, so expiry checks do not depend on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly AccessScope Owner = new(ScopeKind.Owner, OwnerId: Guid.NewGuid());
    /// <summary>
    /// Same OwnerId as Owner, so an override at owner scope also reaches this clinic.
    /// </summary>
    private static readonly AccessScope Clinic = Owner with { Kind = ScopeKind.Clinic, ClinicId = Guid.NewGuid() };

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Only the "dentist" role grants permissions, namely patients.write and lab.write; the
    /// overrides are the user's own.
    /// </summary>
    private static bool Can(IModuleEntitlement entitlement, string permission, params PermissionOverride[] overrides)
    {
        var user = new AccessSubject(overrides, [new RoleAssignment("dentist", Clinic)]);
        var policy = new AccessPolicy(entitlement,
            role => role == "dentist" ? new HashSet<string> { "patients.write", "lab.write" } : new HashSet<string>(),
            new FixedClock(Now));
        return policy.Can(user, permission, Clinic);
    }

    [Fact]
    public void AccessPolicy_DenyBeatsAllowAndRole_ExpiryIsInclusive()
    {
        // With every module on, only roles and overrides decide. An owner-scope grant adds a
        // permission, and a clinic-scope deny beats both a grant and the role.
        var all = ModuleEntitlement.AllOn;
        Assert.True(Can(all, "patients.write"));
        Assert.False(Can(all, "patients.read"));
        Assert.True(Can(all, "patients.read", new Ov("patients.read", OverrideEffect.Grant, Owner)));
        Assert.False(Can(all, "patients.write",
            new Ov("patients.write", OverrideEffect.Grant, Owner), new Ov("patients.write", OverrideEffect.Deny, Clinic)));
        // An entry expiring exactly now is already expired; one tick later it still holds.
        Assert.True(Can(all, "patients.write", new Ov("patients.write", OverrideEffect.Deny, Clinic, Now)));
        Assert.False(Can(all, "patients.write", new Ov("patients.write", OverrideEffect.Deny, Clinic, Now.AddTicks(1))));
        // A grant expiring exactly now grants nothing.
        Assert.False(Can(all, "patients.read", new Ov("patients.read", OverrideEffect.Grant, Clinic, Now)));
    }

    [Fact]
    public void AccessPolicy_LicenceCeilingRefusesOutsideModules_ExceptOwnExport()
    {
        // Only "lab" is licensed.
        var payload = new LicensePayload(Guid.NewGuid(), Guid.NewGuid(), "basic", ["lab"], Now, Now.AddDays(30), 14);
        var valid = new MutableModuleEntitlement(ModuleCeiling.For(new(LicenseStatus.Valid, payload, null, null)), null, null, null);
        Assert.True(Can(valid, "lab.write"));
        // A module outside the licence stays refused, even with an explicit grant.
        Assert.False(Can(valid, "inventory.read", new Ov("inventory.read", OverrideEffect.Grant, Clinic)));
        Assert.True(Can(valid, "patients.write")); // no module prefix: not gated

        var expired = new MutableModuleEntitlement(ModuleCeiling.For(new(LicenseStatus.Expired, payload, null, null)), null, null, null);
        // An expired licence removes even licensed modules.
        Assert.False(Can(expired, "lab.write"));
        // Exporting one's own data is allowed with no entitlement at all.
        Assert.True(Can(ModuleEntitlement.None, "data.export.own"));

        // In the unlicensed grace period, with no payload, the ceiling is the fallback list passed
        // in.
        var trial = ModuleCeiling.For(new(LicenseStatus.UnlicensedGrace, null, null, null), ["lab", "inventory"]);
        Assert.Equal(new[] { "lab", "inventory" }, trial);
        // A valid status with no payload gives no modules.
        Assert.Empty(ModuleCeiling.For(new(LicenseStatus.Valid, null, null, null)));
    }

    [Fact]
    public void ModuleSwitches_PlatformAndRegimeBeatLocal_UnionIsOrdinalAndTrimmed()
    {
        // Parts are split on commas, trimmed and de-duplicated ordinally in first-seen order.
        // Blanks are dropped, and "Lab" stays apart from "lab".
        var platform = ModuleOverrides.Union("lab, inventory", " lab,comms", "", "Lab");
        Assert.Equal(new[] { "lab", "inventory", "comms", "Lab" }, platform);

        // The last two lists are the platform-disabled and regime-disabled modules, as the
        // provenance asserts below show.
        var e = new MutableModuleEntitlement(["lab", "inventory", "perio"], null, ["lab"], ["inventory"]);
        // A platform switch-off cannot be lifted locally, and SetLocal reports that with false.
        Assert.False(e.SetLocal("lab", true));
        Assert.Equal(ModuleProvenance.PlatformDisabled, e.ProvenanceOf("lab"));
        Assert.Equal(ModuleProvenance.RegimeDisabled, e.ProvenanceOf("inventory"));
        Assert.Equal(ModuleProvenance.OutsideCeiling, e.ProvenanceOf("comms"));
        // Switching a module off locally is accepted, and then no grant reaches its permissions.
        Assert.True(e.SetLocal("perio", false));
        Assert.False(Can(e, "perio.write", new Ov("perio.write", OverrideEffect.Grant, Clinic)));
        Assert.Empty(e.EffectiveEntitled);
    }

    [Fact]
    public void AllergyMatch_FamiliesContainmentAndShortTokens()
    {
        // Brand names match through allergy families. Drug names are trimmed. The short token "ab"
        // does not match by containment.
        var hits = AllergyMatch.Find("Penicillin, NSAIDs; ab", ["Augmentin 625", "Paracetamol", " Brufen 400 ", "Abacavir"]);
        Assert.Equal(new[] { ("Augmentin 625", "Penicillin"), ("Brufen 400", "NSAIDs") }, hits);
        // Diacritics are folded before matching.
        Assert.Single(AllergyMatch.Find("Hjaliselektivë", ["Hjaliselektive 10 mg"]));
        Assert.Empty(AllergyMatch.Find(null, ["Amoxicillin"]));
        Assert.Empty(AllergyMatch.Find("Latex", ["Lidocaine 2%"])); // no drug stems for latex
    }

    [Fact]
    public void DrugText_NormalizesAndMatchesOrdinally()
    {
        // Normalizing lowercases, trims and folds diacritics. Null becomes the empty string.
        Assert.Equal("ibuprofen 400", DrugText.Normalize("  Ibuprofën 400 "));
        Assert.Equal("", DrugText.Normalize(null));
        Assert.True(DrugText.ContainsAny("ibuprofen 400", ["paracet", "profen"]));
        // Needles are not normalized, so a capitalized needle misses.
        Assert.False(DrugText.ContainsAny("ibuprofen 400", ["Ibuprofen"]));
        Assert.False(DrugText.ContainsAny("ibuprofen 400", []));
    }

    /// <summary>
    /// Columns: counts as whole tooth, is a bridge unit, is a billable treatment.
    /// </summary>
    [Theory]
    [InlineData(ToothCondition.Implant, true, false, true)]
    [InlineData(ToothCondition.Pontic, true, true, true)]
    [InlineData(ToothCondition.Missing, true, false, false)]
    [InlineData(ToothCondition.RootCanal, true, false, true)]
    [InlineData(ToothCondition.Caries, false, false, false)]
    public void ToothConditions_WholeBridgeBillable(ToothCondition c, bool whole, bool bridge, bool billable) =>
        Assert.Equal((whole, bridge, billable),
            (ToothConditions.IsWhole(c), ToothConditions.IsBridgeUnit(c), ToothConditions.IsBillableTreatment(c)));
}
