using PelviTro.Domain.Clinical;
using PelviTro.Domain.Patients;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Idempotent demo attachments (X-rays, photos, a treatment plan, a 3D scan) so the clinical Files tab
/// shows a realistic library. The two PNG rows get real bitmaps from <see cref="DemoImageFactory"/>, written
/// under the files directory when one is given, and every row carries the <c>StoredName</c> scheme
/// <c>{patientId:N}/{name}</c>. No-ops once any file exists (so a real upload is never mixed in).
/// </summary>
public static class PatientFileSeed
{
    /// <summary>
    /// filesDir is optional. When it is null, only the database rows are created and nothing
    /// touches the disk. The method returns early and saves nothing if a file already exists or if
    /// the first-name lookup finds no patient.
    /// </summary>
    public static void Seed(PelviTroDbContext db, string? filesDir = null)
    {
        // Checks the whole table so that demo rows are never mixed into a library that already
        // holds real uploads.
        if (db.PatientFiles.Any()) return;

        // The lookup matches on first name only. With duplicate first names, FirstOrDefault picks
        // whichever row the database returns first.
        var vlora = db.Patients.FirstOrDefault(p => p.FirstName == "Vlora");
        var driton = db.Patients.FirstOrDefault(p => p.FirstName == "Driton");
        // Only the first patient is required. The second patient's rows are added later only if
        // that patient exists.
        if (vlora is null) return;

        var now = DateTimeOffset.UtcNow;

        // Real bitmap for the two PNG rows so thumbnail / preview render; the radiograph carries a marked lesion.
        var xray = DemoImageFactory.Radiograph(180, 140);
        // Annotation coordinates look like fractions of the image (0..1), not pixels. For example,
        // the rect starts at 36%/24% and spans 30%×34%.
        var lesionAnnotation = FileAnnotationCodec.Encode([
            new FileAnnotation("rect", 0.36, 0.24, 0.30, 0.34, "Lezion periapikal"),
        ]);
        // KB size passed to FileOf, floored at 1 so a tiny bitmap never shows as 0 KB.
        var xraySize = Math.Max(1L, xray.Length / 1024L);

        // FileOf sets SizeBytes to kb×1024. The next line replaces that with the exact byte count
        // so it matches the blob on disk.
        var periapical = FileOf(vlora.Id, "rtg-periapikale-36.png", PatientFileKind.XRay, xraySize, 21, "36", lesionAnnotation, now);
        periapical.SizeBytes = xray.Length;
        // Both PNG rows share the same bitmap bytes, so they also share the same size.
        var photo = FileOf(vlora.Id, "foto-intraorale-11.png", PatientFileKind.Photo, xraySize, 21, "11", null, now);
        photo.SizeBytes = xray.Length;

        // Only the two PNG rows are written to disk; the rest are listed without a blob.
        if (filesDir is not null)
        {
            // Blobs are written before SaveChanges. If the save fails, the files stay on disk
            // without any rows pointing to them.
            WriteBlob(periapical, xray, filesDir);
            WriteBlob(photo, xray, filesDir);
        }

        // Rows other than the two PNGs have made-up sizes and no blob. Their download or preview
        // endpoints have no file to serve.
        var rows = new List<PatientFile>
        {
            FileOf(vlora.Id, "opg-panoramike.dcm", PatientFileKind.XRay, 4200, 92, null, null, now),
            FileOf(vlora.Id, "foto-intraorale-para.jpg", PatientFileKind.Photo, 1830, 92, null, null, now),
            FileOf(vlora.Id, "plani-i-trajtimit.pdf", PatientFileKind.Document, 210, 92, null, null, now),
            FileOf(vlora.Id, "rvg-dhembi-36.rvg", PatientFileKind.XRay, 950, 21, "36", null, now),
            periapical,
            photo,
        };

        // The second patient is optional, and its rows are skipped when that patient is missing.
        if (driton is not null)
        {
            // Driton — a 3D jaw scan and a radiograph of 11 (35 days ago).
            rows.Add(FileOf(driton.Id, "skanim-3d-nofulla.stl", PatientFileKind.Scan, 18300, 35, null, null, now));
            rows.Add(FileOf(driton.Id, "rvg-dhembi-11.rvg", PatientFileKind.XRay, 880, 35, "11", null, now));
        }

        // Every row is inserted in one batch and one save.
        db.PatientFiles.AddRange(rows);
        db.SaveChanges();
    }

    /// <summary>
    /// daysAgo is counted back from one shared "now", so the relative ages stay consistent. For
    /// example, 92 gives now − 92 days. fdi is the tooth number as text, or null.
    /// </summary>
    private static PatientFile FileOf(Guid patientId, string name, PatientFileKind kind, long kb, int daysAgo,
        string? fdi, string? annotations, DateTimeOffset now) => new()
    {
        PatientId = patientId,
        FileName = name,
        Kind = kind,
        SizeBytes = kb * 1024L,
        StoredName = Path.Combine(patientId.ToString("N"), name),
        Fdi = fdi,
        Annotations = annotations,
        AddedAt = now.AddDays(-daysAgo),
    };

    /// <summary>Writes <paramref name="bytes"/> at the row's <see cref="PatientFile.StoredName"/> so the
    /// download / thumbnail / preview endpoints serve a real (but tiny) file.</summary>
    private static void WriteBlob(PatientFile file, byte[] bytes, string filesDir)
    {
        // StoredName is "{patientId:N}/{name}", so each patient gets its own subfolder under
        // filesDir.
        var full = Path.Combine(filesDir, file.StoredName);
        // Creates the patient folder if it is missing. Calling it again when the folder exists is
        // a no-op.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // Overwrites any file already at that path.
        File.WriteAllBytes(full, bytes);
    }
}
