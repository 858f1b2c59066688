namespace PelviTro.Domain.Clinical;

/// <summary>Draft → completed. A dentist can add notes, treatments and prescriptions while open.</summary>
public enum VisitStatus { Open, Completed }
