/*
 * Prints each kind of document on a physical printer and records what happened on the order or
 * ticket. Every method resolves a printer, builds a shared ReceiptContext from the current
 * settings, and has DocumentBuilders produce the document. It then sends the document to the
 * receipt or kitchen printer service and wraps the hardware result in an OutputResult. Receipts
 * and kitchen tickets write their outcome back in a store transaction that re-reads the entity
 * first. Receipt reprints also write an audit entry that carries the approval.
 */
using GalreVik.Application.Abstractions;
using GalreVik.Application.Audit;
using GalreVik.Application.Cash;
using GalreVik.Application.Common;
using GalreVik.Application.Hardware;
using GalreVik.Application.Security;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;

namespace GalreVik.Application.Printing;

public sealed class PrintService : IPrintService
{
    /// <summary>
    /// Supplies the store, settings, session, auth, clock, audit, log and current user that every
    /// method here draws on.
    /// </summary>
    private readonly ServiceCore core;
    private readonly IReceiptPrinterService receiptPrinter;
    private readonly IKitchenPrinterService kitchenPrinter;
    private readonly IUiLanguage language;
    private readonly IAppPaths paths;

    public PrintService(ServiceCore core, IReceiptPrinterService receiptPrinter, IKitchenPrinterService kitchenPrinter, IUiLanguage language, IAppPaths paths)
    {
        this.core = core;
        this.receiptPrinter = receiptPrinter;
        this.kitchenPrinter = kitchenPrinter;
        this.language = language;
        this.paths = paths;
    }

    // ------------------------------ contexts ------------------------------

    private async Task<ReceiptContext> ContextAsync(PrinterDevice? printer)
    {
        // Settings are read on each call, so a change applies to the next document without a
        // restart.
        var profile = core.Settings.Current<RestaurantProfile>();
        byte[]? logo = null;
        if (profile.LogoFile is { } file)
        {
            // Only the file name of LogoFile is kept, so the lookup always stays inside
            // ImagesDirectory. A missing file just prints without a logo.
            var p = Path.Combine(paths.ImagesDirectory, Path.GetFileName(file));
            if (File.Exists(p))
            {
                logo = await File.ReadAllBytesAsync(p);
            }
        }

        return new ReceiptContext
        {
            Profile = profile,
            Receipt = core.Settings.Current<ReceiptSettings>(),
            Currency = core.Settings.Current<CurrencySettings>(),
            Tax = core.Settings.Current<TaxSettings>(),
            InterfaceArabic = language.IsArabic,
            Logo = logo,
            WidthMm = printer?.PaperWidthMm ?? 80,
            TerminalName = core.Session.TerminalName,
            PrintedAt = core.Clock.Now,
        };
    }

    private async Task<PrinterDevice?> ReceiptPrinterAsync()
    {
        // Returns null when the terminal record is missing, has no receipt printer assigned, or
        // points to a missing or inactive printer. Callers report every one of these cases as "not
        // configured".
        var terminal = await core.Store.GetAsync<Terminal>(core.Session.TerminalId);
        if (terminal?.ReceiptPrinterId is not { } id)
        {
            return null;
        }

        var printer = await core.Store.GetAsync<PrinterDevice>(id);
        return printer is { IsActive: true } ? printer : null;
    }

    // ------------------------------- receipts -------------------------------

    public async Task<PrintDocument> BuildReceiptPreviewAsync(Guid orderId, CancellationToken ct = default)
    {
        var order = await core.Store.GetRequiredAsync<Order>(orderId);
        var payments = await core.Store.QueryAsync<Payment>(p => p.OrderId == orderId, ct);
        var printer = await ReceiptPrinterAsync();
        var context = await ContextAsync(printer);
        // A preview builds the same document as a print but checks no permission and changes
        // nothing. It shows the copy marking once the receipt has been printed at least once.
        return DocumentBuilders.Receipt(order, payments, context, order.ReceiptPrintCount > 0);
    }

