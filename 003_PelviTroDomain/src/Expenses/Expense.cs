using PelviTro.Domain.Billing;
using PelviTro.Domain.Common;
using PelviTro.Domain.Tenancy;

namespace PelviTro.Domain.Expenses;

/// <summary>A clinic expense (rent, salaries, materials ...).</summary>
public sealed class Expense : Entity, IClinicOwned
{
    public Guid ClinicId { get; set; }

    public DateOnly Date { get; set; }

    public ExpenseCategory Category { get; set; }

    public string Description { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public string? VendorName { get; set; }

    /// <summary>Only cash expenses leave the till.</summary>
    public PaymentMethod PaymentMethod { get; set; }
}
