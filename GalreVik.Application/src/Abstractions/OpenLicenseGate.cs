/*
 * DemandSelling does nothing, so this gate never blocks selling.
 */
namespace GalreVik.Application.Abstractions;

/// <summary>Por defecto la aplicación no restringe funciones de venta.</summary>
public sealed class OpenLicenseGate : ILicenseGate
{
    public void DemandSelling() { }
}
