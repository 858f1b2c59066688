using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Comms;

/// <summary>A message sent to a patient and its delivery state.</summary>
public sealed class SentMessage : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public MessageChannel Channel { get; set; }

    public string Body { get; set; } = string.Empty;

    public DateTimeOffset SentAt { get; set; }

    public MessageStatus Status { get; set; }

    public DateTimeOffset? DeliveredAt { get; set; }

    /// <summary>The provider's id, used to match delivery receipts.</summary>
    public string? ProviderMessageId { get; set; }

    public string? FailureReason { get; set; }
}
