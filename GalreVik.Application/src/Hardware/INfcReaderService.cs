/*
 * NFC reader contract: taps from the hardware, from keyboard entry or from simulation all surface
 * through CardScanned. Configure takes the reader settings, and Mode reports the current mode.
 * GetStatus and ListReaders serve device setup, and the service is disposable.
 */
using GalreVik.Application.Customers;
using GalreVik.Domain.Customers;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Hardware;

public interface INfcReaderService : IDisposable
{
    /// <summary>
    /// A card tap. Customers: resolves the loyalty card and returns the customer.
    /// Drivers: resolves the driver card, starts a shift and returns null (drivers
    /// have no account). Either way the reading is logged locally (spec §21.1) and
    /// the card's UidHash is never logged.
    /// </summary>
    event EventHandler<NfcCardScannedEventArgs> CardScanned;

    NfcReaderMode Mode { get; }

    void Configure(NfcSettings settings);
    DeviceStatus GetStatus();

    IReadOnlyList<string> ListReaders();

    /// <summary>The fallback "keyboard mode": the receptionist's card reader typed the UID and
    /// pressed Enter, outside any text box — resolve it like any other tap.</summary>
    void SubmitKeyboardInput(string uid);

    /// <summary>Test-hardware simulation (spec §21.7): resolves a UID as if tapped. Works in every mode — the keyboard entry field is the simulator.</summary>
    void SimulateTap(string uid);
}
