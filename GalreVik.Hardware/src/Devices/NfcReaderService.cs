/*
 * Watches a PC/SC smart-card reader on a background thread, or accepts UIDs typed by a
 * keyboard-style reader or injected as simulated taps, and reports each one as a CardScanned event
 * tagged with its source. Configure swaps the settings under _gate, cancels any running loop and,
 * only in PC/SC mode, starts a new thread. That thread repeatedly opens a context, picks a reader
 * and blocks on status changes. A card arriving triggers a transmit, and the response minus its
 * two trailing status bytes becomes the hex UID. The loop and callers share _status, which
 * GetStatus returns as it stands.
 */
using System.Runtime.InteropServices;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Domain.Settings;

namespace GalreVik.Hardware.Devices;

/// <summary>PC/SC 接触式与 13.56 MHz 非接触卡读取所有权。</summary>
public sealed class NfcReaderService : INfcReaderService, IDisposable
{
    private readonly IAppLogger _log;
    /// <summary>
    /// Replaced by Configure; the PC/SC loop reads PcScReaderName from it on every pass, and
    /// keyboard input reads KeyboardMinLength from it.
    /// </summary>
    private NfcSettings _settings;
    /// <summary>
    /// Source of the running PC/SC thread's token, null when no loop runs; each Configure creates a
    /// new one, so an older thread only ever sees its own cancelled token.
    /// </summary>
    private CancellationTokenSource? _loop;
    private DeviceStatus _status = new(DeviceState.NotConfigured);
    private readonly object _gate = new();

    private const int ScopeUser = 0;
    private const int ShareShared = 2;
    private const int ProtocolT0 = 1;
    private const int ProtocolT1 = 2;
    private const int LeaveCard = 0;
    private const int StateUnaware = 0;
    private const int StateChanged = 2;
    private const int StatePresent = 32;
    /// <summary>
    /// Return code that WatchReader treats as an expired wait, going round again instead of leaving
    /// the reader.
    /// </summary>
    private const int Timeout = -2146435062;

    public NfcReaderService(IAppLogger log)
    {
        _log = log;
        _settings = new NfcSettings();
    }

    public event EventHandler<NfcCardScannedEventArgs>? CardScanned;

    public NfcReaderMode Mode { get; private set; }

    public void Configure(NfcSettings settings)
    {
        lock (_gate)
        {
            _settings = settings;
            Mode = settings.Mode;
            // Cancels the previous PC/SC thread, which stops at its next token check; it is not
            // waited for.
            StopLoop();
            // PC/SC mode starts as Offline; the loop later moves it to Ready, Error or back to
            // Offline.
            _status = Mode switch
            {
                NfcReaderMode.Disabled => new DeviceStatus(DeviceState.NotConfigured),
                NfcReaderMode.Simulation => new DeviceStatus(DeviceState.Simulation),
                NfcReaderMode.KeyboardWedge => new DeviceStatus(DeviceState.Ready, "keyboard"),
                _ => new DeviceStatus(DeviceState.Offline)
            };
            if (Mode == NfcReaderMode.PcSc)
            {
                _loop = new CancellationTokenSource();
                var token = _loop.Token;
                // The token is captured before the lambda so the thread never reads _loop, which
                // later calls replace; being a background thread, it does not keep the process
                // alive.
                new Thread(() => PcScLoop(token)) { IsBackground = true, Name = "NFC PC/SC" }.Start();
            }
        }
    }

    public DeviceStatus GetStatus() => _status;

