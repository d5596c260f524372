/*
 * Kinds of stock movement: a manual adjustment, or either side of a transfer.
 */
namespace GalreVik.App.ViewModels.Pages;

public enum StockMoveKind
{
    Manual,
    TransferIn,
    TransferOut
}
