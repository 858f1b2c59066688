namespace PelviTro.Desktop.ViewModels;

/// <summary>Which teeth the odontogram shows: adult, deciduous, or the mixed set of a child.</summary>
public enum DentitionMode { Permanent, Primary, Mixed }
