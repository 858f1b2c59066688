using System;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// ToString shows only Name in lists; equality still compares every member.
/// </summary>
public sealed record ProviderOption(Guid? Id, string Name) { public override string ToString() => Name; }

/// <summary>
/// One entry of a booking form's procedure picker. Entries compare by reference: the shell shows the
/// next fresh form in the same picker, which keeps its selection when the new list holds an equal
/// entry, and picking one copies its duration and reason into the form.
/// </summary>
public sealed class ProcedureOption(Guid? id, string name, int durationMinutes)
{
    public Guid? Id { get; } = id;
    public string Name { get; } = name;
    public int DurationMinutes { get; } = durationMinutes;
    public override string ToString() => Name;
}
