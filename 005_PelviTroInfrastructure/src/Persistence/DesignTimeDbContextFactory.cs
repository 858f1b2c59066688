using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>Lets `dotnet ef` create the context without the host/master. Supplies a constant tenant dependency.</summary>
public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<PelviTroDbContext>
{
    public PelviTroDbContext CreateDbContext(string[] args)
    {
        // A fixed local SQLite file lets the tooling build the model without a host or a picked
        // clinic.
        var options = new DbContextOptionsBuilder<PelviTroDbContext>()
            .UseSqlite("Data Source=pelvitro-design.db")
            .Options;
        // The clinic context has no current clinic, so migrations are built with no tenant
        // selected.
        return new PelviTroDbContext(options, new DesignTimeClinicContext());
    }

    private sealed class DesignTimeClinicContext : IClinicContext
    {
        public Guid? CurrentClinicId => null;
    }
}
