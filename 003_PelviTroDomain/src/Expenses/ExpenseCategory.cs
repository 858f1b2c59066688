namespace PelviTro.Domain.Expenses;

/// <summary>What a clinic spends money on — the dashboard's expense-breakdown axis.</summary>
public enum ExpenseCategory
{
    /// <summary>
    /// Values are positional, so new categories belong at the end.
    /// </summary>
    Rent,
    Salaries,
    Supplies,
    Utilities,
    Lab,
    Marketing,
    Other,
    Maintenance,
}
