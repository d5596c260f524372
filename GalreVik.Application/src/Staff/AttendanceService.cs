/*
 * Clocks staff in or out after verifying either an NFC card or a PIN, with each whole attempt run
 * inside one store transaction. Both entry points resolve the user and then hand off to
 * ClockAsync, which closes the user's open attendance record or creates a new one. Failed
 * verifications write a ClockFailed audit entry through the same transaction before the wrapped
 * error is thrown. Successful clock actions are also audited in that transaction.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Common;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;
using GalreVik.Domain.Staff;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Staff;

/// <summary>Clock-in / clock-out by NFC card or numeric PIN. Both paths write audit. A second
/// clock action within a minute of the open record is refused.</summary>
public sealed class AttendanceService : IAttendanceService
{
    private readonly IDataStore store;
    private readonly IPasswordHasher hasher;
    private readonly NfcCardHasher cardHasher;
    private readonly IAuditService audit;
    private readonly GalreVik.Application.Common.ISettingsService settings;

    public AttendanceService(IDataStore store, IPasswordHasher hasher, NfcCardHasher cardHasher,
                             IAuditService audit, GalreVik.Application.Common.ISettingsService settings)
    {
        this.store = store;
        this.hasher = hasher;
        this.cardHasher = cardHasher;
        this.audit = audit;
        this.settings = settings;
    }

    public async Task<AttendanceResult> ClockWithCardAsync(string uid, CancellationToken ct = default)
    {
        // A blank UID gets the same error as an unknown card, but no audit entry is written
        // because no transaction has started.
        if (string.IsNullOrWhiteSpace(uid)) throw new BusinessException("Err.Nfc.UnknownCard");
        // Cards are matched by hash, so the raw UID is only used for hashing and for the hint in
        // the failure audit.
        var hash = await cardHasher.HashAsync(uid);
        return await store.TransactAsync(async tx =>
        {
            var card = (await tx.QueryAsync<NfcCard>(c => c.UidHash == hash && c.Status == NfcCardStatus.Active)).FirstOrDefault();
            if (card is null)                                             // unknown card — log, commit, reject
            {
                await audit.WriteAsync(tx, new AuditEntry("ClockFailed") { Description = "unknown NFC card " + NfcCardHasher.Hint(uid) });
                throw new CommitThenThrow(new BusinessException("Err.Nfc.UnknownCard"));
            }
            // A card that points to a missing user fails with the same error but is thrown
            // plainly, with no ClockFailed audit.
            var user = await tx.GetAsync<GalreVik.Domain.Security.User>(card.UserId) ?? throw new BusinessException("Err.Nfc.UnknownCard");
            // The card's last-used time is set from the transaction clock before the clock action
            // itself is checked.
            card.LastUsedAt = tx.Now;
            tx.Update(card);
            return await ClockAsync(tx, user, AuthMethod.Nfc);
        }, ct);
    }

    public async Task<AttendanceResult> ClockWithPinAsync(Guid userId, string pin, CancellationToken ct = default)
    {
        return await store.TransactAsync(async tx =>
        {
            // An unknown user id throws without an audit entry, since no user is available to
            // attribute it to.
            var user = await tx.GetAsync<GalreVik.Domain.Security.User>(userId) ?? throw new BusinessException("Err.Login.Invalid");
            // A null PIN is checked as an empty string, and a user with no PIN hash is always
            // rejected and audited.
            if (user.PinHash is null || !hasher.Verify(pin ?? "", user.PinHash))
            {
                await audit.WriteAsync(tx, new AuditEntry("ClockFailed") { UserId = user.Id, UserName = user.Username, Description = "wrong PIN" });
                throw new CommitThenThrow(new BusinessException("Err.Login.Invalid"));
            }
            return await ClockAsync(tx, user, AuthMethod.Pin);
        }, ct);
    }

    private async Task<AttendanceResult> ClockAsync(IDataTransaction tx, GalreVik.Domain.Security.User user, AuthMethod method)
    {
        // The active check runs only after the card or PIN has been verified.
        if (!user.IsActive) throw new BusinessException("Err.Login.Inactive");
        var now = tx.Now;
        // If several records are open, only the one with the latest ClockIn is closed.
        var open = (await tx.QueryAsync<AttendanceRecord>(a => a.UserId == user.Id && a.ClockOut == null)).OrderByDescending(a => a.ClockIn).FirstOrDefault();

        if (open is not null)
        {
            // For example, a record opened at 09:00:00 and a tap at 09:00:40 is 40 s, which is
            // under one minute, so it is refused; a tap at 17:00 closes it.
            if (now - open.ClockIn < DoubleTapGuard)
                throw new BusinessException("Err.Att.TooSoon", user.FullName);
            open.ClockOut = now;
            open.ClockOutMethod = method;
            tx.Update(open);
            await audit.WriteAsync(tx, new AuditEntry("ClockOut") { UserId = user.Id, UserName = user.Username, EntityType = nameof(AttendanceRecord), EntityId = open.Id, Description = $"{open.HoursWorked(now)} h ({method})" });
            // The false flag marks a clock-out; a new record returns true with zero hours.
            return new AttendanceResult(open, false, open.HoursWorked(now));
        }

        var record = new AttendanceRecord
        {
            UserId = user.Id, UserName = user.Username, FullName = user.FullName, FullNameAr = user.FullNameAr,
            ClockIn = now, ClockInMethod = method, BusinessDate = BusinessCalendar.DateOf(now, settings.Current<PosSettings>().BusinessDayStartHour),
        };
        tx.Insert(record);
        await audit.WriteAsync(tx, new AuditEntry("ClockIn") { UserId = user.Id, UserName = user.Username, EntityType = nameof(AttendanceRecord), EntityId = record.Id, Description = method.ToString() });
        return new AttendanceResult(record, true, 0);
    }

    private static readonly TimeSpan DoubleTapGuard = TimeSpan.FromMinutes(1);
}
