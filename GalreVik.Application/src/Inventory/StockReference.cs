/*
 * An immutable record holding a type, an optional id, a number and an optional reason.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Application.Inventory;

public sealed record StockReference(string Type, Guid? Id, string Number, string? Reason = null);
