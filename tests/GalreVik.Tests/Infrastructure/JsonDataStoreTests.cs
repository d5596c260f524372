/*
 * The JSON store's contract: commit and restart, rollback, a transaction's own pending writes,
 * CommitThenThrow, version conflicts, stamps, and Reset, each on a fresh temporary data root.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Security;
using GalreVik.Infrastructure;
using GalreVik.Infrastructure.Storage;

namespace GalreVik.Tests.Infrastructure;

/// <summary>
/// Each test gets its own temporary folder, a clock it can move and a session with a known user and
/// terminal, so commit stamps can be compared exactly. Dispose removes the folder.
/// </summary>
public sealed class JsonDataStoreTests : IDisposable
{
    /// <summary>
    /// Now is settable, so a test can advance time between two writes and see UpdatedAt move while
    /// CreatedAt stays.
    /// </summary>
    sealed class FixedClock : IClock { public DateTime Now { get; set; } = new(2025, 3, 1, 10, 0, 0); }

    readonly string _dir = Path.Combine(Path.GetTempPath(), "galrevik-store-" + Guid.NewGuid().ToString("N"));
    readonly AppPaths _paths;
    readonly FixedClock _clock = new();
    readonly SessionContext _session = new();
    /// <summary>
    /// These ids are what a commit copies into CreatedBy, UpdatedBy and TerminalId.
    /// </summary>
    readonly Guid _userId = Guid.NewGuid(), _terminal = Guid.NewGuid();

    public JsonDataStoreTests()
    {
        _paths = new AppPaths(false, _dir);
        // EnsureCreated makes the data folder before any store writes to it.
        _paths.EnsureCreated();
        // The terminal and the user are set before any store is built, because commits stamp rows
        // from this session.
        _session.SetTerminal(_terminal, "T1");
        _session.SignIn(new UserSession { UserId = _userId, Username = "boss" });
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each call gives a separate store over the same folder. A new store reads the files again,
    /// which is how these tests stand in for a restart.
    /// </summary>
    JsonDataStore NewStore() => new(_paths, _clock, _session);

    /// <summary>
    /// Each table is one file named after its row type, here Users.json.
    /// </summary>
    string UsersFile => Path.Combine(_paths.DataDirectory, "Users.json");

    [Fact]
    public async Task Commit_stamps_rows_writes_a_json_array_and_survives_a_restart()
    {
        var store = NewStore();
        var user = new User { Username = "ali" };
        await store.TransactAsync(tx => { tx.Insert(user); return Task.CompletedTask; });

        // The commit sets Version to 1 and stamps CreatedAt, CreatedBy and TerminalId on the very
        // object that was inserted.
        Assert.Equal((1, _clock.Now, _userId, _terminal), (user.Version, user.CreatedAt, user.CreatedBy!.Value, user.TerminalId!.Value));
        var bytes = File.ReadAllBytes(UsersFile);
        // The first byte is '[', so the table is written as a JSON array, and no .tmp file remains
        // after the commit.
        Assert.Equal((byte)'[', bytes[0]);
        Assert.Empty(Directory.GetFiles(_paths.DataDirectory, "*.tmp"));

        // Moving the clock one hour makes UpdatedAt differ from CreatedAt.
        _clock.Now = _clock.Now.AddHours(1);
        var again = (await store.GetAsync<User>(user.Id))!;
        again.FullName = "Ali";
        await store.TransactAsync(tx => { tx.Update(again); return Task.CompletedTask; });
        // Each committed update raises Version by one, here from 1 to 2.
        Assert.Equal(2, again.Version);

        // A fresh store reading the file sees the update and its stamps, and CreatedAt is kept
        // from the insert.
        var stored = Assert.Single(await NewStore().QueryAsync<User>());
        Assert.Equal(("ali", "Ali", 2, _clock.Now, _userId), (stored.Username, stored.FullName, stored.Version, stored.UpdatedAt!.Value, stored.UpdatedBy!.Value));
        Assert.Equal(user.CreatedAt, stored.CreatedAt);
    }

    [Fact]
    public async Task A_throw_discards_the_writes_and_reads_are_copies()
    {
        var store = NewStore();
        var user = new User { Username = "ali" };
        await store.TransactAsync(tx => { tx.Insert(user); return Task.CompletedTask; });
        var before = File.ReadAllText(UsersFile);

        await Assert.ThrowsAsync<BusinessException>(() => store.TransactAsync(async tx =>
        {
            var read = (await tx.GetAsync<User>(user.Id))!;
            read.FailedAttempts = 5;
            // An update and an insert are both pending when the throw comes. Neither reaches the
            // store or the file, and the exception reaches the caller unchanged.
            tx.Update(read);
            tx.Insert(new User { Username = "omar" });
            throw new BusinessException("Err.Test");
        }));

        var now = Assert.Single(await store.QueryAsync<User>());
        Assert.Equal(0, now.FailedAttempts);
        now.FailedAttempts = 9; // a copy: the store keeps its own
        Assert.Equal(0, (await store.GetAsync<User>(user.Id))!.FailedAttempts);
        // The file's text is identical, so a failed transaction does not rewrite it.
        Assert.Equal(before, File.ReadAllText(UsersFile));

        // A transaction that changes nothing writes nothing.
        var stamp = File.GetLastWriteTimeUtc(UsersFile);
        // This transaction only reads. The unchanged write time and the absent
        // SequenceCounters.json show that no table file is written or created.
        await store.TransactAsync(tx => tx.QueryAsync<User>());
        Assert.Equal(stamp, File.GetLastWriteTimeUtc(UsersFile));
        Assert.False(File.Exists(Path.Combine(_paths.DataDirectory, "SequenceCounters.json")));
    }

    [Fact]
    public async Task A_transaction_sees_its_own_pending_inserts_updates_and_deletes()
    {
        var store = NewStore();
        var gone = new User { Username = "gone" };
        await store.TransactAsync(tx => { tx.Insert(gone); return Task.CompletedTask; });

        var seqs = await store.TransactAsync(async tx =>
        {
            var values = new List<long>();
            for (var i = 0; i < 2; i++) // two audit writes: the second sees the first's pending counter
            {
                var counter = await tx.FirstOrDefaultAsync<SequenceCounter>(c => c.Key == "audit");
                // The first pass finds no counter and inserts one with 1. The second pass finds
                // that pending insert and raises it to 2.
                if (counter is null) { counter = new SequenceCounter { Key = "audit", LastValue = 1 }; tx.Insert(counter); }
                else { counter.LastValue++; tx.Update(counter); }
                values.Add(counter.LastValue);
            }
            var added = new User { Username = "new" };
            tx.Insert(added);
            // The change made after Insert is the one committed, as the final assertion shows.
            added.FullName = "set after insert";
            Assert.True(await tx.AnyAsync<User>(u => u.Username == "new"));
            tx.Delete((await tx.GetAsync<User>(gone.Id))!);
            // Inside the transaction a pending delete already hides the row from Get and from
            // Query.
            Assert.Null(await tx.GetAsync<User>(gone.Id));
            Assert.Equal(["new"], (await tx.QueryAsync<User>()).Select(u => u.Username));
            return values;
        });

        Assert.Equal([1L, 2L], seqs);
        // A single counter row holding 2 shows that the second pass updated the pending row
        // instead of inserting another.
        Assert.Equal(2, Assert.Single(await NewStore().QueryAsync<SequenceCounter>()).LastValue);
        Assert.Equal("set after insert", Assert.Single(await NewStore().QueryAsync<User>()).FullName);
    }

    [Fact]
    public async Task CommitThenThrow_commits_and_throws_its_inner_but_a_stale_version_commits_nothing()
    {
        var store = NewStore();
        var user = new User { Username = "ali" };
        var inner = await Assert.ThrowsAsync<BusinessException>(() => store.TransactAsync(tx =>
        {
            tx.Insert(user);
            // CommitThenThrow commits the pending writes and then rethrows its inner exception, so
            // the caller sees the BusinessException and the user row is stored.
            throw new CommitThenThrow(new BusinessException("Err.Login.Invalid"));
        }));
        Assert.Equal("Err.Login.Invalid", inner.Code);
        Assert.Equal(1, await NewStore().CountAsync<User>());

        var first = (await store.GetAsync<User>(user.Id))!;
        // Two copies read at Version 1. Committing the first raises the stored row to 2, so the
        // stale copy no longer matches.
        var stale = (await store.GetAsync<User>(user.Id))!;
        first.Phone = "1";
        await store.TransactAsync(tx => { tx.Update(first); return Task.CompletedTask; });
        stale.Phone = "2";
        // The stale update raises ConcurrencyException, and the insert in the same transaction is
        // dropped with it.
        await Assert.ThrowsAsync<ConcurrencyException>(() => store.TransactAsync(tx =>
        {
            tx.Insert(new User { Username = "omar" });
            tx.Update(stale);
            return Task.CompletedTask;
        }));
        var stored = Assert.Single(await NewStore().QueryAsync<User>());
        // The stored row keeps the first update's phone and version 2.
        Assert.Equal(("1", 2), (stored.Phone, stored.Version));
    }

    [Fact]
    public async Task Reset_drops_the_loaded_rows_so_the_files_are_read_again()
    {
        var store = NewStore();
        await store.TransactAsync(tx => { tx.Insert(new User { Username = "ali" }); return Task.CompletedTask; });
        var other = NewStore();
        await other.TransactAsync(tx => { tx.Insert(new User { Username = "omar" }); return Task.CompletedTask; });

        // The first store keeps the rows it already loaded, so it does not see the row written by
        // the other store.
        Assert.Equal(1, await store.CountAsync<User>());
        store.Reset();
        // After Reset the store reads the file again and counts both rows.
        Assert.Equal(2, await store.CountAsync<User>());
    }
}
