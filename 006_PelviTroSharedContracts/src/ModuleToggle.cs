namespace PelviTro.Shared.Contracts;

/// <summary>One optional module's switch: <c>Locked</c> by an operator licence, and whether the clinic may flip it.</summary>
public sealed record ModuleToggle(string Module, bool Locked, ModuleAvailability Availability, bool CanToggle);
