/*
 * Manages staff badge cards: listing them, assigning them, changing their status and identifying a
 * scanned card. Every public method first demands the "nfc.manage" permission. Card lookups
 * compare only hashes from the injected hasher, so assigning and identifying must use the same
 * hasher to match. Writes run inside a store transaction that also writes the audit entry through
 * that transaction, so a card change and its audit record go through together. Display rows are
 * built by joining cards to users and roles in memory.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Domain.Common;
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;


/// <summary>
/// A card row with the assigned user's name + roles attached.
/// </summary>
public sealed record NfcCardRow(NfcCard Card, string UserName, string? UserNameAr,
                                string RolesEn, string RolesAr, bool UserActive);

/// <summary>
/// NFC card custody. The raw UID is stored only as a hash, so the database can say
/// "is this card assigned" without ever holding a readable value.
/// </summary>
public sealed class NfcCardService : INfcCardService
{
    private IDataStore    store;
    private IAuthorizationService authz;
    private NfcCardHasher         hasher;
    private IAuditService         audit;

    public NfcCardService(IDataStore store, IAuthorizationService authz, NfcCardHasher hasher, IAuditService audit)
    {
        this.store  = store;
        this.authz  = authz;
        this.hasher = hasher;
        this.audit  = audit;
    }

    public async Task<List<NfcCardRow>> GetCardsAsync(CancellationToken ct = default)
    {
        authz.Demand("nfc.manage");
        // Removed cards stay in the store as rows but are left out of the list.
        var cards = await store.QueryAsync<NfcCard>(c => c.Status != NfcCardStatus.Removed, ct);
        return await ToRowsAsync(cards, ct);
    }

    /// <summary>
    /// Loads every user and role, then joins them to each card in memory. A card whose user is
    /// missing gets "?" as its name, no roles and UserActive false. English role names are joined
    /// with ", ", Arabic ones with the Arabic comma, and rows are sorted by user name.
    /// </summary>
    private async Task<List<NfcCardRow>> ToRowsAsync(IEnumerable<NfcCard> cards, CancellationToken ct)
    {
        var users = await store.QueryAsync<User>(null, ct);
        var roles = await store.QueryAsync<Role>(null, ct);
        return cards.Select(c =>
        {
            var user  = users.FirstOrDefault(u => u.Id == c.UserId);
            var owned = user is null ? new List<Role>() : roles.Where(r => user.RoleIds.Contains(r.Id)).ToList();
            return new NfcCardRow(
                c,
                user?.FullName ?? "?", user?.FullNameAr,
                string.Join(", ", owned.Select(r => r.NameEn)),
                string.Join("، ", owned.Select(r => r.NameAr)),
                user?.IsActive ?? false);
        }).OrderBy(r => r.UserName).ToList();
    }

    public async Task<NfcCard> AssignAsync(string uid, Guid userId, string? label,
                                           CancellationToken ct = default)
    {
        authz.Demand("nfc.manage");
        // The length check applies to the normalized UID, and a null uid is treated as empty, so
        // it is rejected.
        if (NfcCardHasher.Normalize(uid ?? "").Length < 4)
            throw new BusinessException("Err.Nfc.InvalidUid");

        // The hash is computed before the transaction opens, and that same value is used for the
        // duplicate check and stored on the card.
        var hash = await hasher.HashAsync(uid!);
        return await store.TransactAsync(async tx =>
        {
            var user = await tx.GetRequiredAsync<User>(userId);
            // Only non-removed cards count as duplicates, so a UID whose earlier card was removed
            // can be assigned again.
            if (await tx.AnyAsync<NfcCard>(c => c.UidHash == hash && c.Status != NfcCardStatus.Removed))
                throw new BusinessException("Err.Nfc.AlreadyAssigned");

            var card = new NfcCard
            {
                UidHash          = hash,
                UidHint          = NfcCardHasher.Hint(uid!),
                UserId           = user.Id,
                Label            = label?.Trim(),
                StatusChangedAt = tx.Now,
            };
            tx.Insert(card);
            await audit.WriteAsync(tx, new AuditEntry("NfcAssigned")
            {
                EntityType = nameof(NfcCard), EntityId = card.Id, EntityRef = card.UidHint,
                Description = "assigned to " + user.Username,
            });
            return card;
        }, ct);
    }

    public async Task SetStatusAsync(Guid cardId, NfcCardStatus status, CancellationToken ct = default)
    {
        authz.Demand("nfc.manage");
        await store.TransactAsync(async tx =>
        {
            var card = await tx.GetRequiredAsync<NfcCard>(cardId);
            // A removed card is final: no status can be set on it, not even Removed again. Any
            // other target status, including the current one, is accepted and audited.
            if (card.Status == NfcCardStatus.Removed)
                throw new BusinessException("Err.Nfc.Removed");
            // The old status is captured before the change so the audit entry can record both
            // Before and After.
            var before = card.Status;
            card.Status           = status;
            card.StatusChangedAt = tx.Now;
            tx.Update(card);
            await audit.WriteAsync(tx, new AuditEntry("NfcStatusChanged")
            {
                EntityType = nameof(NfcCard), EntityId = card.Id, EntityRef = card.UidHint,
                Before = before.ToString(), After = status.ToString(),
            });
        }, ct);
    }

    /// <summary>
    /// Resolves a scanned raw UID to the card row holding it, without persisting the uid.
    /// </summary>
    public async Task<NfcCardRow?> IdentifyAsync(string uid, CancellationToken ct = default)
    {
        authz.Demand("nfc.manage");
        // The UID is hashed the same way as in AssignAsync so the scan matches the stored UidHash.
        // The raw uid is not written anywhere here.
        var hash = await hasher.HashAsync(uid);
        var cards = await store.QueryAsync<NfcCard>(c => c.UidHash == hash && c.Status != NfcCardStatus.Removed, ct);
        // No match yields null. AssignAsync refuses a second non-removed card with the same hash,
        // so at most one row is expected here.
        return (await ToRowsAsync(cards, ct)).FirstOrDefault();
    }
}