    /// <summary>
    /// Opens a short-lived context only to enumerate readers, separate from the watch loop; failing
    /// to establish it or a missing winscard.dll gives an empty list.
    /// </summary>
    public IReadOnlyList<string> ListReaders()
    {
        nint context = IntPtr.Zero;
        try
        {
            if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out context) != 0) return Array.Empty<string>();
            return Readers(context);
        }
        catch (DllNotFoundException)
        {
            // 运行环境不提供 PC/SC 服务时保持枚举为空。
            return Array.Empty<string>();
        }
        finally { if (context != IntPtr.Zero) SCardReleaseContext(context); }
    }

    public void SubmitKeyboardInput(string uid)
    {
        if (Mode != NfcReaderMode.KeyboardWedge) return;
        var normalized = NfcCardHasher.Normalize(uid);
        // At least 4 characters are required even if KeyboardMinLength is lower: with
        // KeyboardMinLength 2, a normalized "A1B2" is raised and "A1B" is dropped without notice.
        if (normalized.Length >= Math.Max(4, _settings.KeyboardMinLength)) Raise(normalized, "keyboard");
    }

    public void SimulateTap(string uid)
    {
        // Unlike keyboard input, the wrong mode throws here, and the uid is raised as given, with
        // no normalizing or length check.
        if (Mode != NfcReaderMode.Simulation) throw new InvalidOperationException("Simulation mode is not enabled");
        Raise(uid, "simulation");
    }

    private void Raise(string uid, string source)
    {
        // Handler exceptions are logged and swallowed so a failing subscriber cannot end the PC/SC
        // thread or break the caller's input path; handlers run on whichever thread produced the
        // read.
        try { CardScanned?.Invoke(this, new NfcCardScannedEventArgs(uid, source)); }
        catch (Exception ex) { _log.Error("NFC handler failed", ex); }
    }

    private void StopLoop()
    {
        _loop?.Cancel();
        _loop = null;
    }

    public void Dispose() { lock (_gate) StopLoop(); }

    /// <summary>
    /// Each pass opens a fresh context and keeps it until WatchReader returns on an error or
    /// cancellation, and the finally releases it. A failed context retries after 3 s, a missing
    /// reader and other exceptions after 2 s, while a missing winscard.dll ends the thread for
    /// good.
    /// </summary>
    private void PcScLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            nint context = IntPtr.Zero;
            try
            {
                if (SCardEstablishContext(ScopeUser, IntPtr.Zero, IntPtr.Zero, out context) != 0)
                {
                    _status = new DeviceStatus(DeviceState.Error, "Smart card service unavailable");
                    Thread.Sleep(3000);
                    continue;
                }
                var found = Readers(context);
                // With no configured name, a reader whose name mentions PICC or Contactless is
                // preferred, else the first listed; a configured name must match exactly (ignoring
                // case), with no fallback.
                var reader = string.IsNullOrWhiteSpace(_settings.PcScReaderName)
                    ? found.FirstOrDefault(r => r.Contains("PICC", StringComparison.OrdinalIgnoreCase) || r.Contains("Contactless", StringComparison.OrdinalIgnoreCase)) ?? found.FirstOrDefault()
                    : found.FirstOrDefault(r => r.Equals(_settings.PcScReaderName, StringComparison.OrdinalIgnoreCase));
                if (reader is null)
                {
                    _status = new DeviceStatus(DeviceState.Offline, "No reader connected");
                    // Released and zeroed here so the finally does not release it a second time.
                    SCardReleaseContext(context); context = IntPtr.Zero;
                    Thread.Sleep(2000);
                    continue;
                }
                _status = new DeviceStatus(DeviceState.Ready, reader);
                // 阻塞等待状态变化，避免 PC/SC 连续调用产生 busy loop。
                WatchReader(context, reader, token);
            }
            catch (DllNotFoundException)
            {
                _status = new DeviceStatus(DeviceState.Error, "winscard.dll not available");
                break;
            }
            catch (Exception ex)
            {
                _log.Warn("NFC reader loop error", null, ex);
                _status = new DeviceStatus(DeviceState.Error, ex.Message);
                Thread.Sleep(2000);
            }
            finally { if (context != IntPtr.Zero) SCardReleaseContext(context); }
        }
    }

    private void WatchReader(nint context, string reader, CancellationToken token)
    {
        // CurrentState starts Unaware so the first call reports the reader's current state; with
        // cardWasPresent false, a card already on the reader is read at start-up.
        var state = new ReaderState { Reader = reader, CurrentState = StateUnaware };
        var states = new[] { state };
        bool cardWasPresent = false;
        while (!token.IsCancellationRequested)
        {
            int wait = SCardGetStatusChange(context, 500, states, 1);
            if (wait == Timeout) continue;
            // Any other nonzero code returns to PcScLoop, which releases the context and looks for
            // readers again.
            if (wait != 0) return;
            var present = (states[0].EventState & StatePresent) != 0;
            // The reported state, minus the changed flag, is fed back as the known state so the
            // next call waits until something differs.
            states[0].CurrentState = states[0].EventState & ~StateChanged;
            // Only the absent-to-present edge reads a UID, so a card left on the reader is
            // reported once; lifting it resets cardWasPresent for the next tap.
            if (present && !cardWasPresent)
            {
                var uid = ReadUid(context, reader);
                if (uid is not null) Raise(uid, "pcsc");
            }
            cardWasPresent = present;
        }
    }

    private string? ReadUid(nint context, string reader)
    {
        // Shared access, allowing either T0 or T1; a failed connect yields null, so no event is
        // raised.
        if (SCardConnect(context, reader, ShareShared, ProtocolT0 | ProtocolT1, out var card, out var protocol) != 0) return null;
        try
        {
            var sendRaw = new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
            // 258 bytes leaves room for a 256-byte payload plus two status bytes; length is in/out
            // and holds the received count after the transmit.
            var recvRaw = new byte[258];
            int length = recvRaw.Length;
            // The send header carries the protocol negotiated by SCardConnect and its own size; no
            // receive header is passed.
            var sendPci = new IoRequest { Protocol = protocol, Length = Marshal.SizeOf<IoRequest>() };
            var status = SCardTransmit(card, ref sendPci, sendRaw, sendRaw.Length, IntPtr.Zero, recvRaw, ref length);
            if (status != 0 || length < 2) return null;
            // Only a response ending in 0x90 0x00 is accepted; those bytes are stripped and the
            // rest becomes uppercase hex, e.g. 04 A1 B2 C3 90 00 gives "04A1B2C3".
            if (recvRaw[length - 2] != 0x90 || recvRaw[length - 1] != 0x00) return null;
            return Convert.ToHexString(recvRaw, 0, length - 2);
        }
        finally { SCardDisconnect(card, LeaveCard); }
    }

    /// <summary>
    /// The first call gets the size in chars and the second fills the buffer; names come separated
    /// by nulls with an empty trailing entry, so RemoveEmptyEntries leaves only the names.
    /// </summary>
    private static List<string> Readers(nint context)
    {
        int size = 0;
        if (SCardListReaders(context, null, null, ref size) != 0 || size <= 0) return new List<string>();
        var buffer = new char[size];
        if (SCardListReaders(context, null, buffer, ref size) != 0) return new List<string>();
        return new string(buffer, 0, size).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private struct IoRequest { public int Protocol; public int Length; }

    /// <summary>
    /// Sequential Unicode layout so Reader is marshalled as a wide-string pointer and Atr as an
    /// inline 36-byte array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReaderState
    {
        public string Reader;
        public nint UserData;
        public int CurrentState;
        public int EventState;
        public int AtrLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] Atr;
    }

    [DllImport("winscard.dll", EntryPoint = "SCardEstablishContext")]
    private static extern int SCardEstablishContext(int scope, nint r1, nint r2, out nint context);
    [DllImport("winscard.dll", EntryPoint = "SCardReleaseContext")]
    private static extern int SCardReleaseContext(nint context);
    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint context, string? groups, char[]? readers, ref int size);
    [DllImport("winscard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
    private static extern int SCardGetStatusChange(nint context, int timeout, [In, Out] ReaderState[] states, int count);
    [DllImport("winscard.dll", EntryPoint = "SCardConnectW", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint context, string reader, int share, int protocols, out nint card, out int activeProtocol);
    [DllImport("winscard.dll", EntryPoint = "SCardDisconnect")]
    private static extern int SCardDisconnect(nint card, int disposition);
    [DllImport("winscard.dll", EntryPoint = "SCardTransmit")]
    private static extern int SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, int sendLength, nint recvPci, byte[] recv, ref int recvLength);
}
