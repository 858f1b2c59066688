using PelviTro.Application.Abstractions;

namespace PelviTro.Infrastructure.Persistence;

/// <summary>
/// Issuer key from the environment. PELVITRO_LICENSE_PRIVATE_KEY holds the
/// PKCS#8 PEM inline (use literal newlines or \n escapes); or
/// PELVITRO_LICENSE_PRIVATE_KEY_FILE points at a PEM on disk.
/// </summary>
public sealed class EnvLicenseSigningKey : ILicenseSigningKey
{
    private readonly Func<string, string?> _env;

    /// <summary>
    /// The lookup can be injected to supply variables without touching the process environment;
    /// null means the real environment.
    /// </summary>
    public EnvLicenseSigningKey(Func<string, string?>? env = null) =>
        _env = env ?? Environment.GetEnvironmentVariable;

    public string PrivateKeyPem
    {
        get
        {
            // The inline value takes precedence over the file path whenever it is not blank.
            var inline = _env("PELVITRO_LICENSE_PRIVATE_KEY");
            if (!string.IsNullOrWhiteSpace(inline))
                return inline.Contains("\\n") ? inline.Replace("\\n", "\n") : inline;

            var path = _env("PELVITRO_LICENSE_PRIVATE_KEY_FILE");
            // A missing file counts the same as an unset path and falls through to the exception.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                return File.ReadAllText(path);

            throw new InvalidOperationException(
                "No license signing key configured. Set PELVITRO_LICENSE_PRIVATE_KEY " +
                "(PKCS#8 PEM) or PELVITRO_LICENSE_PRIVATE_KEY_FILE (path to the PEM). " +
                "The shipped app cannot mint licenses.");
        }
    }
}
