/*
 * Keeps the audit log as a numbered hash chain. Each write increments the single "audit"
 * SequenceCounter, builds an AuditLog from the entry and the session, and hashes it together with
 * the previous record's hash. The counter and the log are stored in the same transaction. Searches
 * filter the date window in the store and the other filters in memory. Verification recomputes
 * every hash in sequence order, then compares the record count with the counter.
 */
using System.Security.Cryptography;
using System.Text;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Security;
using GalreVik.Domain.Audit;
using GalreVik.Domain.Devices;

namespace GalreVik.Application.Audit;

public sealed class AuditService : IAuditService
{
    private IDataStore store;
    private ISessionContext session;
    private IAuthorizationService authz;

    public AuditService(
        IDataStore store,
        ISessionContext session,
        IAuthorizationService authz
    )
    {
        this.store = store;
        this.session = session;
        this.authz = authz;
    }

    // --- Escritura ---

    public async Task WriteAsync(IDataTransaction tx, AuditEntry entry)
    {
        // Folio + último hash de la cadena: fila única, se lee y bloquea dentro
        // de la transacción (igual que las series de facturación).
        SequenceCounter? chain = await tx.FirstOrDefaultAsync<SequenceCounter>(c =>
            c.Key == "audit"
        );
        // Remembers whether the counter row was missing, so the first write inserts it and later
        // writes update it.
        bool isNew = chain == null;
        chain ??= new SequenceCounter { Key = "audit" };

        // The incremented value becomes this record's Sequence. VerifyAsync expects the sequences
        // 1, 2, 3 with no gap, so every write must go through this counter.
        chain.LastValue++;

        UserSession? current = session.Current;
        // User fields fall back to the session when the entry leaves them null. PrevHash takes the
        // counter's last hash, which links this record to the one before it.
        var log = new AuditLog
        {
            Sequence = chain.LastValue,
            Timestamp = tx.Now,
            UserId = entry.UserId ?? current?.UserId,
            UserName = entry.UserName ?? current?.Username,
            Action = entry.Action,
            Description = entry.Description,
            EntityType = entry.EntityType,
            EntityId = entry.EntityId,
            EntityRef = entry.EntityRef,
            TerminalName = session.TerminalName,
            AuthorizedById = entry.Approval?.ApproverId,
            AuthorizedByName = entry.Approval?.ApproverName,
            AuthMethod = entry.Approval?.Method.ToString(),
            Reason = entry.Reason ?? entry.Approval?.Reason,
            BeforeValue = Truncate(entry.Before),
            AfterValue = Truncate(entry.After),
            PrevHash = chain.LastHash,
        };
        // The hash is computed only after every hashed field, PrevHash included, has been set.
        // Hash itself is not part of the input.
        log.Hash = ComputeHash(log);
        // Storing the new hash on the counter lets the next write link to this record.
        chain.LastHash = log.Hash;

        if (isNew)
            tx.Insert(chain);
        else
            tx.Update(chain);
        // The counter and the log go into the same transaction, so a rollback discards both and
        // leaves no gap in the sequence.
        tx.Insert(log);
    }

    /// <summary>
    /// Wraps the write in a transaction of its own, opened through the store.
    /// </summary>
    public Task WriteAsync(AuditEntry entry, CancellationToken ct = default) =>
        store.TransactAsync(tx => WriteAsync(tx, entry), ct);

    // --- Consulta y verificación ---

