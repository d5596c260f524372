/*
 * Builds an owner's end-of-day summary from a day close and delivers it by e-mail or as WhatsApp
 * links. BuildTextAsync and BuildHtmlAsync both read the close's report and a top-sellers query
 * over that day's paid orders, then render it in the current UI language. SendEmailAsync joins
 * both renderings into one multipart message and hands it to SendAsync. SendAsync reads the SMTP
 * settings, unprotects the stored password and turns known mail failures into readable
 * BusinessException codes through FriendlyError. ProtectPassword produces the stored password form
 * that UnprotectPassword later reverses.
 */
using System.Net.Mail;
using System.Text;
using GalreVik.Domain.Cash;
using GalreVik.Domain.Common;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Settings;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Printing;

namespace GalreVik.Application.Reports;

/// <summary>
/// تقرير وضع اليوم للمالك: يُرسَل عبر SMTP مع نسخة نصية جاهزة لواتساب.
/// </summary>
public sealed class OwnerReportService : IOwnerReportService
{
    /// <summary>
    /// Gives access to settings, the data store and the log.
    /// </summary>
    private readonly ServiceCore _core;
    /// <summary>
    /// Wraps and unwraps the SMTP password bytes; see ProtectPassword and UnprotectPassword.
    /// </summary>
    private readonly ISecretProtector _protector;
    private readonly IUiLanguage _language;

    public OwnerReportService(ServiceCore core, ISecretProtector protector, IUiLanguage language)
    {
        _core = core;
        _protector = protector;
        _language = language;
    }

    /// <summary>
    /// Re-reads the current settings on every access, so SendAsync copies them once into a local to
    /// use one consistent snapshot.
    /// </summary>
    private OwnerReportSettings Settings => _core.Settings.Current<OwnerReportSettings>();

    /// <summary>
    /// One best-seller line: the display name plus summed quantity and line totals across all paid
    /// orders of the day.
    /// </summary>
    private sealed record TopItem(string Name, decimal Quantity, decimal Amount);

    /// <summary>
    /// Only fully paid orders of the business date count, so unpaid or partly paid orders never
    /// appear among best sellers.
    /// </summary>
    private async Task<List<TopItem>> TopSellersAsync(DateOnly date, bool ar, int count, CancellationToken ct)
    {
        var orders = await _core.Store.QueryAsync<Order>(o => o.BusinessDate == date
            && o.PaymentState == PaymentState.Paid, ct);
        // Groups active items by menu item and ranks them by total quantity. For example, two
        // orders each with 2 of the same item rank it with 4. The name comes from the group's
        // first item, and ties keep the order in which the store returned them.
        return orders.SelectMany(o => o.ActiveItems)
            .GroupBy(i => i.MenuItemId)
            .OrderByDescending(g => g.Sum(i => i.Quantity))
            .Take(count)
            .Select(g => new TopItem(
                g.First().DisplayName(ar),
                g.Sum(i => i.Quantity),
                g.Sum(i => i.LineTotal)))
            .ToList();
    }

