using System;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// ToString shows only Name in lists; equality still compares every member.
/// </summary>
public sealed record ProviderOption(Guid? Id, string Name) { public override string ToString() => Name; }
public sealed record ProcedureOption(Guid? Id, string Name, int DurationMinutes) { public override string ToString() => Name; }
