/*
 * Wraps one note template for the picker, choosing the Albanian or English body once at
 * construction.
 */
using CommunityToolkit.Mvvm.Input;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.ViewModels;

/// <summary>
/// One catalog template in the picker, in the doctor's language.
/// </summary>
public sealed class TemplatePickViewModel
{
    public TemplatePickViewModel(NoteTemplateItem t, bool albanian, System.Action<TemplatePickViewModel> insert)
    {
        Name = t.Name;
        Body = albanian ? t.BodySq : t.BodyEn;
        InsertCommand = new RelayCommand(() => insert(this));
    }

    public string Name { get; }
    public string Body { get; }

    /// <summary>
    /// Bodies over 140 characters keep 139 plus the ellipsis, so the preview stays at 140
    /// characters; a body of exactly 140 shows whole.
    /// </summary>
    public string Preview => Body.Length > 140 ? Body[..139] + "…" : Body;

    public RelayCommand InsertCommand { get; }
}
