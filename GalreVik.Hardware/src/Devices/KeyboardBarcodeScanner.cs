/*
 * Separates barcode-gun bursts from human typing by key timing. Each printable character is
 * buffered with its timestamp, a long pause restarts the buffer, and Enter decides whether the
 * buffer was a scan. A scan must be fast, evenly paced, long enough and carry the configured
 * prefix, which is stripped before Scanned fires.
 */
using System.Text;
using GalreVik.Application.Hardware;
using GalreVik.Domain.Settings;

namespace GalreVik.Hardware.Devices;

/// <summary>USB 条码枪常作为高速键盘输入并以 Enter 结束，区分扫描与表单输入。</summary>
public sealed class KeyboardBarcodeScanner : IBarcodeScannerService
{
    private BarcodeSettings _settings = new();
    private readonly StringBuilder _buffer = new();
    private long _lastKey;
    private long _firstKey;

    public event EventHandler<string>? Scanned;

    public void Configure(BarcodeSettings settings)
    {
        _settings = settings;
        Reset();
    }

    public bool ProcessCharacter(char c, long timestampMs)
    {
        if (!_settings.Enabled || char.IsControl(c)) return false;
        // The gap has a 15 ms floor: with MaxKeyIntervalMs 10, a 12 ms gap keeps the buffer, while
        // a 20 ms gap restarts it with this character.
        if (_buffer.Length > 0 && timestampMs - _lastKey > Math.Max(15, _settings.MaxKeyIntervalMs)) Reset();
        if (_buffer.Length == 0) _firstKey = timestampMs;
        _buffer.Append(c);
        _lastKey = timestampMs;
        // True only from the second buffered character, so a lone first keystroke reports false.
        return _buffer.Length > 1;
    }

    public bool ProcessEnter(long timestampMs)
    {
        if (!_settings.Enabled || _buffer.Length == 0) return false;
        var enterGap = timestampMs - _lastKey;
        bool fastEnough = enterGap <= Math.Max(15, _settings.MaxKeyIntervalMs) * 2;
        // Average gap across the burst, e.g. 10 characters over 90 ms give 10 ms each, compared
        // with MaxKeyIntervalMs without the 15 ms floor.
        bool consistentSpeed = _buffer.Length < 2 || (double)(_lastKey - _firstKey) / (_buffer.Length - 1) <= _settings.MaxKeyIntervalMs;
        var value = _buffer.ToString();
        // Cleared before any check, so a rejected Enter still discards the buffered characters.
        Reset();
        if (!fastEnough || !consistentSpeed || value.Length < Math.Max(2, _settings.MinLength)) return false;
        if (!string.IsNullOrEmpty(_settings.Prefix))
        {
            if (!value.StartsWith(_settings.Prefix, StringComparison.Ordinal)) return false;
            value = value[_settings.Prefix.Length..];
        }
        Scanned?.Invoke(this, value);
        return true;
    }

    public void Reset()
    {
        _buffer.Clear();
        _lastKey = 0;
        _firstKey = 0;
    }
}