    public async Task<OutputResult> PrintReceiptAsync(Guid orderId, ApprovalToken? approval = null, CancellationToken ct = default)
    {
        var order = await core.Store.GetRequiredAsync<Order>(orderId);
        // Decided from the count before printing. Only receipts printed once the order is paid are
        // counted, so a bill printed before payment leaves the paid receipt the original.
        var isCopy = order.ReceiptPrintCount > 0;
        ApprovalOutcome? outcome = null;
        if (isCopy)
        {
            // The outcome returned here is stored on the audit entry written below.
            outcome = core.Auth.Require(approval, "receipt.reprint"); // reprints are audited
        }
        else if (!core.Auth.Has("payment.take"))
        {
            core.Auth.Demand("receipt.reprint");
        }

        var printer = await ReceiptPrinterAsync();
        if (printer is null)
        {
            return OutputResult.NotConfigured("Err.Printer.NotConfigured");
        }

        var payments = await core.Store.QueryAsync<Payment>(p => p.OrderId == orderId, ct);
        var context = await ContextAsync(printer);
        var doc = DocumentBuilders.Receipt(order, payments, context, isCopy);

        // Receipt copies: customer setting, capped at 5. A reprint is always a single copy.
        var copies = isCopy ? 1 : Math.Clamp(core.Settings.Current<ReceiptSettings>().Copies, 1, 5);
        // The loop is seeded with a successful result so it starts, and it stops at the first
        // failure. Example: with Copies = 3, if copy 2 fails then copy 3 is not tried. The result
        // is that failure and the count is not raised, even though one copy came out.
        var result = HardwareResult.Ok(false);
        for (var i = 0; i < copies && result.Success; i++)
        {
            result = await receiptPrinter.PrintAsync(doc, printer, ct);
        }

        // The order is re-read inside the transaction so the increment applies to the stored
        // count, not to the copy read at the start.
        await core.Store.TransactAsync(async tx =>
        {
            if (result.Success)
            {
                var fresh = await tx.GetRequiredAsync<Order>(orderId);
                if (fresh.PaidAt is not null) fresh.ReceiptPrintCount++;
                fresh.AddEvent(
                    isCopy ? "ReceiptReprinted" : "ReceiptPrinted",
                    tx.Now,
                    core.User.UserId,
                    core.User.Username,
                    result.Simulated ? OrderNote.Of("Simulation") : printer.Name);
                tx.Update(fresh);
            }

            // A reprint is audited whether it succeeded or failed. The failure's error key goes
            // into the description.
            if (isCopy)
            {
                await core.Audit.WriteAsync(tx, new AuditEntry("ReceiptReprint")
                {
                    EntityType = nameof(Order),
                    EntityId = order.Id,
                    EntityRef = order.Number,
                    Description = result.Success ? "printed" : $"failed: {result.ErrorKey}",
                    Approval = outcome,
                });
            }
        }, ct);

        if (!result.Success)
        {
            core.Log.Warn("Receipt printing failed", new { order.Number, result.ErrorKey, result.Detail });
        }

        return OutputResult.From(result);
    }

    // ------------------------------- kitchen -------------------------------

    /// <summary>
    /// Groups each ticket's items by their resolved printer and prints each group. Failures on
    /// one group do not affect the others; the outcome is recorded on the ticket.
    /// </summary>
    public async Task<List<OutputResult>> PrintKitchenTicketsAsync(IEnumerable<Guid> ticketIds, bool reprint = false, CancellationToken ct = default)
    {
        var results = new List<OutputResult>();
        // Only active printers go into the map, so an item routed to an inactive printer is
        // treated as having no printer.
        var printers = (await core.Store.QueryAsync<PrinterDevice>(p => p.IsActive, ct)).ToDictionary(p => p.Id);
        var stations = (await core.Store.QueryAsync<KitchenStation>(null, ct)).ToDictionary(s => s.Id);
        var categories = (await core.Store.QueryAsync<MenuCategory>(null, ct)).ToDictionary(c => c.Id);
        var context = await ContextAsync(null);

        // Duplicate ids are printed once. A ticket that does not exist adds no result, so results
        // do not line up one-to-one with the ids passed in.
        foreach (var ticketId in ticketIds.Distinct())
        {
            var ticket = await core.Store.GetAsync<KitchenTicket>(ticketId, ct);
            if (ticket is null)
            {
                continue;
            }

            var order = await core.Store.GetAsync<Order>(ticket.OrderId, ct);
            var groups = new Dictionary<Guid, List<KitchenTicketItem>>();
            // Caches menu items per ticket, including misses, so each menu item is loaded at most
            // once per ticket.
            var menuItems = new Dictionary<Guid, MenuItem?>();

            foreach (var item in ticket.Items)
            {
                var line = order?.Items.FirstOrDefault(i => i.Id == item.OrderItemId);

                Guid? printerId = null;
                if (line is not null)
                {
                    if (!menuItems.TryGetValue(line.MenuItemId, out var menuItem))
                    {
                        menuItems[line.MenuItemId] = menuItem = await core.Store.GetAsync<MenuItem>(line.MenuItemId, ct);
                    }

                    // The menu item's printer comes first, then the line's category printer.
                    // Example: an item with no printer in a category with printer P goes to P.
                    printerId = menuItem?.PrinterId ?? (line.CategoryId is { } catId && categories.TryGetValue(catId, out var cat) ? cat.PrinterId : null);
                }

                // The ticket's station printer is the last fallback. It also applies when the
                // order or the order line cannot be found.
                printerId ??= ticket.StationId is { } stationId && stations.TryGetValue(stationId, out var station) ? station.PrinterId : null;

                if (printerId is not { } target || !printers.ContainsKey(target))
                {
                    continue; // no assigned printer: the item is not printed
                }

                if (!groups.TryGetValue(target, out var list))
                {
                    groups[target] = list = [];
                }

                list.Add(item);
            }

            if (groups.Count == 0)
            {
                // A ticket with nothing printable still yields one result.
                results.Add(OutputResult.None);
                continue;
            }

            string? error = null;
            var anySuccess = false;
            foreach (var (groupPrinterId, groupItems) in groups)
            {
                var printer = printers[groupPrinterId];
                // A cancelled ticket is marked void even on a reprint, because the cancelled check
                // comes first.
                var banner = ticket.Status is KitchenState.Cancelled ? "VOID / ملغي"
                    : reprint ? "REPRINT / إعادة طباعة" : null;
                // Logo and terminal name are not copied, so kitchen documents are built without
                // them.
                var printerContext = new ReceiptContext
                {
                    Profile = context.Profile,
                    Receipt = context.Receipt,
                    Currency = context.Currency,
                    Tax = context.Tax,
                    InterfaceArabic = context.InterfaceArabic,
                    WidthMm = printer.PaperWidthMm,
                    PrintedAt = context.PrintedAt,
                };
                var doc = DocumentBuilders.KitchenTicket(ticket, groupItems, printerContext, banner);
                var result = await kitchenPrinter.PrintAsync(doc, printer, ct);
                // One result is added per printer group, so a ticket split across two printers
                // adds two results.
                results.Add(OutputResult.From(result));
                if (result.Success)
                {
                    anySuccess = true;
                }
                else
                {
                    // Only the last failure's key is kept. When every group succeeds, error stays
                    // null and clears any earlier error on the ticket.
                    error = result.ErrorKey;
                }
            }

            await core.Store.TransactAsync(async tx =>
            {
                var fresh = await tx.GetAsync<KitchenTicket>(ticketId);
                if (fresh is null)
                {
                    // A ticket deleted while printing was in progress is left unrecorded.
                    return;
                }

                // Printed stays true once set. PrintCount rises once per call when any group
                // printed, not once per group.
                fresh.Printed |= anySuccess;
                fresh.PrintError = error;
                if (anySuccess)
                {
                    fresh.PrintCount++;
                }

                tx.Update(fresh);
            }, ct);
        }

        return results;
    }

