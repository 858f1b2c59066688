/*
 * Record with id and LabCaseStatus; cost and sent time are nullable and may be absent.
 */
using PelviTro.Domain.Lab;

namespace PelviTro.Application.Abstractions;

public sealed record LabCaseResult(Guid Id, LabCaseStatus Status, decimal? Cost, DateTimeOffset? SentAt);
