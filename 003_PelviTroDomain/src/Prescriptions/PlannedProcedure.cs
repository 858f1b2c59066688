using PelviTro.Domain.Patients;

namespace PelviTro.Domain.Prescriptions;

/// <summary>
/// The dental procedure being planned for a medication — what gates a bleeding-risk check, so the warning
/// fires only when it's clinically relevant. Mirrors Dentrix's *Plan to perform* field (the seven check
/// procedures); <see cref="None"/> is its "No procedure planned" default. <see cref="Routine"/> is a routine
/// dental procedure (probing / hygiene) — scaling is the high-risk one (NDCEP).
/// </summary>
public enum PlannedProcedure { None, Routine, Scaling, Restorative, Extraction, Surgery, Implant }
