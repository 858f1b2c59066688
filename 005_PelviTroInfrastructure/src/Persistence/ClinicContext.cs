using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// The clinic the signed-in session works in: null before one is chosen (setup, login, platform
/// screens), so the query filter shows no clinic-owned rows until sign-in sets it.
/// </summary>
public sealed class ClinicContext : IClinicContext
{
    public Guid? CurrentClinicId { get; set; }
}
