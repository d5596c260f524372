/*
 * Defines the rows shown in the order details dialog: item lines with preformatted quantity, name,
 * amount, void flag and badge, and history entries.
 */
using System.Windows;
using GalreVik.App.Infrastructure;
using GalreVik.Application.Orders;
using GalreVik.Application.Security;
using GalreVik.Domain.Orders;

namespace GalreVik.App.ViewModels.Pages;

public sealed record DetailLineVm(string Qty, string Name, string? Details, string Amount, bool Voided, string? Badge);
public sealed record HistoryLineVm(string Time, string Event, string User, string Note);
