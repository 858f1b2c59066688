namespace PelviTro.Domain.Scheduling;

/// <summary>What kind of waitlist entry this is — a patient in the waiting room, or standing by for
/// cancellation fill-ins.</summary>
public enum WaitlistKind { WalkIn, Standby }

/// <summary>A waiting-list entry's lifecycle: waiting → seated (walk-in) or booked (standby), either path
/// closing the entry out.</summary>
public enum WaitlistStatus { Waiting, Seated, Booked }
