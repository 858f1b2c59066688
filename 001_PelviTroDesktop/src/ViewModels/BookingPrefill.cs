namespace PelviTro.Desktop.ViewModels;

/// <summary>Reschedule / deep-link prefill for <see cref="BookAppointmentViewModel"/>: the patient
/// (or, when the id doesn't resolve, a name and phone to register) and the provider.</summary>
public sealed record BookingPrefill(Guid? PatientId = null, string? Name = null, string? Phone = null, Guid? ProviderId = null);
