namespace PelviTro.Domain.Patients;

/// <summary>ASA physical-status classification — shapes local-anaesthetic and procedure decisions. Numbered
/// to match Dentrix's patient medical-record combo: 0 = unknown, I–IV.</summary>
public enum AsaClass { Unknown = 0, I, II, III, IV }
