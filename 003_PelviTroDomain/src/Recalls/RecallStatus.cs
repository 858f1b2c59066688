namespace PelviTro.Domain.Recalls;

/// <summary>Whether a recall is still due, has been reminded, has been booked, or has been fulfilled.</summary>
public enum RecallStatus { Due, Reminded, Booked, Converted }
