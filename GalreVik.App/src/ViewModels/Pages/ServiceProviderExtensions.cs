/*
 * Forwards to GetRequiredService unchanged, so an unregistered service still throws.
 */
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

public static class ServiceProviderExtensions
{
    public static T GetRequiredServiceSafe<T>(this IServiceProvider services) =>
        services.GetRequiredService<T>();
}
