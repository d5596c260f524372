/*
 * License guard with one void check for selling; callers continue only if it returns without
 * throwing.
 */
namespace GalreVik.Application.Abstractions;

public interface ILicenseGate
{
    void DemandSelling();
}
