namespace PelviTro.Shared.Contracts;

/// <summary>
/// One row in the staff-utilization report. <paramref name="Initials"/> is the
/// 2-letter fallback for the avatar tile (kept server-side so the client can
/// style without re-deriving initials from the name).
/// </summary>
public sealed record DoctorLoad(string Doctor, string Initials, int Minutes, int Appointments);