    // ------------------------------ other docs ------------------------------

    public async Task<OutputResult> PrintRefundAsync(Guid refundId, CancellationToken ct = default)
    {
        // Uses the terminal's receipt printer. Nothing is recorded after printing, and the result
        // is only returned.
        var refund = await core.Store.GetRequiredAsync<Refund>(refundId);
        var order = await core.Store.GetRequiredAsync<Order>(refund.OrderId);
        var printer = await ReceiptPrinterAsync();
        if (printer is null)
        {
            return OutputResult.NotConfigured("Err.Printer.NotConfigured");
        }

        var doc = DocumentBuilders.RefundSlip(refund, order, await ContextAsync(printer));
        return OutputResult.From(await receiptPrinter.PrintAsync(doc, printer, ct));
    }

    public async Task<OutputResult> PrintShiftReportAsync(Guid shiftId, CancellationToken ct = default)
    {
        // Either shift.close or cash.view allows printing the report.
        if (!core.Auth.Has("shift.close"))
        {
            core.Auth.Demand("cash.view");
        }

        var shift = await core.Store.GetRequiredAsync<CashShift>(shiftId);
        // A stored summary is used as is. Without one, the figures are computed in a transaction
        // for this printout only.
        var summary = shift.Summary ?? await core.Store.TransactAsync(tx => ShiftService.ComputeAsync(tx, shift), ct);
        var printer = await ReceiptPrinterAsync();
        if (printer is null)
        {
            return OutputResult.NotConfigured("Err.Printer.NotConfigured");
        }

        // Names follow the interface language. A repeated method code makes ToDictionary throw.
        var methodNames = core.Settings.Current<PaymentMethodsSettings>().Methods
            .ToDictionary(m => m.Code, m => language.IsArabic ? m.NameAr : m.NameEn);

        var doc = DocumentBuilders.ShiftReport(shift, summary, await ContextAsync(printer), methodNames);
        return OutputResult.From(await receiptPrinter.PrintAsync(doc, printer, ct));
    }

    public async Task<OutputResult> PrintTestAsync(Guid printerId, CancellationToken ct = default)
    {
        // Any stored printer can be tested, active or not. The printer's role picks the kitchen or
        // receipt service, and a simulated connection is flagged on the page.
        core.Auth.Demand("hardware.manage");
        var printer = await core.Store.GetRequiredAsync<PrinterDevice>(printerId);
        var doc = DocumentBuilders.TestPage(printer.Name, await ContextAsync(printer), printer.Connection == PrinterConnection.Simulation);
        var result = printer.Role == PrinterRole.Kitchen
            ? await kitchenPrinter.PrintAsync(doc, printer, ct)
            : await receiptPrinter.PrintAsync(doc, printer, ct);
        return OutputResult.From(result);
    }
}
