namespace PelviTro.Application.Abstractions;

/// <summary>
/// Hands out invoice numbers.
/// </summary>
public interface IInvoiceNumberAllocator
{
    /// <summary>
    /// Hands out the next invoice number for <paramref name="series"/>, formatted as
    /// <c>prefix + seq.ToString("D6")</c>. Thread-safe and process-safe within one DB.
    /// </summary>
    /// <param name="locationId">Per-clinic counter row (each clinic's numbering restarts
    /// at its own 1); null → single shared row.</param>
    Task<string> NextAsync(string series, string prefix, Guid? locationId = null, CancellationToken cancellationToken = default);
}
