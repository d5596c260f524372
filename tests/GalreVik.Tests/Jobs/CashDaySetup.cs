/*
 * Test setup for the cash shift, end-of-day and owner-report jobs: the terminal's receipt
 * printer switched to Simulation, a paid cash sale, a manager's PIN approval, and a tiny SMTP server
 * on the loopback that stands in for the owner's mail server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using GalreVik.Application.Menu;
using GalreVik.Application.Orders;
using GalreVik.Application.Payments;
using GalreVik.Application.Printing;
using GalreVik.Application.Security;
using GalreVik.Domain.Common;
using GalreVik.Domain.Devices;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Orders;
using GalreVik.Domain.Security;

namespace GalreVik.Tests.Jobs;

static class CashDaySetup
{
    /// <summary>Sets the terminal's receipt printer (its drawer's driver too) to Simulation, as the hardware page saves it.</summary>
    public static async Task SimulatePrinterAsync(this TestHost host)
    {
        var config = host.Get<IHardwareConfigService>();
        var terminal = await config.GetTerminalAsync();
        var printer = (await config.GetPrintersAsync()).Single(p => p.Id == terminal.ReceiptPrinterId);
        printer.Connection = PrinterConnection.Simulation;
        await config.SavePrinterAsync(printer);
    }

    /// <summary>A new order of one item priced <paramref name="price"/>, paid in cash through checkout when <paramref name="pay"/>.</summary>
    public static async Task<Order> SaleAsync(this TestHost host, decimal price, bool pay = true)
    {
        var menu = host.Get<IMenuService>();
        var category = await menu.SaveCategoryAsync(new MenuCategory { NameEn = "Cat " + Guid.NewGuid() });
        var item = await menu.SaveItemAsync(new MenuItem { NameEn = "Shawarma", CategoryId = category.Id, Price = price });
        var orders = host.Get<IOrderService>();
        var order = await orders.CreateAsync(new NewOrderRequest { Type = OrderType.Takeaway });
        order = await orders.AddItemAsync(order.Id, new AddItemRequest { MenuItemId = item.Id });
        if (!pay) return order;
        var paid = await host.Get<ICheckoutService>().CompleteAsync(new PaymentRequest
        {
            OrderId = order.Id, IdempotencyKey = Guid.NewGuid().ToString("N"),
            Lines = [new PaymentLine("cash", order.Balance, order.Balance)],
        });
        return paid.Payment.Order;
    }

    /// <summary>The token the approval dialog returns once <paramref name="boss"/> typed PIN <paramref name="pin"/>.</summary>
    public static Task<ApprovalToken> PinApprovalAsync(this TestHost host, AuthorizationRequiredException asked, User boss, string pin) =>
        host.Get<IManagerApprovalService>().ApproveAsync(new ApprovalRequest
        {
            Permissions = asked.Permissions, Method = AuthMethod.Pin, UserId = boss.Id, Secret = pin, Reason = "test",
        });
}

/// <summary>
/// A mail server on 127.0.0.1 (ephemeral port) speaking just enough SMTP: 220, EHLO/HELO 250 (offering AUTH LOGIN),
/// MAIL/RCPT 250, DATA 354 … "." 250, QUIT 221. It keeps the envelope lines, the credentials and every message.
/// </summary>
sealed class SmtpStub : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Port { get; }
    public List<string> Envelope { get; } = [];
    public List<string> Messages { get; } = [];
    public (string? User, string? Password) Login { get; private set; }

    public SmtpStub()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = ServeAsync();
    }

    async Task ServeAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            using (client)
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync("220 stub ready");
                for (var line = await reader.ReadLineAsync(); line is not null; line = await reader.ReadLineAsync())
                {
                    var words = line.Split(' ');
                    switch (words[0].ToUpperInvariant())
                    {
                        case "EHLO":
                            await writer.WriteLineAsync("250-stub");
                            await writer.WriteLineAsync("250 AUTH LOGIN");
                            break;
                        case "AUTH":
                            var user = words.Length > 2 ? words[2] : null;
                            if (user is null) { await writer.WriteLineAsync("334 VXNlcm5hbWU6"); user = await reader.ReadLineAsync(); }
                            await writer.WriteLineAsync("334 UGFzc3dvcmQ6");
                            Login = (Base64(user), Base64(await reader.ReadLineAsync()));
                            await writer.WriteLineAsync("235 ok");
                            break;
                        case "DATA":
                            await writer.WriteLineAsync("354 end with .");
                            var text = new StringBuilder();
                            for (var l = await reader.ReadLineAsync(); l is not null and not "."; l = await reader.ReadLineAsync())
                                text.AppendLine(l);
                            Messages.Add(text.ToString());
                            await writer.WriteLineAsync("250 queued");
                            break;
                        case "QUIT":
                            await writer.WriteLineAsync("221 bye");
                            break;
                        default:
                            Envelope.Add(line);
                            await writer.WriteLineAsync("250 ok");
                            break;
                    }
                }
            }
        }
    }

    static string? Base64(string? s) => s is null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(s));

    public void Dispose() => _listener.Stop();
}
