/*
 * Dialog that asks for a password and closes with the typed text. Ok refuses an empty value, so an
 * empty or null result can only come from cancelling.
 */
using GalreVik.App.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Diálogo para pedir/confirmar una contraseña (cifrado de respaldos, restaurar, protección de capturas). Cierra con la contraseña escrita; un valor vacío significa "cancelado".</summary>
public sealed partial class PasswordPromptDialogVm : DialogVm
{
    [ObservableProperty] private string _password = "";

    public PasswordPromptDialogVm(string title, string label)
    {
        Title = title;
        Label = label;
    }

    public string Label { get; }

    public override double DialogWidth
    {
        get { return 420; }
    }

    [RelayCommand]
    private void Ok()
    {
        // The value starts as an empty string, so pressing Ok without typing shows the required
        // error and keeps the dialog open.
        if (string.IsNullOrEmpty(Password))
        {
            Error = ViewModelBase.L.T("Val.Required");
            return;
        }
        Close(Password);
    }
}
