namespace PelviTro.Shared.Contracts;

/// <summary>Payment-method totals row on the financial analysis page.</summary>
public sealed record CashflowInRow(int Method, decimal Amount);

/// <summary>Expense-category totals row.</summary>
public sealed record CashflowOutRow(int Category, decimal Amount);
