/*
 * Categories of toast notice, from neutral information to error severity.
 */
namespace GalreVik.App.Infrastructure;

public enum ToastKind { Info, Success, Warning, Error }
