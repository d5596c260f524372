/*
 * Registers the device services as singletons: one printer service behind both printer contracts,
 * the cash drawer, the NFC reader and the keyboard barcode scanner. They take IAppPaths, IEventBus,
 * IAppLogger and IClock from the core registration.
 */
using GalreVik.Application.Hardware;
using GalreVik.Hardware.Devices;
using GalreVik.Hardware.Printing;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.Hardware;

public static class HardwareRegistration
{
    public static IServiceCollection AddAgRestaurantHardware(this IServiceCollection services)
    {
        services.AddSingleton<ReceiptPrinterService>();
        services.AddSingleton<IReceiptPrinterService>(sp => sp.GetRequiredService<ReceiptPrinterService>());
        services.AddSingleton<IKitchenPrinterService>(sp => sp.GetRequiredService<ReceiptPrinterService>());
        services.AddSingleton<ICashDrawerService, CashDrawerService>();
        services.AddSingleton<INfcReaderService, NfcReaderService>();
        services.AddSingleton<IBarcodeScannerService, KeyboardBarcodeScanner>();
        return services;
    }
}
