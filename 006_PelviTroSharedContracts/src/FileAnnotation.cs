namespace PelviTro.Shared.Contracts;

/// <summary>One freehand shape on an image annotation. Coordinates are 0..1 fractions of the image so
/// they're resolution-independent; <see cref="Shape"/> is rect | ellipse | arrow.</summary>
public sealed record FileAnnotation(string Shape, double X, double Y, double W, double H, string? Label = null);
