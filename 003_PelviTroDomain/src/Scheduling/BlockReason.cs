namespace PelviTro.Domain.Scheduling;

/// <summary>Why a slot is administratively blocked out of booking.</summary>
public enum BlockReason { Lunch, Meeting, Maintenance }
