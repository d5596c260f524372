/*
 * Maps an order type to a hex colour string for WPF bindings; the mapping is one-way, so
 * ConvertBack returns Binding.DoNothing.
 */
using System.Globalization;
using System.Windows.Data;
using GalreVik.Domain.Orders;

namespace GalreVik.App.Controls;

/// <summary>Order türü string'ine göre ana renk hex kodunu döndürür.</summary>
public sealed class OrderTypeColorConverter : IValueConverter
{
    /// <summary>
    /// Matches the value's ToString against OrderType member names, so enum values and equal
    /// strings both work; null or unknown text falls to slate.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value?.ToString() switch
    {
        nameof(OrderType.DineIn)   => "#1F5BA6",   // blue — masa yemek
        nameof(OrderType.Takeaway) => "#C25E00",   // amber — paket
        nameof(OrderType.Delivery) => "#7A1F5C",   // magenta — teslimat
        nameof(OrderType.Pickup)   => "#00796B",   // teal — gel-al
        _ => "#455A64"                            // slate — belirsiz
    };
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
