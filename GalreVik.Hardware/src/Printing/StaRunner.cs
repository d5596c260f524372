/*
 * Runs a function on an STA thread and returns its result, blocking the caller until the thread
 * ends.
 */
using System.Threading;

namespace GalreVik.Hardware.Printing;

/// <summary>Runs a function on a dedicated STA thread (WPF rendering needs one).</summary>
public static class StaRunner
{
    public static T Run<T>(Func<T> work)
    {
        // Already on STA, the work runs inline and its exceptions are not wrapped.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return work();

        T? result = default;
        Exception? error = null;
        var thread = new Thread(() =>
        {
            try { result = work(); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        thread.Join();
        // Exceptions from the worker thread surface here with the original as inner exception.
        if (error != null) throw new InvalidOperationException("Rendering failed", error);
        return result!;
    }
}
