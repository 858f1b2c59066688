using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// Post-login app shell (left sidebar, page host, right Quick tasks drawer, bottom-right toast stack).
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    // Force-password-change gate: when the initial setup flagged the boss's login, this
    // replaces the whole UI ("Change login password" page) and hides the nav; cleared on a successful change.
    [ObservableProperty] private bool mustChangePassword;
    /// <summary>
    /// Each gate text passes an English and an Arabic string to UiStrings.Tr; keep both wordings in
    /// step.
    /// </summary>
    public string ForcePwTitle => UiStrings.Tr("Change login password", "تغيير كلمة سر الدخول");
    /// <summary>
    /// The body tells the user the change is required to continue, matching a gate that hides
    /// navigation until it succeeds.
    /// </summary>
    public string ForcePwBody => UiStrings.Tr("The initial setup flagged your account for a password change (usually because the password is shared). Change it now to continue.", "شاشة الإعداد الأولي عَلِقَ حسابك لتغيير كلمة السر (لأن الكلمة على الأغلب مشتركة). غيّرها الآن لتكمل.");
}

/// <summary>Collects the current page's live draft values (dirty-guard read hook).</summary>
public interface IDirtyProvider { bool HasChanges(); }

/// <summary>
/// A page content view model that can be refreshed after a surface closes, rather than casting each
/// page to its concrete type.
/// </summary>
public interface IRefreshable { Task RefreshAsync(); }
