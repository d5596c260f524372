/*
 * What the close-shift dialog hands over: the counted cash, the count by denomination when it was
 * counted that way, and the cashier's notes.
 */
namespace GalreVik.Application.Cash;

public sealed record CloseShiftRequest(decimal CountedCash, Dictionary<string, int>? Denominations = null, string? Notes = null);
