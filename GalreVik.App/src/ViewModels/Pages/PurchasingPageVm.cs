/*
 * Builds the purchasing page from four tabs: orders, goods receipts, invoices and returns. Each is
 * created through ActivatorUtilities, so its constructor dependencies are resolved from the
 * service provider, and the tabs appear in the order they are added.
 */
using GalreVik.App.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>Purchasing — orders, goods receipts, purchase invoices and purchase returns as tabs.</summary>
public sealed class PurchasingPageVm : TabsPageVm
{
    public PurchasingPageVm(IServiceProvider services)
    {
        Tabs.Add(ActivatorUtilities.CreateInstance<PurchaseOrdersVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<GoodsReceiptsVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<PurchaseInvoicesVm>(services));
        Tabs.Add(ActivatorUtilities.CreateInstance<PurchaseReturnsVm>(services));
    }

    public override string TitleKey => "Nav.Purchasing";
}
