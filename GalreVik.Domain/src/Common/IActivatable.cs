/*
 * Declares a readable and writable active flag that types can implement.
 */
namespace GalreVik.Domain.Common;

public interface IActivatable
{
    bool IsActive { get; set; }
}
