namespace PelviTro.Shared.Contracts;

/// <summary>A file the user picked from the device, held in memory as its name and bytes.</summary>
public sealed record PickedFile(string Name, byte[] Bytes);
