/*
 * Shared screen machinery: a base view model whose RunAsync guards an action with IsBusy, turns
 * any exception into an error dialog, and can show a success toast; dialog view models that finish
 * a task when they close; and one UiServices instance that holds the dialog stack and the toast
 * list the views bind to. A dialog is shown by adding it to Dialogs and awaiting its Completion,
 * which is set only when Close removes it again. WithApprovalAsync runs an operation once without
 * a token and, when manager approval is required, shows the approval dialog and retries once with
 * the returned token.
 */
using System.Windows.Threading;
using GalreVik.Domain.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Windows;

namespace GalreVik.App.Infrastructure;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;

    protected static Loc L => Loc.Instance;
    protected static UiServices Ui => UiServices.Instance;

    protected async Task<bool> RunAsync(Func<Task> action, string? successKey = null)
    {
        // A second call while one is still running returns false at once instead of running in
        // parallel, so callers cannot tell it apart from a failed action.
        if (IsBusy) return false;
        IsBusy = true;
        try
        {
            await action();
            if (successKey != null) Ui.Toast(L.T(successKey), ToastKind.Success);
            return true;
        }
        catch (Exception e)
        {
            // Awaiting the error dialog keeps IsBusy true until the user dismisses it; the
            // exception is not rethrown, so the result is simply false.
            await Ui.ShowErrorAsync(e);
            return false;
        }
        finally { IsBusy = false; }
    }
}

public sealed class ToastVm(string message, ToastKind kind)
{
    public string Message { get; } = message;
    public ToastKind Kind { get; } = kind;
}

public abstract partial class DialogVm : ViewModelBase
{
    /// <summary>
    /// TrySetResult lets only the first Close set the result, so closing twice does nothing the
    /// second time.
    /// </summary>
    private readonly TaskCompletionSource<object?> _completion = new();

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string? _error;

    public Task<object?> Completion => _completion.Task;
    public virtual double DialogWidth => 560;
    public virtual bool CanCancel => true;

    protected void Close(object? result = null)
    {
        // The dialog leaves the stack before its task completes, so code awaiting Completion
        // already sees it gone.
        UiServices.Instance.RemoveDialog(this);
        _completion.TrySetResult(result);
    }

    [RelayCommand]
    public void Cancel()
    {
        // When CanCancel is false, Cancel does nothing and the dialog can close only through its
        // own Close call.
        if (CanCancel) Close(null);
    }
}

public sealed partial class UiServices : ObservableObject
{
    public static UiServices Instance { get; } = new();

    public IServiceProvider? Services { get; set; }

    /// <summary>
    /// Reads the business-day start hour from the current PosSettings on every access, so Services
    /// must be set before this is used.
    /// </summary>
    public DateTime BusinessToday =>
        GalreVik.Application.Common.BusinessCalendar.DateOf(
            DateTime.Now, Services!.GetRequiredService<GalreVik.Application.Common.ISettingsService>()
                .Current<GalreVik.Domain.Settings.PosSettings>().BusinessDayStartHour).ToDateTime(TimeOnly.MinValue);
    public GalreVik.Application.Abstractions.IAppLogger? Log { get; set; }
    public Func<string, object?, Task>? Navigator { get; set; }

    public ObservableCollection<DialogVm> Dialogs { get; } = [];
    [ObservableProperty]
    private bool _hasDialogs;
    public ObservableCollection<ToastVm> Toasts { get; } = [];

    public Task<object?> ShowAsync(DialogVm dialog)
    {
        Dialogs.Add(dialog);
        HasDialogs = true;
        return dialog.Completion;
    }

    /// <summary>
    /// Any result that is not a T, including the null from Cancel, yields default.
    /// </summary>
    public async Task<T?> ShowAsync<T>(DialogVm dialog) =>
        await ShowAsync(dialog) is T v ? v : default;

    internal void RemoveDialog(DialogVm dialog)
    {
        Dialogs.Remove(dialog);
        HasDialogs = Dialogs.Count > 0;
    }

