/*
 * Stores patient image and document files on disk and keeps their metadata in the PatientFiles
 * table through EF Core. AttachAsync writes the bytes to a per-patient folder under the files
 * directory, then adds the row; the row keeps only the relative stored name. The list methods load
 * matching rows and turn each stored name into an absolute path. UpdateLinkAsync and
 * SaveAnnotationsAsync change fields on an existing row and leave the file on disk alone.
 */
using Microsoft.EntityFrameworkCore;
using PelviTro.Application.Abstractions;
using PelviTro.Domain.Clinical;
using PelviTro.Shared.Contracts;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// EF-based patient imaging library. Bytes are stored as plain files under
/// the files directory (one folder per patient); metadata lives in <c>PatientFiles</c>.
/// </summary>
public sealed class EfPatientFileService : IPatientFileService
{
    private readonly PelviTroDbContext _db;
    private readonly string _filesDir;
    private readonly TimeProvider _clock;

    public EfPatientFileService(PelviTroDbContext db, string filesDir, TimeProvider clock)
    {
        _db = db;
        _filesDir = filesDir;
        _clock = clock;
        // The root folder is created once here; per-patient subfolders are created in AttachAsync
        // as needed.
        Directory.CreateDirectory(_filesDir);
    }

    public async Task<IReadOnlyList<PatientFileItem>> ListAsync(Guid patientId, CancellationToken ct = default)
    {
        var rows = await _db.PatientFiles.AsNoTracking()
            .Where(f => f.PatientId == patientId).ToListAsync(ct);
        // Sorting runs in memory after the rows are loaded, giving newest AddedAt first.
        return rows.OrderByDescending(f => f.AddedAt).Select(Map).ToList();
    }

    public async Task<IReadOnlyList<PatientFileItem>> ListByToothAsync(Guid patientId, string fdi, CancellationToken ct = default)
    {
        var rows = await _db.PatientFiles.AsNoTracking()
            .Where(f => f.PatientId == patientId && f.Fdi == fdi).ToListAsync(ct);
        return rows.OrderByDescending(f => f.AddedAt).Select(Map).ToList();
    }

    /// <summary>
    /// StoredName is relative, so the absolute path always follows the current _filesDir; Kind is
    /// passed on as its integer value.
    /// </summary>
    private PatientFileItem Map(PatientFile f) =>
        new(f.Id, f.PatientId, f.FileName, (int)f.Kind, f.SizeBytes, f.AddedAt,
            Path.Combine(_filesDir, f.StoredName), f.VisitId, f.Fdi, f.Annotations);

    public async Task<Guid> AttachAsync(
        Guid patientId,
        string fileName,
        byte[] bytes,
        Guid? visitId = null,
        string? fdi = null,
        PatientFileKind? kind = null,
        CancellationToken ct = default)
    {
        // Only the last path segment is kept, so "a/b/scan.png" becomes "scan.png".
        var safeName = Path.GetFileName(fileName);
        // One subfolder per patient, stored name = guid + original extension.
        var file = new PatientFile
        {
            PatientId = patientId,
            VisitId = visitId,
            FileName = safeName,
            Kind = kind ?? Classify(safeName),
            SizeBytes = bytes.LongLength,
            Fdi = string.IsNullOrWhiteSpace(fdi) ? null : fdi,
            AddedAt = _clock.GetUtcNow(),
        };
        file.StoredName = Path.Combine(patientId.ToString("N"), file.Id.ToString("N") + Path.GetExtension(safeName));

        var absolutePath = Path.Combine(_filesDir, file.StoredName);
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath)!);
        // The bytes go to disk before the row is added and saved.
        await File.WriteAllBytesAsync(absolutePath, bytes, ct);

        _db.PatientFiles.Add(file);
        await _db.SaveChangesAsync(ct);
        return file.Id;
    }

    public async Task UpdateLinkAsync(Guid fileId, string? fdi, PatientFileKind kind, CancellationToken ct = default)
    {
        var f = await _db.PatientFiles.FirstOrDefaultAsync(x => x.Id == fileId, ct);
        // An unknown id returns silently, with no error.
        if (f is null) return;
        // A blank or whitespace-only FDI clears the tooth link to null.
        f.Fdi = string.IsNullOrWhiteSpace(fdi) ? null : fdi;
        f.Kind = kind;
        await _db.SaveChangesAsync(ct);
    }

    public async Task SaveAnnotationsAsync(Guid fileId, string? annotationsJson, CancellationToken ct = default)
    {
        var f = await _db.PatientFiles.FirstOrDefaultAsync(x => x.Id == fileId, ct);
        if (f is null) return;
        // Blank annotations are stored as null, not as an empty string.
        f.Annotations = string.IsNullOrWhiteSpace(annotationsJson) ? null : annotationsJson;
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>Best-effort classification from the file extension.</summary>
    public static PatientFileKind Classify(string fileName)
    {
        // ".JPG" becomes "jpg" and maps to Photo; a name with no extension gives "" and falls to
        // Document.
        var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        return ext switch
        {
            "dcm" or "rvg" => PatientFileKind.XRay,
            "jpg" or "jpeg" or "png" or "webp" or "heic" => PatientFileKind.Photo,
            "stl" or "ply" or "obj" => PatientFileKind.Scan,
            _ => PatientFileKind.Document,
        };
    }
}
