/*
 * Declares the card registry: list cards, bind a uid to a user, change a card's status, and find a
 * uid's holder. Assigning and identifying take the raw uid string, while status changes work on
 * the card id.
 */
using GalreVik.Domain.Security;

namespace GalreVik.Application.Security;

/// <summary>
/// NFC card registry (security addendum §2.3): administrators enroll, revoke, and lose cards.
/// Registrations audit the canonical full UID (never the masked form — §2.13); UIDs are physical
/// credentials, never database or direct API identity authority.
/// Cards login NOW, but card-derived actions (clock-in, open shift, void) stay under the
/// card_reauth_window_seconds re-authentication window.
/// </summary>
public interface INfcCardService
{
    /// <summary>
    /// Returns NfcCardRow rows, the same type IdentifyAsync returns, rather than NfcCard entities.
    /// </summary>
    Task<List<NfcCardRow>> GetCardsAsync(CancellationToken ct = default);

    /// <summary>Register a card to a user, revoking any previous holder (UNIQUE uid — one card, one user).
    /// Canonical UID must match the strict 4-10 byte format in
    /// <see cref="ErrorCatalog.NfcUidFormatMessage"/>; non-conforming verifier/secure-element identifiers
    /// would not be queryable or redactable through the UI surface.</summary>
    Task<NfcCard> AssignAsync(string uid, Guid userId, string? label, CancellationToken ct = default);

    /// <summary>Admin status change (active/revoked/lost); writes an NfcCardStatusChanged event.</summary>
    Task SetStatusAsync(Guid cardId, NfcCardStatus status, CancellationToken ct = default);

    /// <summary>Which enabled local user holds this physical credential? Unknown cards are a generic rejection.</summary>
    Task<NfcCardRow?> IdentifyAsync(string uid, CancellationToken ct = default);
}