    public void Toast(string message, ToastKind kind = ToastKind.Info)
    {
        var toast = new ToastVm(message, kind);
        Toasts.Add(toast);
        // Error toasts stay for 7 seconds and all others for 4; each toast has its own timer,
        // which stops on its first tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 7 : 4) };
        timer.Tick += (_, _) => { timer.Stop(); Toasts.Remove(toast); };
        timer.Start();
    }

    /// <summary>
    /// With no Navigator set, navigation completes at once and does nothing.
    /// </summary>
    public Task NavigateAsync(string page, object? parameter = null) =>
        Navigator?.Invoke(page, parameter) ?? Task.CompletedTask;

    /// <summary>يترجم أي استثناء إلى رسالة عربية مفهومة.</summary>
    public string ErrorText(Exception ex)
    {
        var L = Loc.Instance;
        // The arms are tried in order, so a more specific exception type must stay above any type
        // it derives from; only the storage, IO and fallback arms write to the log.
        return ex switch
        {
            PermissionDeniedException p => L.F("Err.PermissionDenied", L.T("Perm." + p.Permission)),
            AuthorizationRequiredException ar => L.F("Err.AuthorizationRequired",
                string.Join("، ", ar.Permissions.Select(p => L.T("Perm." + p)))),
            BusinessException b => L.F(b.Code, [.. b.Args.Select(arg => arg is string k && L.Has(k) ? L.T(k) : arg)]),
            StorageException => LogError("Storage error", ex, L.T("Err.Storage")),
            System.IO.IOException => LogError("IO error", ex, L.T("Err.Busy")),
            _ => LogError("Unexpected error", ex, L.T("Err.Unexpected")),
        };
    }

    private string LogError(string message, Exception ex, string result)
    {
        Log?.Error(message, ex, null);
        return result;
    }

    public Task ShowErrorAsync(Exception ex) =>
        ShowAsync(new ViewModels.Dialogs.MessageDialogVm(Loc.Instance.T("Common.Error"), ErrorText(ex), MessageKind.Error));

    public Task InfoAsync(string title, string message) =>
        ShowAsync(new ViewModels.Dialogs.MessageDialogVm(title, message, MessageKind.Info));

    /// <summary>
    /// Only a dialog result of true counts as confirmed; a cancel returns null, which gives false.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, bool danger = false) =>
        await ShowAsync(new ViewModels.Dialogs.MessageDialogVm(title, message, danger ? MessageKind.Danger : MessageKind.Info)) is bool b && b;

    /// <summary>ينفّذ العملية؛ إن لزم تفويض مدير يعرض نافذة المصادقة ويعيد التنفيذ.</summary>
    public async Task<(bool Ok, T? Value)> WithApprovalAsync<T>(
        Func<GalreVik.Application.Security.ApprovalToken?, Task<T>> operation,
        string? context = null, string? reason = null)
    {
        try
        {
            return (true, await operation(null));
        }
        catch (AuthorizationRequiredException ar)
        {
            var token = await ShowAsync<GalreVik.Application.Security.ApprovalToken>(
                new ViewModels.Dialogs.ManagerAuthDialogVm(ar.Permissions, context, reason));
            // A cancelled approval dialog, or any result that is not an ApprovalToken, ends the
            // operation with Ok false and nothing run.
            if (token == null) return (false, default);
            // The retry runs only once; if it throws, even another AuthorizationRequiredException,
            // the exception reaches the caller.
            return (true, await operation(token));
        }
    }

    /// <summary>
    /// Wraps an operation that returns no value so that it reports true, and gives back only the Ok
    /// flag.
    /// </summary>
    public async Task<bool> WithApprovalAsync(
        Func<GalreVik.Application.Security.ApprovalToken?, Task> operation,
        string? context = null, string? reason = null) =>
        (await WithApprovalAsync<bool>(async t => { await operation(t); return true; }, context, reason)).Ok;
}

public static class UiThread
{
    public static void Post(Action action)
    {
        // With no running Application the action is dropped; on the UI thread it runs at once,
        // otherwise it is queued without waiting.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d == null) return;
        if (d.CheckAccess()) action();
        else d.BeginInvoke(action);
    }
}