    /// <summary>
    /// نص الواتساب — رسالة عادية لا جداول.
    /// </summary>
    public async Task<string> BuildTextAsync(DayClose close, CancellationToken ct = default)
    {
        // Labels and money formatting follow the UI language at call time, not a setting stored
        // with the close.
        var ar = _language.IsArabic;
        var currency = _core.Settings.Current<CurrencySettings>();
        var profile = _core.Settings.Current<RestaurantProfile>();
        var r = close.Report;
        // The plain-text version lists only the top 3, while the HTML version lists 5.
        var top = await TopSellersAsync(close.BusinessDate, ar, 3, ct);

        // Picks the Arabic or English label; unlike the HTML version, it does no encoding, since
        // the result is plain text.
        string L(string en, string arText) => ar ? arText : en;

        var sb = new StringBuilder();
        sb.AppendLine($"{"AG WELRAREN"} — {profile.NameEn.Pick(profile.NameAr, ar)}");
        sb.AppendLine($"{L("Business day", "يوم العمل")}: {close.BusinessDate:yyyy-MM-dd} ({close.Number})");
        sb.AppendLine($"{L("Net sales", "صافي المبيعات")}: {Money(r.NetSales)}");
        sb.AppendLine($"{L("Orders", "الطلبات")}: {r.OrderCount} · {L("Average", "متوسط الطلب")}: {Money(r.AverageOrder)}");
        sb.AppendLine($"{L("Cash", "نقدي")}: {Money(r.CashSales)} · {L("KNET", "كي نت")}: {Money(r.KnetSales)} · {L("Card", "بطاقة")}: {Money(r.CardSales)}");
        // Refunds, discounts and expenses lines are left out when zero, which keeps the WhatsApp
        // message short; variance is always shown.
        if (r.Refunds > 0) sb.AppendLine($"{L("Refunds", "المرتجعات")}: {Money(r.Refunds)}");
        if (r.Discounts > 0) sb.AppendLine($"{L("Discounts", "الخصومات")}: {Money(r.Discounts)}");
        if (r.Expenses > 0) sb.AppendLine($"{L("Expenses", "المصروفات")}: {Money(r.Expenses)}");
        sb.AppendLine($"{L("Cash variance", "فرق الدرج")}: {Money(r.Variance)}");
        if (top.Count > 0) sb.AppendLine($"{L("Best sellers", "الأكثر مبيعاً")}: {string.Join(L(", ", "، "), top.Select(t => $"{t.Name} ×{t.Quantity:0.##}"))}");
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();

        // Declared after the return but usable above, as a local function; it formats with the
        // currency symbol for the current language.
        string Money(decimal v) => MoneyFormat.WithSymbol(v, currency, ar);
    }

    /// <summary>
    /// جسم الإيميل — بطاقات بهوية حمراء/ذهبية ومؤشرات بدل الجداول الجامدة.
    /// </summary>
    internal async Task<string> BuildHtmlAsync(DayClose close, CancellationToken ct = default)
    {
        var ar = _language.IsArabic;
        var currency = _core.Settings.Current<CurrencySettings>();
        var profile = _core.Settings.Current<RestaurantProfile>();
        var r = close.Report;
        var top = await TopSellersAsync(close.BusinessDate, ar, 5, ct);

        // Value cells sit on the trailing edge: right in left-to-right English and left in
        // right-to-left Arabic.
        string align = ar ? "left" : "right";
        // Labels are HTML-encoded here, so the helpers below can insert them directly into markup.
        string L(string en, string arText) => H(ar ? arText : en);
        // Encodes the formatted amount and keeps it on one line so the symbol never wraps away
        // from the number.
        string Money(decimal v) => "<span style=\"white-space:nowrap\">"
            + H(MoneyFormat.WithSymbol(v, currency, ar)) + "</span>";

        // One card in a three-per-row grid; label and value must already be safe HTML.
        string Stat(string label, string value, string color = "#1F2328") =>
            $"<td width=\"33%\" style=\"padding:6px\"><div style=\"background:#ffffff;border:1px solid #EEE3E0;border-radius:12px;padding:14px 12px;text-align:center\"><div style=\"font-size:12px;color:#6B7280\">{label}</div><div style=\"font-size:20px;font-weight:700;color:{color};margin-top:6px\">{value}</div></div></td>";

        // A two-column table row; the label may contain markup, as in the best-sellers rows, so
        // callers encode any free text themselves.
        string Row(string label, string value, bool bold = false, string color = "#1F2328") =>
            $"<tr><td style=\"padding:9px 14px;border-top:1px solid #F1ECEA;color:#374151{(bold ? ";font-weight:700" : "")}\">{label}</td><td style=\"padding:9px 14px;border-top:1px solid #F1ECEA;text-align:{align};color:{color}{(bold ? ";font-weight:700" : "")}\">{value}</td></tr>";

        // Puts the accent bar on the leading side, right for Arabic and left for English, to match
        // the text direction.
        string Section(string title, string rows) =>
            $"<tr><td style=\"padding:18px 22px 0\"><div style=\"font-size:15px;font-weight:700;color:#7F1414;margin-bottom:8px;border-{(ar ? "right" : "left")}:4px solid #FFC107;padding-{(ar ? "right" : "left")}:8px\">{title}</div><table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"background:#ffffff;border:1px solid #EEE3E0;border-radius:12px;border-collapse:separate;font-size:14px\">{rows}</table></td></tr>";

        var variance = r.Variance;
        // A shortage shows red, a surplus orange and an exact count green; the same color is used
        // on the stat card and the drawer row.
        string varianceColor = variance < 0 ? "#C62828" : variance > 0 ? "#E65100" : "#2E7D32";

        // طرق الدفع مع شريط نسبة كل طريقة من المدفوعات.
        decimal paid = r.CashSales + r.KnetSales + r.CardSales + r.OtherSales;
        string PaymentRow(string label, decimal amount, string color)
        {
            // Each share is rounded to a whole percent and also sets the bar width. For example,
            // 10 out of 30 gives 33%, so the shown shares need not add up to exactly 100. With
            // nothing paid, every share is 0 and there is no division.
            var pct = paid > 0 ? Math.Round(amount / paid * 100) : 0;
            string bar = $"<div style=\"background:#F3F4F6;border-radius:4px;height:6px;margin-top:5px\"><div style=\"background:{color};width:{pct}%;height:6px;border-radius:4px\"></div></div>";
            return $"<tr><td style=\"padding:9px 14px;border-top:1px solid #F1ECEA;color:#374151\">{label} <span style=\"color:#9CA3AF;font-size:12px\">{pct}%</span>{bar}</td><td style=\"padding:9px 14px;border-top:1px solid #F1ECEA;text-align:{align};vertical-align:top\">{Money(amount)}</td></tr>";
        }
        // Cash, KNET and Card rows always appear, even at zero; Other appears only when it is
        // positive.
        var payments = new StringBuilder();
        payments.Append(PaymentRow(L("Cash", "نقدي"), r.CashSales, "#2E7D32"));
        payments.Append(PaymentRow(L("KNET", "كي نت"), r.KnetSales, "#1E88E5"));
        payments.Append(PaymentRow(L("Card", "بطاقة"), r.CardSales, "#8E24AA"));
        if (r.OtherSales > 0) payments.Append(PaymentRow(L("Other", "أخرى"), r.OtherSales, "#757575"));
        payments.Append(Row(L("Total", "الإجمالي"), Money(paid), bold: true));

        // Shows how the expected drawer amount is reached, then the counted amount and the
        // difference.
        var drawer = new StringBuilder();
        drawer.Append(Row(L("Opening cash", "النقدية الافتتاحية"), Money(r.OpeningCash)));
        if (r.CashExpenses > 0) drawer.Append(Row(L("Expenses from drawer", "مصروفات من الدرج"), Money(r.CashExpenses)));
        drawer.Append(Row(L("Expected cash", "النقدية المتوقعة"), Money(r.ExpectedCash)));
        drawer.Append(Row(L("Counted cash", "النقدية الفعلية"), Money(r.ActualCash)));
        drawer.Append(Row(L("Variance", "الفرق"), Money(variance), bold: true, color: varianceColor));

        var items = new StringBuilder();
        // Numbers the rows from 1 and encodes the item name, because the surrounding markup is
        // passed as raw HTML.
        for (int i = 0; i < top.Count; i++)
            items.Append(Row($"<span style=\"color:#9CA3AF\">{i + 1}.</span> {H(top[i].Name)} <span style=\"color:#6B7280\">×{top[i].Quantity:0.##}</span>", Money(top[i].Amount)));

        var body = new StringBuilder();
        // Two rows of three stat cards: the sales figures first, then refunds, discounts and
        // variance.
        body.Append($"<tr><td style=\"padding:16px 16px 0\"><table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\"><tr>{Stat(L("Net sales", "صافي المبيعات"), Money(r.NetSales), "#B71C1C")}{Stat(L("Orders", "الطلبات"), r.OrderCount.ToString())}{Stat(L("Average order", "متوسط الطلب"), Money(r.AverageOrder))}</tr><tr>{Stat(L("Refunds", "المرتجعات"), Money(r.Refunds))}{Stat(L("Discounts", "الخصومات"), Money(r.Discounts))}{Stat(L("Cash variance", "فرق الدرج"), Money(variance), varianceColor)}</tr></table></td></tr>");
        body.Append(Section(L("Payments", "طرق الدفع"), payments.ToString()));
        body.Append(Section(L("Cash drawer", "الدرج"), drawer.ToString()));
        if (top.Count > 0) body.Append(Section(L("Best sellers", "الأكثر مبيعاً"), items.ToString()));
        // The cancellations note appears only when something was cancelled or voided.
        if (r.CancelledOrders + r.VoidedItems > 0)
            body.Append($"<tr><td style=\"padding:12px 22px 0;font-size:13px;color:#6B7280\">{L("Cancelled orders", "طلبات ملغاة")}: {r.CancelledOrders} · {L("Voided items", "أصناف ملغاة")}: {r.VoidedItems} ({Money(r.VoidsValue)})</td></tr>");

        // The close number and closer's name are encoded because Layout inserts subtitle and
        // footer without encoding them.
        string subtitle = $"{L("Day report", "تقرير يوم")} {close.BusinessDate:yyyy-MM-dd} · {H(close.Number)}";
        string footer = $"{L("Closed by", "أقفله")} {H(close.ClosedByName)} · {close.ClosedAt:yyyy-MM-dd HH:mm}";

        var restaurant = profile.NameEn.Pick(profile.NameAr, ar);
        // The restaurant name picks English or Arabic and is encoded inside Layout.
        return Layout(restaurant, subtitle, body.ToString(), footer, ar);
    }

    /// <summary>
    /// Null becomes an empty string, so missing names render as nothing.
    /// </summary>
    private static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// Shared shell for the report and the test e-mail. Only the restaurant name is encoded here;
    /// subtitle, body and footer must arrive as ready HTML. The header image points at
    /// LogoContentId, which SendAsync attaches to the HTML view.
    /// </summary>
    private static string Layout(string restaurant, string subtitle, string body, string footer, bool ar)
    {
        // Sets both the page and the inner table direction, so Arabic lays out right to left.
        string dir = ar ? "rtl" : "ltr";
        string align = ar ? "right" : "left";
        return $@"<!doctype html>
<html dir=""{dir}"" lang=""{(ar ? "ar" : "en")}""><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width,initial-scale=1""></head>
<body style=""margin:0;padding:0;background:#F4F1EE"">
<table width=""100%"" cellpadding=""0"" cellspacing=""0"" style=""background:#F4F1EE""><tr><td align=""center"" style=""padding:20px 10px"">
<table width=""600"" cellpadding=""0"" cellspacing=""0"" dir=""{dir}"" style=""max-width:600px;width:100%;font-family:'Segoe UI',Tahoma,Arial,sans-serif;color:#1F2328;text-align:{align}"">
<tr><td bgcolor=""#7F1414"" style=""background:#7F1414;background-image:linear-gradient(135deg,#C62828,#7F1414);border-radius:16px 16px 0 0;padding:20px 22px"">
<table width=""100%"" cellpadding=""0"" cellspacing=""0""><tr>
<td width=""64"" style=""vertical-align:middle""><img src=""cid:{LogoContentId}"" width=""56"" height=""56"" alt=""AG"" style=""display:block;border-radius:12px""></td>
<td style=""vertical-align:middle;padding:0 14px""><div style=""color:#ffffff;font-size:20px;font-weight:700;letter-spacing:1px""><span style=""color:#ffffff"">{"AG WELRAREN"}</span></div><div style=""color:#ffffff;font-size:15px;font-weight:600;margin-top:2px""><span style=""color:#ffffff"">{H(restaurant)}</span></div></td>
</tr></table>
<div style=""color:#ffffff;font-size:15px;margin-top:14px;font-weight:600""><span style=""color:#ffffff;text-decoration:none"">{subtitle}</span></div>
</td></tr>
<tr><td style=""background:#FBF8F6;border:1px solid #EEE3E0;border-top:0;border-radius:0 0 16px 16px;padding-bottom:20px"">
<table width=""100%"" cellpadding=""0"" cellspacing=""0"">{body}</table>
<div style=""padding:20px 22px 0;font-size:12px;color:#9CA3AF;text-align:center"">{footer}<br>{H("AG WELRAREN")}</div>
</td></tr>
</table>
</td></tr></table>
</body></html>";
    }

    /// <summary>يضمّن شعار النظام في الإيميل بحيث لا يحتاج اتصالاً للظهور.</summary>
    private const string LogoContentId = "agv-logo";

    /// <summary>تقرير اليوم الكامل بالإيميل (HTML + نص).</summary>
    public async Task SendEmailAsync(DayClose close, CancellationToken ct = default)
    {
        // The text and HTML versions each run their own top-sellers query.
        var text = await BuildTextAsync(close, ct);
        var html = await BuildHtmlAsync(close, ct);
        var subject = $"{"AG WELRAREN"} — {(_language.IsArabic ? "تقرير يوم" : "Day report")} {close.BusinessDate:yyyy-MM-dd}";
        await SendAsync(subject, text, html, ct);
    }

    /// <summary>إيميل تجربة يصل بشكل التقرير الحقيقي نفسه.</summary>
    public Task SendTestEmailAsync(CancellationToken ct = default)
    {
        // Uses the same Layout as the real report, so the test shows the final look without
        // needing a day close.
        var ar = _language.IsArabic;
        var message = ar ? "تم ضبط إرسال التقرير اليومي بنجاح." : "Daily report e-mail is set up correctly.";
        var profile = _core.Settings.Current<RestaurantProfile>();
        var restaurant = profile.NameEn.Pick(profile.NameAr, ar);
        // The footer is encoded here because Layout inserts it as is.
        string footer = H(ar ? "التقرير هيوصلك بالشكل ده بعد تقفيل كل يوم." : "The day report will arrive like this after every end of day.");
        var html = Layout(restaurant, H(ar ? "إيميل تجربة" : "Test e-mail"),
            $"<tr><td style=\"padding:26px 22px 0;font-size:16px;color:#2E7D32;font-weight:600;text-align:center\">✓ {H(message)}</td></tr>", footer, ar);
        // The plain confirmation sentence doubles as the plain-text part.
        return SendAsync("AG WELRAREN — test", message, html, ct);
    }

    private async Task SendAsync(string subject, string text, string html, CancellationToken ct)
    {
        // One snapshot of the settings serves the whole send and any error mapping.
        var s = Settings;
        var to = (s.ToAddresses ?? "").Split([',', ';', '،', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Checked before anything is built, so a missing host, sender or recipient gives a setup
        // error rather than a mail failure.
        if (string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.FromAddress) || to.Length == 0)
            throw new BusinessException("Err.Owner.EmailNotSet");
        try
        {
            // A malformed sender or recipient address throws FormatException here or in To.Add,
            // which FriendlyError maps to a bad-address message.
            using var message = new MailMessage { From = new MailAddress(s.FromAddress), Subject = subject, SubjectEncoding = Encoding.UTF8 };
            foreach (var addr in to) message.To.Add(addr);
            // Plain text is added before HTML, so mail clients that can show HTML pick the HTML
            // view and the rest fall back to text.
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(text, Encoding.UTF8, "text/plain"));
            var htmlView = AlternateView.CreateAlternateViewFromString(html, Encoding.UTF8, "text/html");
            // الشعار يُرفق مدمجاً (cid) فيظهر في الإيميل دون الحاجة إلى اتصال بصور خارجية.
            var logo = typeof(OwnerReportService).Assembly.GetManifestResourceStream("GalreVik.logo.png");
            // If the embedded logo resource is absent, the HTML view is sent without it.
            if (logo is not null)
                htmlView.LinkedResources.Add(new LinkedResource(logo, "image/png") { ContentId = LogoContentId });
            message.AlternateViews.Add(htmlView);

            // Timeout is in milliseconds, so the SMTP call gives up after 20 seconds.
            using var client = new SmtpClient(s.SmtpHost, s.SmtpPort) { EnableSsl = s.SmtpSsl, Timeout = 20000 };
            // With no user name, the client sends without credentials and the stored password is
            // never read.
            if (!string.IsNullOrWhiteSpace(s.SmtpUser))
                client.Credentials = new System.Net.NetworkCredential(s.SmtpUser, UnprotectPassword(s.SmtpPasswordProtected));
            await client.SendMailAsync(message, ct);
            _core.Log.Info("Owner report e-mailed", new { subject, recipients = to.Length });
        }
        catch (Exception ex) when (ex is SmtpException or FormatException or InvalidOperationException)
        {
            _core.Log.Warn("Owner report e-mail failed", new { subject }, ex);
            throw FriendlyError(ex, s);
        }
    }

    /// <summary>
    /// رسالة مفهومة للعميل بدل الرمز الخام (مثل <c>5.7.0 Client not authenticated</c>).
    /// </summary>
    internal static BusinessException FriendlyError(Exception ex, OwnerReportSettings s)
    {
        // Address parsing problems are checked first, since they carry no network detail.
        if (ex is FormatException)
            return new BusinessException("Err.Owner.BadAddress");

        // Walks the whole inner-exception chain, so network and TLS causes win over the outer SMTP
        // status.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
        {
            // DNS lookup failures report the configured host name back to the user.
            if (inner is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.TryAgain or System.Net.Sockets.SocketError.NoData })
                return new BusinessException("Err.Owner.HostNotFound", s.SmtpHost ?? "");
            // Any other socket failure, bare or wrapped in an IOException, is treated as no
            // connection.
            if (inner is System.Net.Sockets.SocketException or System.IO.IOException { InnerException: System.Net.Sockets.SocketException })
                return new BusinessException("Err.Owner.NoConnection");
            if (inner is System.Security.Authentication.AuthenticationException)
                return new BusinessException("Err.Owner.SecureFailed");
        }

        // The status codes and message fragments below are matched as they appear in the server's
        // reply text.
        if (ex is SmtpException smtp)
        {
            var msg = smtp.Message;
            // An authentication-like rejection means wrong credentials when SSL is on; with SSL
            // off, the message asks the user to enable SSL.
            if (smtp.StatusCode == System.Net.Mail.SmtpStatusCode.ClientNotPermitted
                || smtp.StatusCode == System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst
                || msg.Contains("5.7.0") || msg.Contains("5.7.8") || msg.Contains("535")
                || msg.Contains("not authenticated", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Authentication", StringComparison.OrdinalIgnoreCase))
                return new BusinessException(s.SmtpSsl ? "Err.Owner.AuthFailed" : "Err.Owner.SslRequired");
            if (msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || smtp.StatusCode == System.Net.Mail.SmtpStatusCode.GeneralFailure)
                return new BusinessException("Err.Owner.NoConnection");
        }

        // The fallback passes the raw message along so unknown errors still show some detail.
        return new BusinessException("Err.Owner.EmailFailed", ex.Message);
    }

    /// <summary>رابط واتساب جاهز للنص (المالك يراجع ثم يُرسل).</summary>
    public string? WhatsAppLink(string text)
    {
        // Returns null when no usable number is set, so callers can hide the WhatsApp option.
        var number = WhatsAppDigits();
        return number is null ? null : $"https://wa.me/{number}?text={Uri.EscapeDataString(text)}";
    }

    /// <summary>نفس الرابط بمخطط تطبيق واتساب (whatsapp://) ليفتح التطبيق المثبّت مباشرة.</summary>
    public string? WhatsAppAppLink(string text)
    {
        // Same number rules as WhatsAppLink; the text is escaped, so newlines and Arabic
        // characters survive in the query.
        var number = WhatsAppDigits();
        return number is null ? null : $"whatsapp://send?phone={number}&text={Uri.EscapeDataString(text)}";
    }

    private string? WhatsAppDigits()
    {
        // Keeps only the digits. For example, "00 12 3456-7890" becomes "0012345678 90" without
        // spaces, and the leading 00 is then removed to give "1234567890".
        var digits = new string((Settings.WhatsAppNumber ?? "").Where(char.IsDigit).ToArray());
        if (digits.StartsWith("00")) digits = digits[2..];
        // Fewer than 8 digits counts as no number.
        return digits.Length < 8 ? null : digits;
    }

    /// <summary>كلمة المرور تُحفظ مغلّفة بمفتاح الجهاز (لا نصاً صريحاً).</summary>
    public string ProtectPassword(string plain) =>
        Convert.ToBase64String(_protector.Protect(Encoding.UTF8.GetBytes(plain)));

    /// <summary>
    /// Reverses ProtectPassword: Base64 decode, unprotect, then UTF-8 decode. An empty stored value
    /// gives an empty password, and any decoding or unprotect failure becomes a PasswordUnreadable
    /// error.
    /// </summary>
    private string UnprotectPassword(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue)) return "";
        try { return Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(protectedValue))); }
        catch (Exception) { throw new BusinessException("Err.Owner.PasswordUnreadable"); }
    }
}
