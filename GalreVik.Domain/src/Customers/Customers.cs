/*
 * Delivery progress states and loyalty transaction kinds. New and Earn are the defaults.
 */
namespace GalreVik.Domain.Customers;

public enum DeliveryStatus { New, Preparing, Ready, OutForDelivery, Delivered, Cancelled }

public enum LoyaltyTransactionType { Earn, Redeem, Reverse, Adjust }
