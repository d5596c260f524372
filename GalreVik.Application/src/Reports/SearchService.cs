/*
 * Runs one search across orders, refunds, menu items, stock items, customers, suppliers and
 * purchase invoices. The query is trimmed once, and a digits-only copy is kept for phone matching.
 * Each area is guarded by its own permission check, loads its records through the shared store and
 * filters them in memory. Hits are appended area by area, so the list keeps that group order, and
 * each group is capped on its own.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Application.Reports;

public sealed class SearchService : ISearchService
{
    private readonly Common.ServiceCore _core;

    public SearchService(Common.ServiceCore core) => _core = core;

    public async Task<List<SearchHit>> SearchAsync(string text, bool arabic, CancellationToken ct = default)
    {
        var t = text?.Trim() ?? "";
        // Null or blank input becomes "", and anything under two characters returns an empty list
        // without touching the store.
        if (t.Length < 2) return [];
        var hits = new List<SearchHit>();
        // Keeps only ASCII digits, so "55 12-34" gives "551234".
        var digits = new string(t.Where(char.IsAsciiDigit).ToArray());
        bool Has(string p) => _core.Auth.Has(p);
        // Case-insensitive substring test; a null field never matches.
        bool Matches(string? value) => value?.Contains(t, StringComparison.OrdinalIgnoreCase) == true;

        if (Has("orders.view") || Has("pos.view"))
        {
            var orders = await _core.Store.QueryAsync<Domain.Orders.Order>(ct: ct);
            // The order phone test needs at least four digits, so a query like "12" matches orders
            // only through Number or CustomerName. Matches are sorted newest first before taking
            // 15.
            hits.AddRange(
                orders.Where(o => Matches(o.Number) || Matches(o.CustomerName) ||
                                  (digits.Length >= 4 && (o.CustomerPhone?.Contains(digits) ?? false)))
                    .OrderByDescending(o => o.CreatedAt).Take(15)
                    .Select(o => new SearchHit(SearchKind.Order, o.Id, o.Number,
                        $"{o.BusinessDate:yyyy-MM-dd} · {o.Total:0.000} · {o.CustomerName ?? o.TableLabel}")));
            var refunds = await _core.Store.QueryAsync<Domain.Payments.Refund>(ct: ct);
            // Refund hits carry OrderId, not the refund's own id, and keep store order without
            // sorting.
            hits.AddRange(
                refunds.Where(r => Matches(r.Number) || Matches(r.OrderNumber)).Take(10)
                    .Select(r => new SearchHit(SearchKind.Refund, r.OrderId, r.Number,
                        $"{r.OrderNumber} · {r.Amount:0.000}")));
        }

        if (Has("menu.view") || Has("menu.manage") || Has("pos.view"))
        {
            var items = await _core.Store.QueryAsync<Domain.Menu.MenuItem>(ct: ct);
            // An item also matches when any variant has a matching barcode or SKU. Trim drops the
            // leading space when Sku and Barcode are empty.
            hits.AddRange(
                items.Where(i => Matches(i.NameEn) || Matches(i.NameAr) || Matches(i.Sku) ||
                                 Matches(i.Barcode) || i.Variants.Any(v => Matches(v.Barcode) || Matches(v.Sku)))
                    .Take(15)
                    .Select(i => new SearchHit(SearchKind.MenuItem, i.Id, BilingualExtensions.Pick(i.NameEn, i.NameAr, arabic), $"{i.Sku} {i.Barcode} · {i.Price:0.000}".Trim())));
        }

        if (Has("inventory.view") || Has("inventory.manage"))
        {
            var inv = await _core.Store.QueryAsync<Domain.Inventory.InventoryItem>(ct: ct);
            hits.AddRange(
                inv.Where(i => Matches(i.NameEn) || Matches(i.NameAr) || Matches(i.Sku) || Matches(i.Barcode))
                    .Take(15)
                    .Select(i => new SearchHit(SearchKind.InventoryItem, i.Id, BilingualExtensions.Pick(i.NameEn, i.NameAr, arabic), $"{i.Sku} · {i.Quantity:0.###} {i.UnitCode}")));
        }

        if (Has("customers.view") || Has("customers.manage"))
        {
            var customers = await _core.Store.QueryAsync<Domain.Customers.Customer>(ct: ct);
            hits.AddRange(
                customers.Where(c => Matches(c.Name) || (digits.Length >= 3 && (c.Phone.Contains(digits) || (c.Phone2?.Contains(digits) ?? false))))
                    .Take(15)
                    .Select(c => new SearchHit(SearchKind.Customer, c.Id, c.Name, c.Phone)));
        }

        if (Has("purchasing.view") || Has("suppliers.manage") || Has("purchasing.manage"))
        {
            var suppliers = await _core.Store.QueryAsync<Domain.Purchasing.Supplier>(ct: ct);
            hits.AddRange(
                suppliers.Where(s => Matches(s.NameEn) || Matches(s.NameAr) || Matches(s.Phone)).Take(10)
                    .Select(s => new SearchHit(SearchKind.Supplier, s.Id, BilingualExtensions.Pick(s.NameEn, s.NameAr, arabic), s.Phone)));
            var invoices = await _core.Store.QueryAsync<Domain.Purchasing.PurchaseInvoice>(ct: ct);
            hits.AddRange(
                invoices.Where(i => Matches(i.Number) || Matches(i.SupplierInvoiceNumber)).Take(10)
                    .Select(i => new SearchHit(SearchKind.PurchaseInvoice, i.Id, i.Number, $"{i.SupplierName} · {i.SupplierInvoiceNumber} · {i.Total:0.000}")));
        }

        // There is no overall ranking, and at most 15+10+15+15+15+10+10 = 90 hits are returned.
        return hits;
    }
}
