using PelviTro.Application.Abstractions;

namespace PelviTro.Desktop.ViewModels;

/// <summary>The clinic's letterhead for printed documents: its name and one address/contact line.</summary>
internal static class ClinicHeader
{
    public static async Task<(string Name, string Line)> ResolveAsync(IClinicSettingsService settings)
    {
        var s = await settings.GetAsync();
        var name = string.IsNullOrWhiteSpace(s.DisplayName) ? s.LegalName : s.DisplayName;
        var line = string.Join(" · ", new[] { s.Address, s.Phone, s.Email }.Where(x => !string.IsNullOrWhiteSpace(x)));
        return (name, line);
    }
}
