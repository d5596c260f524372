/*
 * Licensing: the trial on a fresh data root (within it, ended by an old first use, a clock turned
 * back, the build-date limit), the licence rules' branches, and the key reader refusing what the
 * program's public key does not verify. No test makes a key that verifies.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalreVik.Infrastructure;
using GalreVik.Infrastructure.Licensing;

namespace GalreVik.Tests.Infrastructure;

[Collection(EnvironmentCollection.Name)]
public sealed class LicensingTests : IDisposable
{
    // The program's public key (004 LicenseService.PublicKey).
    const string ProgramKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzOt8fmWo2bvjw49JvWk4MnsP3/g2Adp7G2HmlZk51NVTkTJQlAQcH7TvRg+TPEqG1iamVpjju+rjy/l6QF6r/g==";

    readonly string _dir = Path.Combine(Path.GetTempPath(), "galrevik-lic-" + Guid.NewGuid().ToString("N"));
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>A fresh data root whose outside slot (under ApplicationData) is its own too.</summary>
    string NewRoot()
    {
        var run = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(run, "config"));
        return Path.Combine(run, "root");
    }

    [Fact]
    public void Trial_runs_from_first_use_to_the_build_limit_and_catches_a_clock_turned_back()
    {
        // On Windows the outside slot is this user's registry: the test must not touch the real trial.
        if (OperatingSystem.IsWindows()) return;
        var now = DateTime.UtcNow;

        // A fresh install is within the trial, and a second start keeps its first use.
        var root = NewRoot();
        Assert.Equal(new TrialStatus(false, 14, "active"), TrialLicense.CheckAndRecord(now, 45, root));
        Assert.Equal(new TrialStatus(false, 14, "active"), TrialLicense.CheckAndRecord(now, 45, root));

        // terminal.id created 15 days ago: ended, and still ended with the data root deleted.
        root = NewRoot();
        var id = Path.Combine(root, "Data", "terminal.id");
        Directory.CreateDirectory(Path.GetDirectoryName(id)!);
        File.WriteAllText(id, Guid.NewGuid().ToString());
        File.SetCreationTimeUtc(id, now.AddDays(-15));
        Assert.Equal(new TrialStatus(true, 0, "ended"), TrialLicense.CheckAndRecord(now, 45, root));
        Directory.Delete(root, true);
        Assert.Equal("ended", TrialLicense.CheckAndRecord(now, 45, root).Reason);

        // The program last ran with the clock two days ahead (sealed by its own path); now it is caught.
        root = NewRoot();
        TrialLicense.Evaluate([], now.AddDays(2), now, out var later);
        foreach (var slot in SealedSlots.For("TrialState", ".trial", root)) slot.Write(later!);
        Assert.Equal(new TrialStatus(true, 0, "clock"), TrialLicense.CheckAndRecord(now, 45, root));
        // A clock before the build is caught too.
        Assert.Equal("clock", TrialLicense.CheckAndRecord(now.AddDays(3), 45, NewRoot()).Reason);

        // The build-date limit: built 40 days ago leaves 5 days, built 50 days ago none.
        Assert.Equal(new TrialStatus(false, 5, "active"), TrialLicense.CheckAndRecord(now.AddDays(-40), 45, NewRoot()));
        Assert.Equal(new TrialStatus(true, 0, "ended"), TrialLicense.CheckAndRecord(now.AddDays(-50), 45, NewRoot()));
    }

    [Fact]
    public void Rules_fall_back_on_the_trial_only_without_a_key_and_refuse_a_wrong_machine_or_an_expired_key()
    {
        var today = new DateOnly(2025, 6, 1);
        var code = MachineCode.From("this pc");
        LicenseData Key(DateOnly endsOn) => new("L-1", "Customer", "Restaurant", code, new DateOnly(2025, 1, 1), endsOn, 1);
        LicenseState Eval(LicenseData? key, bool hasKey = true, string? machine = null, DateOnly? lastSeen = null) =>
            LicenseRules.Evaluate(key, hasKey, machine ?? code, today, lastSeen);

        // No key: the trial decides. A key that did not read is Invalid and gets no trial.
        var missing = Eval(null, hasKey: false);
        Assert.Equal(new LicenseState(LicenseStatus.Trial, null, 9), LicenseRules.WithTrial(missing, new TrialStatus(false, 9, "active")));
        Assert.Equal(LicenseStatus.TrialEnded, LicenseRules.WithTrial(missing, new TrialStatus(true, 0, "ended")).Status);
        Assert.Equal(LicenseStatus.ClockBack, LicenseRules.WithTrial(missing, new TrialStatus(true, 0, "clock")).Status);
        Assert.Equal(LicenseStatus.Invalid, LicenseRules.WithTrial(Eval(null), new TrialStatus(false, 9, "active")).Status);

        // The machine code is compared normalised; another machine's key does not sell.
        var key = Key(today.AddDays(31));
        Assert.Equal(new LicenseState(LicenseStatus.Valid, key, 31), Eval(key, machine: code.Replace("-", "").ToLowerInvariant()));
        Assert.True(Eval(key, machine: MachineCode.From("other pc")) is { Status: LicenseStatus.WrongMachine, CanSell: false });
        Assert.Equal(LicenseStatus.ClockBack, Eval(key, lastSeen: today.AddDays(2)).Status);

        // Expiring within 30 days, 7 days of grace after the end, then expired.
        Assert.Equal(new LicenseState(LicenseStatus.Expiring, Key(today.AddDays(30)), 30), Eval(Key(today.AddDays(30))));
        var grace = Eval(Key(today.AddDays(-7)));
        Assert.True(grace is { Status: LicenseStatus.Grace, DaysLeft: 0, CanSell: true });
        var expired = Eval(Key(today.AddDays(-8)));
        Assert.True(expired is { Status: LicenseStatus.Expired, CanSell: false });
    }

    [Fact]
    public void Key_reader_refuses_garbage_and_tokens_the_program_key_does_not_verify()
    {
        foreach (var text in new[] { null, "", "garbage", "a.b", "e30=.e30=", "e30=.e30=.e30=" })
            Assert.Null(LicenseKey.Read(text, ProgramKey));

        // A well-formed token signed by a throwaway key made here, which is not the program's key.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string Token(int devices)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new LicenseData("L-1", "C", "R", MachineCode.Current(), DateOnly.MinValue, DateOnly.MaxValue, devices));
            return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256));
        }
        Assert.Null(LicenseKey.Read(Token(1), ProgramKey));

        // Its payload changed under the same signature does not verify even against the throwaway key.
        var tampered = Token(99).Split('.')[0] + "." + Token(1).Split('.')[1];
        Assert.Null(LicenseKey.Read(tampered, Convert.ToBase64String(other.ExportSubjectPublicKeyInfo())));
    }
}