    public async Task<List<AuditLog>> QueryAsync(
        AuditQuery query,
        CancellationToken ct = default
    )
    {
        // Checks audit.view before any data is read.
        this.authz.Demand("audit.view");

        // Missing bounds widen to the full DateTime range. The window is half-open, so a record
        // stamped exactly at To is left out.
        DateTime from = query.From ?? DateTime.MinValue;
        DateTime to = query.To ?? DateTime.MaxValue;
        IEnumerable<AuditLog> rows = await store.QueryAsync<AuditLog>(
            a => a.Timestamp >= from && a.Timestamp < to,
            ct
        );

        // These filters run in memory on the rows the store returned.
        if (!string.IsNullOrWhiteSpace(query.Action))
            rows = rows.Where(a => a.Action == query.Action);
        // A user matches both as the one who acted and as the approver.
        if (query.UserId is Guid uid)
            rows = rows.Where(a => a.UserId == uid || a.AuthorizedById == uid);
        if (!string.IsNullOrWhiteSpace(query.Text))
        {
            // The text is trimmed, then matched as a case-insensitive substring in any of five
            // fields. For example, " caja " finds the description "Cierre de Caja 2".
            string text = query.Text.Trim();
            rows = rows.Where(a =>
                Contains(a.Description, text)
                || Contains(a.EntityRef, text)
                || Contains(a.UserName, text)
                || Contains(a.AuthorizedByName, text)
                || Contains(a.Reason, text)
            );
        }

        // The newest sequences come first and Take stops at Max, so a Max of zero or less gives an
        // empty list.
        return rows.OrderByDescending(a => a.Sequence).Take(query.Max).ToList();
    }

    public async Task<AuditVerification> VerifyAsync(CancellationToken ct = default)
    {
        this.authz.Demand("audit.view");

        // Loads the whole table and sorts it by Sequence, because the chain can only be checked in
        // order.
        List<AuditLog> records = (
            await store.QueryAsync<AuditLog>(null, ct)
        ).OrderBy(a => a.Sequence).ToList();

        // The first record must have sequence 1 and a null PrevHash.
        string? prev = null;
        long expected = 1;
        foreach (AuditLog a in records)
        {
            bool gap = a.Sequence != expected;
            bool hashMismatch = !string.Equals(ComputeHash(a), a.Hash);
            bool chainBroken = a.PrevHash != prev;
            // Stops at the first record whose number skips, whose content no longer matches its
            // hash, or whose PrevHash differs from the previous record's hash. It reports that
            // record's sequence.
            if (gap || hashMismatch || chainBroken)
                return new AuditVerification(false, records.Count, a.Sequence);

            prev = a.Hash;
            expected++;
        }

        // Poda: registros borrados al final dejan el contador por delante.
        SequenceCounter? counter = (
            await store.QueryAsync<SequenceCounter>(
                c => c.Key == "audit",
                ct
            )
        ).FirstOrDefault();
        // Records removed from the end still pass the loop, so the counter is compared with the
        // count. With 5 records and a counter at 7, sequence 6 is reported as broken. When there
        // is no counter row, this check is skipped.
        if (counter != null && counter.LastValue != records.Count)
            return new AuditVerification(false, records.Count, records.Count + 1);

        // An empty table with no counter counts as valid, with zero records.
        return new AuditVerification(true, records.Count, null);
    }

    // --- Internos ---

    private static bool Contains(string? value, string text) =>
        value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Values up to 20,000 characters are kept whole; longer values keep only their first 20,000.
    /// </summary>
    private static string? Truncate(string? value) =>
        value == null || value.Length <= 20_000 ? value : value[..20_000];

    /// <summary>Huella canónica del registro (campos separados por unidad) + hash previo.</summary>
    internal static string ComputeHash(AuditLog r)
    {
        // Fields are joined in this fixed order with the unit separator U+001F. Changing the
        // order, the separator or the field list changes every hash and makes existing records
        // fail VerifyAsync.
        const char sep = '\u001f';
        string canon = string.Join(
            sep,
            [
                r.Sequence,
                r.Timestamp.Ticks,
                r.UserId,
                r.UserName,
                r.Action,
                r.Description,
                r.EntityType,
                r.EntityId,
                r.EntityRef,
                r.TerminalName,
                r.AuthorizedById,
                r.AuthorizedByName,
                r.AuthMethod,
                r.Reason,
                r.BeforeValue,
                r.AfterValue,
                r.PrevHash,
            ]
        );
        // Takes the SHA-256 of the UTF-8 text and returns it as 64 uppercase hexadecimal
        // characters.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(canon));
        return Convert.ToHexString(hash);
    }
}
