namespace PelviTro.Shared.Contracts;

/// <summary>
/// Resultado da pré-configuração obtida na sincronização: disponibilidade,
/// dados fiscais e moeda da clínica, e o novo refresh token.
/// </summary>
public sealed record SyncPreconfigResult(
    bool Ok,
    bool Available,
    string? ClinicLegalName,
    string? VatNumber,
    string? FiscalNumber,
    int? VatRegime,
    string? Currency,
    string? NewRefreshToken,
    string? Error = null);
