/*
 * Table shapes and table states. Square and Available are the defaults.
 */
namespace GalreVik.Domain.Tables;

public enum TableShape { Square, Round, Rectangle }
public enum TableStatus { Available, Occupied, Reserved, Cleaning, OutOfService }
