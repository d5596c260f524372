/*
 * The password hasher accepts the right secret and refuses a wrong one or a malformed hash.
 */
using GalreVik.Infrastructure.Security;

namespace GalreVik.Tests.Infrastructure;

public sealed class Pbkdf2PasswordHasherTests
{
    [Fact]
    public void Verify_accepts_the_secret_and_refuses_anything_else()
    {
        var hasher = new Pbkdf2PasswordHasher(1000);
        var hash = hasher.Hash("1234");
        Assert.StartsWith("pbkdf2$1000$", hash);
        Assert.True(hasher.Verify("1234", hash));
        Assert.False(hasher.Verify("1235", hash));
        Assert.False(hasher.Verify("1234", "pbkdf2$x$y$z"));
    }
}
