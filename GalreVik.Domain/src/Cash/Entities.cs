/*
 * States of a cash shift and kinds of drawer transaction. Open is the default ShiftStatus.
 */
namespace GalreVik.Domain.Cash;

public enum ShiftStatus { Open, Closed }
public enum CashTransactionType { CashIn, CashOut, DrawerOpen }
