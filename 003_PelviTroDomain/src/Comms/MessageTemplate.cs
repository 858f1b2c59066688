using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Comms;

/// <summary>A message text with placeholders ({emri}, {data} ...), unique per key in a clinic.</summary>
public sealed class MessageTemplate : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public string Key { get; set; } = string.Empty;

    public MessageChannel Channel { get; set; }

    public string Body { get; set; } = string.Empty;
}
