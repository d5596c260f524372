/*
 * Answers every licence question from one cached LicenseState. Refresh rebuilds that state from
 * the stored key, the machine code, today's date and the last-seen date, and folds in the trial
 * only when there is no key. The State getter reuses the cached verdict until the calendar day
 * changes; Recheck and Activate force a rebuild and raise Changed. DemandSelling turns a verdict
 * that cannot sell into a BusinessException whose message is a translation key built from the
 * status.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Domain.Common;
using GalreVik.Infrastructure;
using GalreVik.Infrastructure.Licensing;

namespace GalreVik.App.Infrastructure;

/// <summary>
/// The program's licence truth (sn-04 §3.5, m6-01 §1, se-11 §11.1): the key on disk, the
/// machine code, the date the program last saw, and the trial counter — combined by
/// <see cref="LicenseRules.Evaluate"/> into the one <see cref="LicenseState"/> everything
/// asks. Neither the screen nor the selling method keeps a judgement of its own.
/// </summary>
public sealed class LicenseService : ILicenseGate
{
    /// <summary>
    /// The public half of the key pair that signs licence keys (sn-04 §3.2).
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzOt8fmWo2bvjw49JvWk4MnsP3/g2Adp7G2HmlZk51NVTkTJQlAQcH7TvRg+TPEqG1iamVpjju+rjy/l6QF6r/g==";

    /// <inheritdoc/>
    public string MachineCode { get; } = GalreVik.Infrastructure.Licensing.MachineCode.Current();

    private readonly GalreVik.Infrastructure.Licensing.LicenseStore _store;
    private readonly Func<TrialStatus> _trial;
    private readonly bool _acceptsKeys;

    // The state depends on today (trial counting, near-expiry) and on the stored key and
    // trial file, none of which a screen changes behind its back — so it is evaluated
    // fresh whenever the calendar day moves, and kept across ordinary property reads.
    private DateOnly _evaluatedOn;
    private LicenseState? _state;

    /// <summary>
    /// Raised when a recheck changes the verdict and after every activation.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Wires the gate. When <paramref name="acceptsKeys"/> is false no stored key is read and
    /// activation is refused.
    /// </summary>
    public LicenseService(string baseDirectory, Func<TrialStatus> trial, bool acceptsKeys = true)
    {
        _store = new GalreVik.Infrastructure.Licensing.LicenseStore(baseDirectory);
        _trial = trial;
        _acceptsKeys = acceptsKeys;
    }

    /// <inheritdoc/>
    public LicenseState State
    {
        get
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            // The first read evaluates. After that, a change of local date, such as the first read
            // after midnight, re-evaluates once, and the rest of that day reuses the result.
            if (_state is null || _evaluatedOn != today) Refresh(today);
            return _state!;
        }
    }

    /// <inheritdoc/>
    public void Recheck()
    {
        var before = _state?.Status;
        Refresh(DateOnly.FromDateTime(DateTime.Now));
        // before stays null until the first evaluation, so a first Recheck always raises Changed.
        // Later calls raise it only when Status itself differs.
        if (before != _state!.Status) Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Refresh(DateOnly today)
    {
        // With keys turned off, null stands for no key at all, so hasKey becomes false below.
        var text = _acceptsKeys ? _store.ReadKey() : null;
        LicenseData? data = LicenseKey.Read(text, PublicKey);

        // LastSeen is read before RecordSeen runs below, so the clock check compares today with
        // the record left by an earlier evaluation.
        var state = LicenseRules.Evaluate(
            data, hasKey: text is not null, MachineCode, today, _store.LastSeen());

        // The trial counts days on this machine — but only when there is no key at all:
        // a broken key never consumes trial days.
        if (state.Status == LicenseStatus.Missing) state = LicenseRules.WithTrial(state, _trial());

        // A turned-back clock must not advance the no-turning-back record (sn-04 §3.5.6).
        if (state.Status is not LicenseStatus.ClockBack) _store.RecordSeen(today);

        _state = state;
        _evaluatedOn = today;
    }

    /// <inheritdoc/>
    public void DemandSelling()
    {
        LicenseState state = State;
        // The message is "Err.License." followed by the status's string form, so each refusing
        // status has its own translation key.
        if (!state.CanSell) throw new BusinessException("Err.License." + state.Status);
    }

    /// <summary>
    /// Validates and stores a pasted key, returning the verdict so the screen says the right
    /// thing. A key that does not read, is invalid, belongs to another machine or meets a
    /// turned-back clock is refused, naming why — such a paste never replaces the saved key.
    /// </summary>
    public LicenseState Activate(string text)
    {
        if (!_acceptsKeys) throw new BusinessException("Err.License.Invalid");

        LicenseData? data = LicenseKey.Read(text, PublicKey);
        if (data is null) throw new BusinessException("Err.License.Invalid");

        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        LicenseState state = LicenseRules.Evaluate(
            data, hasKey: true, MachineCode, today, _store.LastSeen());
        // Only these three statuses are refused. Any other status is saved and returned as the new
        // verdict.
        if (state.Status is LicenseStatus.Invalid or LicenseStatus.WrongMachine or LicenseStatus.ClockBack)
            throw new BusinessException("Err.License." + state.Status);

        _store.SaveKey(text);
        // Refresh reads the just-saved key back from the store and records today as seen, so the
        // returned state matches State. Changed is raised even when the status stayed the same.
        Refresh(today);
        Changed?.Invoke(this, EventArgs.Empty);
        return _state!;
    }
}
