/*
 * Payment methods and payment record states. Cash and Completed are the defaults.
 */
namespace GalreVik.Domain.Payments;

public enum PaymentKind { Cash, Knet, Card, Other, Loyalty }
public enum PaymentStatus { Completed, Cancelled }
