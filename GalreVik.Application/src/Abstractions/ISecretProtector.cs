/*
 * Pairs a byte-level protect step with its reverse, so stored secrets are handled as bytes in both
 * directions.
 */
namespace GalreVik.Application.Abstractions;

public interface ISecretProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
