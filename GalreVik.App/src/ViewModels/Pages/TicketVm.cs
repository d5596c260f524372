/*
 * Wraps kitchen tickets and their items for display on a station screen. TicketItemVm formats one
 * item line in the current language, joining the name with its variant and prefixing each modifier
 * with a plus. TicketVm builds its item lines once in the constructor and exposes which actions
 * the ticket's status allows. Its elapsed text and urgency change only when Tick runs, so a caller
 * has to call Tick repeatedly to keep them current.
 */
using GalreVik.App.Infrastructure;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace GalreVik.App.ViewModels.Pages;

/// <summary>An item on the slip.</summary>
public sealed class TicketItemVm
{
    private readonly KitchenTicketItem item;

    public TicketItemVm(KitchenTicketItem item) => this.item = item;

    public string Quantity => Fmt.Qty(item.Quantity);

    public string Name
    {
        get
        {
            var loc = Loc.Instance;
            var name = loc.Name(item.NameEn, item.NameAr);
            var variant = loc.Name(item.VariantEn, item.VariantAr);
            // A blank variant gives just the name; otherwise the result looks like "Burger
            // (Large)".
            return string.IsNullOrWhiteSpace(variant) ? name : $"{name} ({variant})";
        }
    }

    /// <summary>
    /// Picks the Arabic or English modifier list and puts each modifier on its own line, such as "+
    /// Cheese".
    /// </summary>
    public string Modifiers => string.Join("\n",
        (Loc.Instance.IsArabic ? item.ModifiersAr : item.ModifiersEn).Select(m => "+ " + m));

    public string? Notes => item.Notes;

    public bool Voided => item.Voided;
}

/// <summary>A ticket on a station queue, with the state its actions depend on.</summary>
public sealed partial class TicketVm : ObservableObject
{
    public TicketVm(KitchenTicket ticket, PosSettings pos)
    {
        Ticket = ticket;
        _pos = pos;

        // Item lines are copied only here, so later changes to ticket.Items are not reflected.
        foreach (var item in ticket.Items)
        {
            Items.Add(new TicketItemVm(item));
        }

        // Runs once at construction so Elapsed and Urgency are filled before any later Tick.
        Tick();
    }

    /// <summary>The underlying domain ticket.</summary>
    public KitchenTicket Ticket { get; }

    private readonly PosSettings _pos;

    /// <summary>The item lines on the slip.</summary>
    public ObservableCollection<TicketItemVm> Items { get; } = new();

    public string Header => $"#{Ticket.QueueNumber}";

    public string Number => Ticket.OrderNumber;

    public string Type => Loc.Instance.Enum(Ticket.OrderType);

    public string? Table
    {
        get
        {
            var t = Ticket.TableLabel;
            return t is null ? null : Loc.Instance.F("Kitchen.Table", t);
        }
    }

    public string Station => Loc.Instance.Name(Ticket.StationNameEn, Ticket.StationNameAr);

    public string Status => Loc.Instance.Enum(Ticket.Status);

    public string StatusKey => Ticket.Status.ToString();

    public bool Priority => Ticket.Priority > 0;

    public string? Notes => Ticket.OrderNotes;

    public string? Waiter => Ticket.WaiterName;

    /// <summary>
    /// A batch label appears only from batch 2 up; batch 1 or lower gives an empty string.
    /// </summary>
    public string Batch => Ticket.Batch > 1 ? Loc.Instance.F("Kitchen.Batch", Ticket.Batch) : "";

    public bool PrintFailed => Ticket.PrintError is not null;

    /// <summary>
    /// Ready can be marked from New, Accepted or Preparing, but Complete only from Ready. Undo is
    /// offered for every listed state except New.
    /// </summary>
    public bool CanAccept => Ticket.Status == KitchenState.New;

    public bool CanStart => Ticket.Status is KitchenState.New or KitchenState.Accepted;

    public bool CanReady => Ticket.Status is KitchenState.New or KitchenState.Accepted
                                           or KitchenState.Preparing;

    public bool CanComplete => Ticket.Status == KitchenState.Ready;

    public bool CanUndo => Ticket.Status is KitchenState.Accepted or KitchenState.Preparing
                                          or KitchenState.Ready or KitchenState.Completed;

    /// <summary>How long it has been waiting/making, and whether that is late already.</summary>
    [ObservableProperty] private string _elapsed = "";

    [ObservableProperty] private string _urgency = "Normal";

    /// <summary>Refresh the elapsed figure and the urgency.</summary>
    public void Tick()
    {
        // The clock stops at CompletedAt, else at ReadyAt, else runs to now. Minutes are
        // truncated, so 9 min 59 s shows 9.
        var end = Ticket.CompletedAt ?? Ticket.ReadyAt ?? DateTime.Now;
        var elapsed = (int)(end - Ticket.CreatedAt).TotalMinutes;

        Elapsed = $"{elapsed} {Loc.Instance.T("Common.Min")}";

        // The thresholds never fall below the ticket's own expected time. With warn 10, late 20
        // and ExpectedMinutes 15, warn becomes 15 and late becomes 30.
        var warn = Math.Max(_pos.KitchenWarnMinutes, Ticket.ExpectedMinutes);
        var late = Math.Max(_pos.KitchenLateMinutes, Ticket.ExpectedMinutes * 2);

        // Ready and complete tickets are Done whatever the time. Otherwise late is tested before
        // warn, so 30 minutes in the example above gives Late.
        Urgency = Ticket.Status is KitchenState.Ready or KitchenState.Completed ? "Done"
                : elapsed >= late ? "Late"
                : elapsed >= warn ? "Warn"
                : "Normal";
    }
}
