using GalreVik.Domain.Orders;

namespace GalreVik.Application.Abstractions;

/// <summary>Cambio en comanda/cobro de un pedido (cobrar, borrar, …).</summary>
public sealed record OrderChanged(Guid OrderId, string Number);

/// <summary>
/// El pedido aparece en una pantalla de cocina o la abandona. No incluye cada
/// cambio de línea para no despertar la cocina por ruido.
/// </summary>
public sealed record KitchenChanged(Guid OrderId, string OrderNumber, KitchenState State);

/// <summary>Mapa de mesas: ocupación, alta o baja de mesas.</summary>
public sealed record TablesChanged;

/// <summary>Existencias modificadas (entradas, ajustes).</summary>
public sealed record StockChanged;
