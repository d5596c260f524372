/*
 * Sign-in methods and NFC card states. Password and Active are the defaults.
 */
namespace GalreVik.Domain.Security;

public enum AuthMethod { Password, Pin, Nfc }
public enum NfcCardStatus { Active, Disabled, Removed }
