namespace PelviTro.Domain.Tenancy;

/// <summary>Whether a clinic charges tax. The single flag that gates all tax math (VatRegimePolicy.Effective).</summary>
public enum VatRegime
{
    /// <summary>Pre-registration: tax 0 everywhere, no tax lines, no disclaimer.</summary>
    NotRegistered = 0,

    /// <summary>Registered: standard/reduced/exempt lines are taxed and enumerated on the invoice.</summary>
    Registered = 1,
}
