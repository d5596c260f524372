/*
 * Declares global search and its result shape. SearchAsync turns free text into SearchHit rows.
 * Each hit's Kind, plus the Id it carries, tells the UI where to open it.
 */
using GalreVik.Domain.Orders;

namespace GalreVik.Application.Reports;

/// <summary>Read-only global search: partial matches over the already-built
/// repositories — orders, refunds, menu items (name/SKU/barcode/QR payload), inventory items
/// (name/code), suppliers (name/phone + company_name/tax_no when present), purchase invoices —
/// under each module's own permissions (route-gated; domain failures keep their code).</summary>
public interface ISearchService
{
    /// <summary>Every existing permission holder can find accounts-tier records — supplier/invoice money
    /// totals are masked for staff without <c>purchasing:payment</c> instead of ranking the row down or
    /// dropping it.</summary>
    Task<List<SearchHit>> SearchAsync(string text, bool arabic, CancellationToken ct = default);
}

/// <summary>Hit kinds; the route prefix is the WebView2 SEARCH_OPEN:&lt;kind&gt;:&lt;id&gt; contract
/// and the inventory/menu editors' deep-open contract.</summary>
public enum SearchKind
{
    /// <summary>
    /// Each member names the module a hit came from.
    /// </summary>
    Order,
    Refund,
    MenuItem,
    InventoryItem,
    Customer,
    Supplier,
    PurchaseInvoice,
}
