/*
 * A lab case row for lists. PatientId may be omitted, which leaves Guid.Empty.
 */
using System;

namespace PelviTro.Shared.Contracts;

public sealed record LabCaseListItem(
    Guid Id,
    string Description,
    string? Vendor,
    int Status,
    string PatientName,
    decimal? Cost,
    Guid PatientId = default);
