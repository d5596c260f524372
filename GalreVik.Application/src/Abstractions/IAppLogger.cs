/*
 * Logging contract with three levels; warnings and errors can also carry an exception.
 */
namespace GalreVik.Application.Abstractions;

public interface IAppLogger
{
    void Info(string message, object? data = null);
    void Warn(string message, object? data = null, Exception? ex = null);
    /// <summary>
    /// The exception comes before data here but after it in Warn, so positional arguments must not
    /// be swapped between the two.
    /// </summary>
    void Error(string message, Exception? ex = null, object? data = null);
}
