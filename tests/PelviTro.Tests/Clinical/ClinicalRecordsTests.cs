using System.Text.Json;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Billing;
using PelviTro.Domain.Charting;
using PelviTro.Domain.Clinical;
using PelviTro.Domain.Lab;
using PelviTro.Infrastructure.Persistence;
using PelviTro.Shared.Contracts;
using Xunit;

namespace PelviTro.Tests.Clinical;

public class ClinicalRecordsTests
{
    [Fact]
    public async Task A_completed_visit_is_listed_and_reopening_voids_the_latest_invoice()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        var drafts = new EfVisitDraftService(db, TimeProvider.System);
        await drafts.SaveAsync(p, new VisitDraftData("Dhimbje 36", [new("Konsultë", 20m, 1, 0)], 7, null, DiscountKind.Amount, 0m));
        // EnsureOpenAsync reuses the open draft instead of starting a second one.
        Assert.Equal(await drafts.EnsureOpenAsync(p), await drafts.EnsureOpenAsync(p));

        // Completing closes the draft, lists it as completed and stamps the patient's LastVisit.
        await drafts.CompleteAsync(p, Guid.NewGuid());
        Assert.Null(await drafts.GetOpenAsync(p));
        Assert.Equal("Dhimbje 36", Assert.Single(await drafts.ListCompletedAsync(p)).Notes);
        Assert.NotNull(db.Patients.Single(x => x.Id == p).LastVisit);

        // Reopen takes the most recent completed visit and voids its invoice.
        var invoices = new VoidRecorder();
        // Rebuilt with the recorder so that reopening has an invoice service to void through.
        drafts = new EfVisitDraftService(db, TimeProvider.System, invoices);
        var latest = Guid.NewGuid();
        await drafts.EnsureOpenAsync(p);
        // The delay makes the second completion strictly later, so "most recent" has one answer.
        await Task.Delay(5);
        await drafts.CompleteAsync(p, latest);
        await drafts.ReopenAsync(p);
        // Only the latest visit's invoice is voided, not the earlier one's.
        Assert.Equal(latest, Assert.Single(invoices.Voided));
        Assert.NotNull(await drafts.GetOpenAsync(p));
    }

    /// <summary>
    /// Records void calls; issuing is not expected on these paths and throws.
    /// </summary>
    private sealed class VoidRecorder : IInvoiceService
    {
        public List<Guid> Voided { get; } = [];
        public Task<InvoiceResult> IssueAsync(Guid patientId, IReadOnlyList<InvoiceLineInput> lines, Discount discount, Guid? locationId = null, CancellationToken ct = default) => throw new NotSupportedException();
        public Task VoidAsync(Guid invoiceId, string reason, CancellationToken ct = default) { Voided.Add(invoiceId); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Perio_exams_are_kept_as_history()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        var perio = new EfPerioExamService(db, TimeProvider.System);
        await perio.SaveAsync(p, JsonSerializer.Serialize(new PerioSite[] { new(3, false) }), null);
        // The delay keeps the two exam timestamps apart, so their order is fixed.
        await Task.Delay(5);
        await perio.SaveAsync(p, JsonSerializer.Serialize(new PerioSite[] { new(3, true), new(4, false), new(6, false) }), null);

        var latest = (await perio.GetLatestAsync(p))!;
        var history = await perio.HistoryAsync(p);
        // Each save adds a row instead of overwriting, and history lists the newest first.
        Assert.Equal(2, history.Count);
        Assert.Equal(latest.Id, history[0].Id);
        Assert.Equal(latest.Payload, (await perio.GetAsync(history[0].Id))!.Payload);
    }

    [Fact]
    public async Task Files_are_stored_under_the_data_directory_and_listed_and_note_templates_kept()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        var dir = Path.Combine(Path.GetTempPath(), "pelvitro-files-" + Guid.NewGuid().ToString("N"));
        try
        {
            var files = new EfPatientFileService(db, dir, TimeProvider.System);
            // The directory parts of the name are dropped, so the file stays under dir, keeps only
            // "Pano.DCM" and is filed as an X-ray.
            await files.AttachAsync(p, "../../evil/Pano.DCM", [1, 2, 3], fdi: "36");
            await files.AttachAsync(p, "consent.pdf", [4]);

            var all = await files.ListAsync(p);
            Assert.Equal(2, all.Count);
            var xray = Assert.Single(await files.ListByToothAsync(p, "36"));
            Assert.Equal(("Pano.DCM", (int)PatientFileKind.XRay, 3L), (xray.FileName, xray.Kind, xray.SizeBytes));
            Assert.StartsWith(dir, xray.StoredPath);
            Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(xray.StoredPath));
            Assert.Equal((int)PatientFileKind.Document, all.Single(f => f.FileName == "consent.pdf").Kind);
        }
        finally { Directory.Delete(dir, true); }

        var notes = new EfNoteTemplateService(db);
        // The name is trimmed when stored.
        var first = await notes.AddAsync(" Ekstraksion ", "Dhëmbi u hoq.", " ");
        await notes.AddAsync("Mbushje", "Mbushje kompozit.", "Composite filling.");
        // The empty BodySq is filled from BodyEn, as the assertion below shows.
        await notes.UpdateAsync(first, "Ekstraksion", "", "Tooth removed.");
        var list = await notes.ListAsync();
        Assert.Equal(["Ekstraksion", "Mbushje"], list.Select(n => n.Name));
        Assert.Equal(("Tooth removed.", "Tooth removed."), (list[0].BodySq, list[0].BodyEn));
    }

    [Fact]
    public async Task A_lab_case_moves_through_its_workflow_and_stops_at_fitted()
    {
        using var t = Clinic.Db();
        using var db = t.Open();
        var p = await Clinic.PatientAsync(db, "Dua", "Lipa");
        var lab = new EfLabService(db, TimeProvider.System);
        var c = await lab.CreateAsync(p, "Kurorë zirkoni", "DentLab");
        // Each advance moves exactly one status forward.
        Assert.Equal(LabCaseStatus.Sent, (await lab.AdvanceAsync(c.Id)).Status);
        // Moving to Received keeps the SentAt stamped on sending.
        var sentAt = (await lab.MoveToStatusAsync(c.Id, LabCaseStatus.Received)).SentAt;
        Assert.NotNull(sentAt);
        // 12.345 becomes 12.35, so the midpoint rounds away from zero, not to even (12.34).
        Assert.Equal(12.35m, (await lab.SetCostAsync(c.Id, 12.345m)).Cost);
        Assert.Equal(LabCaseStatus.Fitted, (await lab.AdvanceAsync(c.Id)).Status);
        // Fitted is terminal: advancing throws, and an explicit move back leaves it Fitted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => lab.AdvanceAsync(c.Id));
        Assert.Equal(LabCaseStatus.Fitted, (await lab.MoveToStatusAsync(c.Id, LabCaseStatus.Draft)).Status);

        var row = Assert.Single(await new EfLabQueries(db).ListAsync());
        Assert.Equal(("Dua Lipa", (int)LabCaseStatus.Fitted, 12.35m), (row.PatientName, row.Status, row.Cost));
    }
}
