/*
 * Shows a form in a dialog whose save button validates the form, runs the supplied save delegate,
 * and closes with a true result only when the save succeeds.
 */
using CommunityToolkit.Mvvm.Input;

namespace GalreVik.App.Infrastructure;

public sealed partial class FormDialogVm : DialogVm
{
    public FormVm Form { get; }
    public override double DialogWidth { get; }

    /// <summary>The text on the save button; pages overrule the Save default for a different verb.</summary>
    public string SaveLabel { get; }
    private readonly Func<Task> _save;

    public FormDialogVm(string title, FormVm form, Func<Task> save, double width = 640,
        string saveKey = "Common.Save")
    {
        Title = title;
        Form = form;
        _save = save;
        DialogWidth = width;
        SaveLabel = L.T(saveKey);
    }

    [RelayCommand]
    private async Task Save()
    {
        // Clears the previous failure message so a retry starts clean.
        Error = null;
        // An invalid form stops here, without setting IsBusy or calling the delegate.
        if (!Form.Validate())
            return;
        try
        {
            IsBusy = true;
            await _save();
            // Reached only if the delegate did not throw. An exception leaves the dialog open with
            // its message in Error.
            Close(true);
        }
        catch (Exception ex) { Error = Ui.ErrorText(ex); }
        finally { IsBusy = false; }
    }
}
