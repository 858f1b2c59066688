namespace PelviTro.Shared.Contracts;

/// <summary>Ev-təsərrüfatı siyahısındakı üzv (xəstə) sətri.</summary>
public sealed record HouseholdMemberRow(Guid Id, string FullName, string Code);
