using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Comms;

/// <summary>A patient's consent record for one channel (one row per patient and channel).</summary>
public sealed class OptInState : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public Guid PatientId { get; set; }

    public MessageChannel Channel { get; set; }
}
