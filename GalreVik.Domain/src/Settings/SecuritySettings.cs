/*
 * Sign-in and approval rules: password length, lockout after repeated failures (0 turns it off),
 * the sign-in methods allowed besides a password, the ways a manager may approve, and how long an
 * approval stays valid. Every method is allowed by default; card methods work only while the NFC
 * reader is on.
 */
namespace GalreVik.Domain.Settings;

public sealed class SecuritySettings : ISettingsSection
{
    /// <summary>6–64; never below 6.</summary>
    public int MinPasswordLength { get; set; } = 6;
    /// <summary>Failed attempts in a row that lock an account, 0–20.</summary>
    public int LockoutThreshold { get; set; } = 5;
    /// <summary>1–1440.</summary>
    public int LockoutMinutes { get; set; } = 15;
    public bool AllowPinLogin { get; set; } = true;
    public bool AllowNfcLogin { get; set; } = true;
    public bool ManagerAuthByPassword { get; set; } = true;
    public bool ManagerAuthByPin { get; set; } = true;
    public bool ManagerAuthByNfc { get; set; } = true;
    /// <summary>15–600.</summary>
    public int ApprovalValiditySeconds { get; set; } = 60;
}
