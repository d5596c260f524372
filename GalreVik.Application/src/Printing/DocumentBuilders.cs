/*
 * Lays out each business document (customer receipt, kitchen ticket, refund slip, X/Z shift report
 * and printer test page) as a sequence of PrintDocument calls such as Center, Row, Item, Banner
 * and Separator, in the order the lines print. Every builder first derives a PrintLanguage from
 * the receipt settings and the interface language. It then sets kind, title, width and, except on
 * the test page, direction and font scale on the new document. Receipt, refund slip and test page
 * share the Header block, and the receipt hands its money summary to Totals. Line amounts go
 * through MoneyFormat without a symbol, while the total rows add the currency symbol.
 */
using System.Globalization;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Kitchen;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Payments;
using GalreVik.Domain.Settings;
using GalreVik.Application.Hardware;

namespace GalreVik.Application.Printing;

/// <summary>
/// Pure builders: business documents -> <see cref="PrintDocument"/>. No I/O, no settings
/// reads beyond what is passed in.
/// </summary>
public static class DocumentBuilders
{
    /// <summary>
    /// Line amounts use the currency's decimal count but no symbol, so with 3 decimals 1234.5
    /// prints as "1,234.500".
    /// </summary>
    private static string Money(decimal v, ReceiptContext c) => MoneyFormat.Amount(v, c.Currency.Decimals);
    /// <summary>
    /// Quantities keep at most two decimals and drop trailing zeros: 2 gives "2", 2.5 gives "2.5",
    /// 1.333 gives "1.33".
    /// </summary>
    private static string Qty(decimal q) => q.ToString("0.##", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------------
    // Shared blocks
    // ---------------------------------------------------------------------

    private static void Header(PrintDocument doc, ReceiptContext c, PrintLanguage l)
    {
        // Each optional header line depends on its ReceiptSettings flag and on the data being
        // present, and the block always ends with a separator.
        RestaurantProfile p = c.Profile;
        ReceiptSettings rs = c.Receipt;

        if (rs.ShowLogo && c.Logo is { Length: > 0 })
        {
            // Logo width is capped at 40 mm and kept 10 mm narrower than the paper: 80 mm paper
            // gives 40, 48 mm paper gives 38.
            doc.Image(c.Logo, Math.Min(40, c.WidthMm - 10));
        }
        doc.Center(l.Name(p.NameEn, p.NameAr), bold: true, scale: 1.5);
        // Only null is tested here, so an address present in just one language still prints, and
        // Name then picks the text to show.
        if (rs.ShowAddress && (p.AddressEn ?? p.AddressAr) is not null)
        {
            doc.Center(l.Name(p.AddressEn, p.AddressAr), scale: 0.85);
        }
        if (rs.ShowPhone && !string.IsNullOrWhiteSpace(p.Phone))
        {
            doc.Center(l.T("Tel", "هاتف") + ": " + p.Phone, scale: 0.85);
        }
        // The tax number needs both the receipt flag and tax being enabled, so turning tax off
        // hides it even when ShowTaxNumber is set.
        if (rs.ShowTaxNumber && c.Tax.Enabled && !string.IsNullOrWhiteSpace(p.TaxNumber))
        {
            doc.Center(l.T("Tax No.", "الرقم الضريبي") + ": " + p.TaxNumber, scale: 0.85);
        }
        string custom = l.Name(rs.HeaderEn, rs.HeaderAr);
        if (!string.IsNullOrWhiteSpace(custom))
        {
            doc.Center(custom, scale: 0.9);
        }
        doc.Separator();
    }

    public static PrintDocument Receipt(
        Order order, IReadOnlyList<Payment> payments, ReceiptContext c, bool isCopy)
    {
        // The receipt language comes from the receipt setting, and Interface mode follows
        // c.InterfaceArabic.
        PrintLanguage l = new(c.Receipt.Language, c.InterfaceArabic);
        PrintDocument doc = new()
        {
            Kind = "Receipt",
            Title = order.Number,
            RightToLeft = l.RightToLeft,
            WidthMm = c.WidthMm,
            FontScale = c.Receipt.FontScale
        };

        Header(doc, c, l);

        // isCopy only adds this banner, and the rest of the receipt is unchanged.
        if (isCopy)
        {
            doc.Banner(l.T("COPY", "نسخة"));
        }
        // Any refund state other than None adds a banner: Full gets the fully-refunded text, and
        // every other state gets the partial one.
        if (order.RefundState != RefundState.None)
        {
            doc.Banner(order.RefundState == RefundState.Full
                ? l.T("FULLY REFUNDED", "مسترد بالكامل")
                : l.T("PARTIALLY REFUNDED", "مسترد جزئياً"));
        }

        doc.Row(l.T("Receipt", "رقم الفاتورة"), order.Number, bold: true);
        // The queue number prints only when the setting is on and the number is positive, so a
        // value of zero or below is skipped.
        if (c.Receipt.ShowQueueNumber && order.QueueNumber > 0)
        {
            doc.Row(l.T("Order No.", "رقم الطلب"), order.QueueNumber.ToString(), bold: true, scale: 1.2);
        }
        // Prints the payment time when PaidAt is set and the creation time otherwise, in invariant
        // culture so digits don't follow the machine locale.
        doc.Row(l.T("Date", "التاريخ"), (order.PaidAt ?? order.CreatedAt).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        doc.Row(l.T("Type", "نوع الطلب"), TypeName(order.Type, l));
        if (c.Receipt.ShowTable && !string.IsNullOrWhiteSpace(order.TableLabel))
        {
            doc.Row(l.T("Table", "الطاولة"), order.TableLabel);
        }
        if (order.Guests > 0)
        {
            doc.Row(l.T("Guests", "عدد الضيوف"), order.Guests.ToString());
        }
        if (c.Receipt.ShowCashier)
        {
            doc.Row(l.T("Cashier", "الكاشير"), order.CashierName);
        }
        if (!string.IsNullOrWhiteSpace(order.WaiterName))
        {
            doc.Row(l.T("Waiter", "الويتر"), order.WaiterName);
        }
        if (!string.IsNullOrWhiteSpace(order.CustomerName))
        {
            // Trim removes the trailing space left when the phone is missing, so the row holds
            // only the name.
            doc.Row(l.T("Customer", "العميل"), (order.CustomerName + " " + order.CustomerPhone).Trim());
        }
        doc.Separator();

        // Only ActiveItems are printed, and each item's modifiers, note, item discount and
        // refunded quantity become sub-lines under it.
        foreach (OrderItem it in order.ActiveItems)
        {
            List<string> extra = [];
            if (c.Receipt.ShowModifiers)
            {
                // Free modifiers show only their name, while priced ones add UnitPrice × Quantity,
                // e.g. 0.250 × 2 gives "0.500" at 3 decimals.
                extra.AddRange(it.Modifiers.Select(m => "+ " + l.Name(m.DisplayName(false), m.DisplayName(true))
                    + (m.UnitPrice > 0 ? "  " + Money(m.UnitPrice * m.Quantity, c) : "")));
            }
            if (!string.IsNullOrWhiteSpace(it.Notes))
            {
                extra.Add("* " + it.Notes);
            }
            if (it.ItemDiscountAmount > 0)
            {
                // The item discount appears as a sub-line while the amount column shows
                // GrossAmount. Totals then prints item and order discounts together in one row.
                extra.Add($"{l.T("Discount", "خصم")} -" + Money(it.ItemDiscountAmount, c));
            }
            if (it.RefundedQuantity > 0)
            {
                // Refunded units are only noted here, and the item line still prints it.Quantity
                // as given.
                extra.Add($"{l.T("Refunded", "مسترد")}: " + Qty(it.RefundedQuantity));
            }
            doc.Item(Qty(it.Quantity) + "x",
                     l.Name(it.DisplayName(false), it.DisplayName(true)),
                     Money(it.GrossAmount, c),
                     extra);
        }
        doc.Separator();
        Totals(doc, order, c, l);
        doc.Separator();

        // Only completed payments are printed, and a non-blank reference is appended after "#".
        foreach (Payment p in payments.Where(p => p.Status == PaymentStatus.Completed))
        {
            doc.Row(l.Name(p.MethodNameEn, p.MethodNameAr)
                    + (string.IsNullOrWhiteSpace(p.Reference) ? "" : " #" + p.Reference),
                    Money(p.Amount, c));
            // Received and change rows appear only when Change is positive.
            if (p.Change > 0)
            {
                doc.Row("  " + l.T("Received", "المستلم"), Money(p.Tendered, c));
                doc.Row("  " + l.T("Change", "الباقي"), Money(p.Change, c), bold: true);
            }
        }

        // The balance row appears only when the balance is positive, and zero or negative prints
        // nothing.
        if (order.Balance > 0)
        {
            doc.Row(l.T("Balance Due", "المتبقي"), Money(order.Balance, c), bold: true);
        }
        if (order.LoyaltyPointsEarned > 0)
        {
            doc.Row(l.T("Points earned", "نقاط مكتسبة"), order.LoyaltyPointsEarned.ToString());
        }
        if (!string.IsNullOrWhiteSpace(order.Notes))
        {
            doc.Space(0.5);
            doc.Text(order.Notes!, PrintAlign.Start, scale: 0.85);
        }

        doc.Space(0.5);
        string footer = l.Name(c.Receipt.FooterEn, c.Receipt.FooterAr);
        if (!string.IsNullOrWhiteSpace(footer))
        {
            doc.Center(footer, bold: true);
        }
        // The print timestamp is followed by the terminal name, after a middle dot, when one is
        // set.
        doc.Center(
            c.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            + (c.TerminalName is null ? "" : " · " + c.TerminalName),
            scale: 0.75);
        return doc;
    }

    /// <summary>
    /// Prints the money summary in a fixed order: subtotal, discount, service, delivery, tax,
    /// rounding, then a bold TOTAL. Zero rows are left out, except subtotal and total.
    /// </summary>
    private static void Totals(PrintDocument doc, Order order, ReceiptContext c, PrintLanguage l)
    {
        doc.Row(l.T("Subtotal", "المجموع"), Money(order.Subtotal, c));
        // Item-level and order-level discounts merge into one row printed as a negative, e.g.
        // 0.500 + 1.000 gives "-1.500".
        decimal disc = order.ItemDiscountTotal + order.OrderDiscountTotal;
        if (disc > 0)
        {
            doc.Row(l.T("Discount", "الخصم"), "-" + Money(disc, c));
        }
        if (order.ServiceCharge > 0)
        {
            // The percentage keeps up to two decimals, so 12.5 prints as "12.5%".
            doc.Row($"{l.T("Service", "الخدمة")} {order.ServiceChargePercent:0.##}%", Money(order.ServiceCharge, c));
        }
        if (order.DeliveryFee > 0)
        {
            doc.Row(l.T("Delivery fee", "رسوم التوصيل"), Money(order.DeliveryFee, c));
        }
        // Tax prints only when tax is enabled and positive, and inclusive tax gets an "(incl.)"
        // marker.
        if (c.Tax.Enabled && order.Tax > 0)
        {
            doc.Row(l.Name(c.Tax.NameEn, c.Tax.NameAr) + (order.TaxInclusive ? " " + l.T("(incl.)", "(شامل)") : ""),
                    Money(order.Tax, c));
        }
        // Rounding is shown whenever nonzero, and the N format keeps a minus sign, e.g. "-0.005".
        if (order.RoundingAdjustment != 0)
        {
            doc.Row(l.T("Rounding", "تقريب"), Money(order.RoundingAdjustment, c));
        }
        // Only the total carries the currency symbol. The Arabic symbol is used only in
        // Arabic-only mode, because Arabic is never set when Both is, so bilingual receipts get
        // the English symbol.
        doc.Row(l.T("TOTAL", "الإجمالي"), MoneyFormat.WithSymbol(order.Total, c.Currency, l.Arabic && !l.Both), bold: true, scale: 1.4);
    }

    /// <summary>
    /// Order types not listed fall back to the enum name, untranslated.
    /// </summary>
    public static string TypeName(OrderType type, PrintLanguage l) => type switch
    {
        OrderType.DineIn => l.T("Dine-In", "محلي"),
        OrderType.Takeaway => l.T("Takeaway", "سفري"),
        OrderType.Delivery => l.T("Delivery", "توصيل"),
        OrderType.Pickup => l.T("Pickup", "استلام"),
        _ => type.ToString()
    };

    // ---------------------------------------------------------------------
    // Kitchen
    // ---------------------------------------------------------------------

    public static PrintDocument KitchenTicket(KitchenTicket ticket, IReadOnlyList<KitchenTicketItem> items, ReceiptContext c, string? banner = null)
    {
        // Kitchen tickets follow KitchenLanguage rather than the receipt language and carry no
        // prices. Their amount column holds at most a VOID marker.
        PrintLanguage l = new(c.Receipt.KitchenLanguage, c.InterfaceArabic);
        PrintDocument doc = new()
        {
            Kind = "Kitchen",
            Title = ticket.OrderNumber,
            RightToLeft = l.RightToLeft,
            WidthMm = c.WidthMm,
            FontScale = c.Receipt.FontScale
        };

        doc.Center(l.Name(ticket.StationNameEn, ticket.StationNameAr), bold: true, scale: 1.3);
        // An optional banner from the caller is printed exactly as given, without translation.
        if (banner is not null)
        {
            doc.Banner(banner);
        }
        // The queue number is the largest text on the ticket, at 2.2× scale.
        doc.Center("#" + ticket.QueueNumber, bold: true, scale: 2.2);
        doc.Row(TypeName(ticket.OrderType, l), ticket.OrderNumber, bold: true, scale: 1.1);
        if (!string.IsNullOrWhiteSpace(ticket.TableLabel))
        {
            doc.Row(l.T("Table", "الطاولة"), ticket.TableLabel, bold: true, scale: 1.3);
        }
        if (!string.IsNullOrWhiteSpace(ticket.WaiterName))
        {
            doc.Row(l.T("Waiter", "الويتر"), ticket.WaiterName);
        }
        doc.Row(l.T("Time", "الوقت"), ticket.CreatedAt.ToString("HH:mm", CultureInfo.InvariantCulture));
        // The round row appears only from batch 2 onward, and the first batch prints none.
        if (ticket.Batch > 1)
        {
            doc.Row(l.T("Round", "دفعة"), ticket.Batch.ToString());
        }
        if (ticket.Priority > 0)
        {
            doc.Banner(l.T("PRIORITY", "أولوية"));
        }

        doc.Separator(dashed: false);
        foreach (KitchenTicketItem it in items)
        {
            // Modifier names arrive already split by language: Arabic-only tickets use
            // ModifiersAr, while English and bilingual tickets use ModifiersEn.
            List<string> extra = [.. (l.Arabic && !l.Both ? it.ModifiersAr : it.ModifiersEn).Select(m => "+ " + m)];
            if (!string.IsNullOrWhiteSpace(it.Notes))
            {
                extra.Add(">> " + it.Notes);
            }
            string name = l.Name(it.NameEn, it.NameAr);
            string variant = l.Name(it.VariantEn, it.VariantAr);
            // A blank variant leaves the name unchanged, and otherwise it is appended in
            // parentheses, e.g. "Tea (Large)".
            if (!string.IsNullOrWhiteSpace(variant))
            {
                name += " (" + variant + ")";
            }
            // Voided items stay on the ticket, flagged through voided and labelled VOID in the
            // amount column.
            doc.Item(Qty(it.Quantity) + "x", name, it.Voided ? l.T("VOID", "ملغي") : "", extra, voided: it.Voided);
        }
        // Order-wide notes print in bold after the items, following a separator.
        if (!string.IsNullOrWhiteSpace(ticket.OrderNotes))
        {
            doc.Separator();
            doc.Text(">> " + ticket.OrderNotes, PrintAlign.Start, bold: true);
        }
        return doc;
    }

    // ---------------------------------------------------------------------
    // Refund
    // ---------------------------------------------------------------------

    public static PrintDocument RefundSlip(Refund refund, Order order, ReceiptContext c)
    {
        // The refund slip shows the shop header, a banner, a reference to the original receipt,
        // the refunded lines, the total with symbol, the method, the reason and a signature line.
        PrintLanguage l = new(c.Receipt.Language, c.InterfaceArabic);
        PrintDocument doc = new()
        {
            Kind = "Refund",
            Title = refund.Number,
            RightToLeft = l.RightToLeft,
            WidthMm = c.WidthMm,
            FontScale = c.Receipt.FontScale
        };

        Header(doc, c, l);
        // Goods returned to stock get the RETURN banner, and any other refund gets REFUND.
        doc.Banner(refund.ReturnedToStock ? l.T("RETURN", "مرتجع") : l.T("REFUND", "استرداد"));
        doc.Row(l.T("Refund No.", "رقم الاسترداد"), refund.Number, bold: true);
        doc.Row(l.T("Original receipt", "الفاتورة الأصلية"), order.Number);
        doc.Row(l.T("Date", "التاريخ"), refund.CreatedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        doc.Row(l.T("Cashier", "الكاشير"), refund.RequestedByName);
        // The authorizer row prints only when a name is present.
        if (refund.AuthorizedByName is not null)
        {
            doc.Row(l.T("Authorized by", "اعتمد من"), refund.AuthorizedByName);
        }
        doc.Separator();

        foreach (RefundLine line in refund.Lines)
        {
            // Refund lines have no sub-lines, so null is passed for extra.
            doc.Item(Qty(line.Quantity) + "x", l.Name(line.NameEn, line.NameAr), Money(line.Amount, c), null);
        }
        if (refund.DeliveryFeeAmount > 0)
        {
            doc.Row(l.T("Delivery fee", "رسوم التوصيل"), Money(refund.DeliveryFeeAmount, c));
        }
        doc.Separator();
        // The total is refund.Amount as stored and is not added up from the lines above. As on
        // receipts, the Arabic symbol is used only in Arabic-only mode.
        doc.Row(l.T("REFUND TOTAL", "إجمالي الاسترداد"), MoneyFormat.WithSymbol(refund.Amount, c.Currency, l.Arabic && !l.Both), bold: true, scale: 1.3);
        doc.Row(l.T("Method", "طريقة الرد"), l.Name(refund.MethodNameEn, refund.MethodNameAr));
        doc.Row(l.T("Reason", "السبب"), refund.Reason);
        doc.Space();
        doc.Text(l.T("Customer signature", "توقيع العميل") + ": ______________", PrintAlign.Start);
        return doc;
    }

    // ---------------------------------------------------------------------
    // X / Z reports
    // ---------------------------------------------------------------------

    public static PrintDocument ShiftReport(CashShift shift, ShiftSummary s, ReceiptContext c,
        IReadOnlyDictionary<string, string> methodNames)
    {
        PrintLanguage l = new(c.Receipt.Language, c.InterfaceArabic);
        PrintDocument doc = new()
        {
            Kind = "Shift",
            Title = shift.Number,
            RightToLeft = l.RightToLeft,
            WidthMm = c.WidthMm,
            FontScale = c.Receipt.FontScale
        };

        // The shift report prints only the shop name, with no logo or full header.
        doc.Center(l.Name(c.Profile.NameEn, c.Profile.NameAr), bold: true, scale: 1.2);
        // An open shift prints as an X report and any other status as a Z report, and the closing
        // row needs ClosedAt to have a value.
        doc.Banner(shift.Status == ShiftStatus.Open
            ? l.T("X REPORT (shift open)", "تقرير X (الوردية مفتوحة)")
            : l.T("Z REPORT (shift closed)", "تقرير Z (وردية مغلقة)"));
        doc.Row(l.T("Shift", "الوردية"), shift.Number, bold: true);
        doc.Row(l.T("Terminal", "الجهاز"), shift.TerminalName);
        doc.Row(l.T("Opened", "الفتح"), $"{shift.OpenedAt:yyyy-MM-dd HH:mm} {shift.OpenedByName}");
        if (shift.ClosedAt is { } closed)
        {
            doc.Row(l.T("Closed", "الإغلاق"), $"{closed:yyyy-MM-dd HH:mm} {shift.ClosedByName}");
        }
        doc.Separator();

        doc.Row(l.T("Orders", "عدد الطلبات"), s.OrderCount.ToString());
        // Sales are keyed by method code, and methodNames supplies the display text, with the raw
        // code used when no name is found.
        foreach ((string method, decimal amt) in s.SalesByMethod)
        {
            doc.Row(methodNames.GetValueOrDefault(method, method), Money(amt, c));
        }
        doc.Row(l.T("Total sales", "إجمالي المبيعات"), Money(s.TotalSales, c), bold: true);
        doc.Row(l.T("Refunds", "المرتجعات"), Money(s.TotalRefunds, c));
        doc.Separator();

        // In the cash breakdown, outflows (refunds, cash out, expenses) carry a leading minus.
        // ExpectedCash comes from the summary and is not recalculated here.
        doc.Row(l.T("Opening cash", "رصيد الافتتاح"), Money(s.OpeningCash, c));
        doc.Row(l.T("Cash sales", "مبيعات نقدية"), Money(s.CashSales, c));
        doc.Row(l.T("Cash refunds", "مرتجعات نقدية"), "-" + Money(s.CashRefunds, c));
        doc.Row(l.T("Cash in", "إيداع نقدي"), Money(s.CashIn, c));
        doc.Row(l.T("Cash out", "سحب نقدي"), "-" + Money(s.CashOut, c));
        doc.Row(l.T("Expenses", "مصروفات"), "-" + Money(s.CashExpenses, c));
        doc.Row(l.T("Expected cash", "النقدية المتوقعة"), Money(s.ExpectedCash, c), bold: true);
        // Counted cash and variance print only once a count exists, and a null variance prints as
        // zero.
        if (shift.CountedCash is { } counted)
        {
            doc.Row(l.T("Counted cash", "النقدية الفعلية"), Money(counted, c), bold: true);
            doc.Row(l.T("Variance", "الفرق"), Money(shift.Variance ?? 0, c), bold: true);
        }
        // Total drawer openings are shown with the manual count in parentheses, e.g. "12 (manual:
        // 3)".
        doc.Row(l.T("Drawer openings", "مرات فتح الدرج"), $"{s.DrawerOpenings} ({l.T("manual", "يدوي")}: {s.ManualDrawerOpenings})");
        doc.Space(0.5);
        doc.Center(c.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), scale: 0.75);
        return doc;
    }

    // ---------------------------------------------------------------------
    // Test page
    // ---------------------------------------------------------------------

    public static PrintDocument TestPage(string printerName, ReceiptContext c, bool simulation)
    {
        // The test page is always bilingual, whatever the receipt setting, so both scripts get
        // exercised.
        PrintLanguage l = new(ReceiptLanguage.Both, c.InterfaceArabic);
        PrintDocument doc = new()
        {
            Kind = "Test",
            Title = "Test",
            WidthMm = c.WidthMm,
        };

        Header(doc, c, l);
        doc.Banner(l.T("PRINTER TEST", "اختبار الطابعة"));
        // A second banner marks a simulated run.
        if (simulation)
        {
            doc.Banner(l.T("SIMULATION - NOT A REAL PRINTER", "محاكاة - ليست طابعة حقيقية"));
        }

        doc.Row(l.T("Printer", "الطابعة"), printerName);
        doc.Row(l.T("Time", "الوقت"), c.PrintedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // A fixed sample item and total exercise item layout and currency formatting, and the
        // total passes arabic: false, so it uses the English symbol.
        doc.Item("2x", "Burger / برجر", Money(3.500m, c), ["+ Cheese / جبن"]);
        doc.Row(l.T("TOTAL", "الإجمالي"), MoneyFormat.WithSymbol(3.5m, c.Currency, false), bold: true, scale: 1.3);
        // Latin letters, digits and an Arabic line check which glyphs the printer font can render.
        doc.Center("ABCDEFGHIJKLMNOPQRSTUVWXYZ 0123456789", scale: 0.8);
        doc.Center("أبجد هوز حطي كلمن سعفص قرشت", scale: 0.9);
        return doc;
    }
}
