namespace PelviTro.Domain.Prescriptions;

/// <summary>A prescription is issued and may later be cancelled — it is never rewritten (audit).</summary>
public enum PrescriptionStatus { Issued, Cancelled }
