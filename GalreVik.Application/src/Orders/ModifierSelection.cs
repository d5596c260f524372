/*
 * Picks one option within a modifier group, and Quantity defaults to one.
 */
namespace GalreVik.Application.Orders;

public sealed record ModifierSelection(
    Guid GroupId,
    Guid OptionId,
    decimal Quantity = 1m
);
