/*
 * Immutable snapshot of sync sequence progress, sync time, and onboarding status.
 */
namespace PelviTro.Shared.Contracts;

/// <summary>
/// Omitted arguments default to pulled sequence zero and auto-sync on.
/// </summary>
public sealed record ClinicState(
    long LastSyncedSeq,
    DateTimeOffset? LastSyncAt,
    bool OnboardingComplete,
    long LastPulledSeq = 0,
    bool AutoSyncEnabled = true);
