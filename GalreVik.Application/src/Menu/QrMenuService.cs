/*
 * Builds a static menu site from the POS catalogue, plus printable QR cards and a QR image.
 * ExportAsync checks the permission and the configured link, then copies the allowed dish images
 * into menu/images. It serialises the profile, currency, categories and in-stock items to JSON,
 * which fills the MenuHtml template to produce menu/index.html. Next it fills CardsHtml with one
 * SVG QR card per active table, each linking to the menu with a table query value, and writes the
 * PNG for the bare link. Svg, SafeColor and AddQuery are stateless helpers, and nothing is kept
 * between calls.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using GalreVik.Application.Abstractions;
using GalreVik.Application.Common;
using GalreVik.Application.Printing;
using GalreVik.Domain.Common;
using GalreVik.Domain.Menu;
using GalreVik.Domain.Settings;
using QRCoder;

namespace GalreVik.Application.Menu;

/// <summary>
/// The two templates each hold one placeholder token, which ExportAsync replaces once with
/// string.Replace. The token text must stay identical in the template and in the call, or the raw
/// token is written out.
/// </summary>
public sealed class QrMenuService(ServiceCore core, IMenuService menu, IAppPaths paths) : IQrMenuService
{
    /// <summary>One safely constructed file: the values are HTML-encoded where they are inserted,
    /// the data is embedded as JSON. Styling only.</summary>
    private const string MenuHtml = """
<!doctype html>
<html lang="ar" dir="rtl">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src 'self'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; base-uri 'none'; form-action 'none'">
<meta name="referrer" content="no-referrer">
<title>Menu</title>
<style>
  :root { --red:#B71C1C; --red2:#7F1414; --bg:#F5F5F5; --text:#1F2328; --muted:#6B7280; }
  * { box-sizing:border-box; }
  body { margin:0; font-family:"Segoe UI",Tahoma,Arial,sans-serif; background:var(--bg); color:var(--text); }
  header { background:linear-gradient(135deg,#D32F2F,var(--red2)); color:#fff; padding:22px 16px 18px; text-align:center; }
  header h1 { margin:0; font-size:24px; }
  header .sub { opacity:.9; font-size:13px; margin-top:4px; }
  header .table { display:inline-block; margin-top:10px; background:#FFC107; color:#3a2a00; border-radius:14px; padding:3px 12px; font-weight:700; font-size:13px; }
  .lang { position:absolute; top:14px; inset-inline-end:14px; background:rgba(255,255,255,.18); color:#fff; border:0; border-radius:14px; padding:5px 12px; font-weight:600; }
  nav { position:sticky; top:0; background:#fff; padding:10px 12px; display:flex; gap:8px; overflow-x:auto; box-shadow:0 1px 4px rgba(0,0,0,.08); z-index:2; }
  nav a { flex:0 0 auto; text-decoration:none; font-weight:700; font-size:14px; border-radius:18px; padding:7px 14px; border:1.5px solid; }
  section { padding:8px 12px 4px; }
  section h2 { font-size:18px; margin:14px 4px 10px; padding-inline-start:10px; border-inline-start:5px solid; }
  .item { background:#fff; border-radius:14px; display:flex; gap:12px; padding:10px; margin-bottom:10px; box-shadow:0 1px 3px rgba(0,0,0,.06); }
  .item img { width:84px; height:84px; object-fit:cover; border-radius:10px; flex:0 0 auto; }
  .item .info { flex:1; min-width:0; }
  .item .n { font-weight:700; font-size:16px; }
  .item .d { color:var(--muted); font-size:13px; margin-top:3px; }
  .item .p { margin-top:6px; font-weight:800; color:var(--red); direction:ltr; text-align:end; }
  footer { text-align:center; color:var(--muted); font-size:12px; padding:20px; }
</style>
</head>
<body>
<header><button class="lang" id="lang">English</button><h1 id="name"></h1><div class="sub" id="sub"></div><div class="table" id="table" hidden></div></header>
<nav id="nav"></nav>
<main id="menu"></main>
<footer>AG WELRAREN</footer>
<script>
const D = __DATA__;
let ar = !/^en/i.test(new URLSearchParams(location.search).get('lang') || '');
const tableName = new URLSearchParams(location.search).get('table');
const esc = s => (s || '').replace(/[&<>"']/g, c => ({'&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;'}[c]));
const tint = (hex, a) => { const n = parseInt(hex.slice(1), 16); const r = n >> 16, g = (n >> 8) & 255, b = n & 255; return `rgba(${r},${g},${b},${a})`; };
function render() {
  document.documentElement.lang = ar ? 'ar' : 'en'; document.documentElement.dir = ar ? 'rtl' : 'ltr';
  document.getElementById('lang').textContent = ar ? 'English' : 'عربي';
  document.getElementById('name').textContent = ar ? (D.nameAr || D.nameEn) : (D.nameEn || D.nameAr);
  document.getElementById('sub').textContent = [ar ? D.addressAr : D.addressEn, D.phone].filter(Boolean).join(' · ');
  const t = document.getElementById('table');
  if (tableName) { t.hidden = false; t.textContent = (ar ? 'طاولة ' : 'Table ') + tableName; }
  const symbol = ar ? D.symbolAr : D.symbolEn;
  const cats = D.categories.filter(c => D.items.some(i => i.cat === c.id));
  document.getElementById('nav').innerHTML = cats.map(c =>
    `<a href="#c${c.id}" style="color:${c.color};border-color:${c.color};background:${tint(c.color, .1)}">${esc(ar ? c.ar || c.en : c.en || c.ar)}</a>`).join('');
  document.getElementById('menu').innerHTML = cats.map(c => `<section id="c${c.id}"><h2 style="border-color:${c.color}">${esc(ar ? c.ar || c.en : c.en || c.ar)}</h2>` +
    D.items.filter(i => i.cat === c.id).map(i => `<div class="item">${i.image ? `<img src="${esc(i.image)}" alt="" loading="lazy">` : ''}<div class="info">
      <div class="n">${esc(ar ? i.ar || i.en : i.en || i.ar)}</div>${(ar ? i.dar : i.den) ? `<div class="d">${esc(ar ? i.dar : i.den)}</div>` : ''}
      <div class="p">${i.from ? (ar ? 'من ' : 'from ') : ''}${esc(i.price)} ${esc(symbol)}</div></div></div>`).join('') + '</section>').join('');
}
document.getElementById('lang').onclick = () => { ar = !ar; render(); };
render();
</script>
</body>
</html>
""";

    /// <summary>Printable QR cards. The QR image is a local SVG, so a printed
    /// sheet never needs the internet.</summary>
    private const string CardsHtml = """
<!doctype html>
<html lang="ar" dir="rtl">
<head>
<meta charset="utf-8">
<title>QR cards</title>
<style>
  @page { size:A4; margin:12mm; }
  body { margin:0; font-family:"Segoe UI",Tahoma,Arial,sans-serif; }
  .grid { display:grid; grid-template-columns:repeat(2, 1fr); gap:10mm; }
  .card { border:2px solid #B71C1C; border-radius:10px; padding:8mm; text-align:center; break-inside:avoid; }
  .card .name { font-size:20px; font-weight:800; color:#7F1414; margin-bottom:4mm; }
  .card svg { width:55mm; height:55mm; }
  .card .table { font-size:18px; font-weight:700; margin-top:3mm; }
  .card .hint { font-size:13px; color:#555; margin-top:2mm; }
  .print { margin:10px 0 14px; }
  @media print { .print { display:none; } }
</style>
</head>
<body>
<button class="print" onclick="print()">طباعة · Print</button>
<div class="grid">__CARDS__</div>
</body>
</html>
""";

    /// <summary>
    /// Steps run in a fixed order: checks, menu page, cards page, PNG. Nothing is cleaned up on
    /// failure, so an exception part way through leaves the earlier files in place. The menu site
    /// goes under folder/menu, while qr-cards.html and menu-qr.png sit directly in folder.
    /// </summary>
    public async Task<QrMenuExport> ExportAsync(string folder, CancellationToken ct = default)
    {
        // Runs before any settings are read or any directory is created, so a refused caller gets
        // no output.
        core.Auth.Demand("menu.manage");
        var settings = core.Settings.Current<QrMenuSettings>();
        // The trimmed string, not the parsed Uri, is used from here on in card links and in the
        // PNG.
        var url = settings.MenuUrl?.Trim();
        // Accepts only an absolute http or https address. An empty or blank setting fails the same
        // way as a relative path or another scheme.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("https" or "http"))
            throw new BusinessException("Err.Qr.Url");

        var target = Path.Combine(folder, "menu");
        // Creates folder, menu and menu/images as needed and does nothing if they exist. Files
        // from an earlier export with the same names are overwritten later.
        Directory.CreateDirectory(Path.Combine(target, "images"));

        var catalog = await menu.GetPosMenuAsync(ct);
        var profile = core.Settings.Current<RestaurantProfile>();
        var currency = core.Settings.Current<CurrencySettings>();

        // Categories keep their derived color; a hand-picked color wins.
        var position = 0;
        // Colors travel into inline style attributes of the page, so only SafeColor's #RRGGBB form
        // is passed through. Because ?? evaluates its right side only on null, position advances
        // only for categories without a valid color. With A "#112233", B null and C "red", B takes
        // palette slot 0 and C slot 1.
        var categories = catalog.Categories.Select(c => new
        {
            id = c.Id.ToString("N"),
            en = c.NameEn,
            ar = c.NameAr,
            color = SafeColor(c.Color) ?? Domain.Menu.CategoryPalette.ForPosition(position++),
        }).ToList();

        var items = new List<object>();
        // Out-of-stock dishes are left out entirely. Their categories then vanish from the page
        // when no other dish uses them, because the script lists only categories that have items.
        foreach (var item in catalog.Items.Where(i => !i.IsOutOfStock))
        {
            // Image names cross a trust boundary: only plain image file names move.
            string? image = null;
            // Path.GetFileName drops any directory part, so a stored value such as a relative path
            // with parent segments reduces to its last name, and the copy always lands inside
            // menu/images.
            var fileName = string.IsNullOrWhiteSpace(item.ImageFile) ? null : Path.GetFileName(item.ImageFile);
            if (fileName is not null)
            {
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                // Only these four extensions are copied, and only when the file really exists in
                // the images directory. Anything else leaves image null, and the page then shows
                // no img tag.
                if (extension is ".png" or ".jpg" or ".jpeg" or ".bmp"
                    && File.Exists(Path.Combine(paths.ImagesDirectory, fileName)))
                {
                    // A relative path, so the site works from any location and satisfies the
                    // page's img-src 'self' policy. Dishes sharing a file name share one copy.
                    image = "images/" + fileName;
                    File.Copy(Path.Combine(paths.ImagesDirectory, fileName),
                        Path.Combine(target, "images", fileName), overwrite: true);
                }
            }
            // Inactive variants are ignored. With no active variant the base price is shown.
            // Otherwise the cheapest active one is shown, and the "from" flag is set only when
            // there are two or more: variants 12.5 and 9 give 9 with from=true, while a single
            // variant 7 gives 7 with from=false.
            var activeVariants = item.Variants.Where(v => v.IsActive).ToList();
            var from = activeVariants.Count == 0 ? item.Price : activeVariants.Min(v => v.Price);
            items.Add(new
            {
                cat = item.CategoryId.ToString("N"),
                en = item.NameEn,
                ar = item.NameAr,
                den = item.DescriptionEn,
                dar = item.DescriptionAr,
                price = MoneyFormat.Amount(from, currency.Decimals),
                from = activeVariants.Count > 1,
                image,
            });
        }

        var data = new
        {
            nameEn = profile.NameEn,
            nameAr = profile.NameAr,
            phone = profile.Phone,
            addressEn = profile.AddressEn,
            addressAr = profile.AddressAr,
            symbolEn = currency.SymbolEn,
            symbolAr = currency.SymbolAr,
            categories,
            items,
        };
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        });
        // Inside the page, ?lang= starting with "en" (any case) selects English, and anything else
        // selects Arabic. ?table= shows a table badge. All text is re-escaped by esc before it
        // reaches innerHTML.
        var menuPage = Path.Combine(target, "index.html");
        // Escape the embedded JSON too, so no menu text can ever form a tag.
        await File.WriteAllTextAsync(menuPage,
            MenuHtml.Replace("__DATA__", json.Replace("</", "<\\/")), Encoding.UTF8, ct);

        // Only active tables get cards. Names that parse as integers sort numerically first, and
        // the rest follow at int.MaxValue ordered by name, so "10", "2" and "Patio" come out as
        // "2", "10", "Patio".
        var tables = (await core.Store.QueryAsync<Domain.Tables.DiningTable>(t => t.IsActive, ct))
            .OrderBy(t => int.TryParse(t.Name, out var number) ? number : int.MaxValue)
            .ThenBy(t => t.Name).ToList();

        // Encoded once here because it is inserted raw into every card's markup.
        var title = WebUtility.HtmlEncode(profile.NameEn.Pick(profile.NameAr, true));
        var cards = new System.Text.StringBuilder();
        foreach (var table in tables)
        {
            // Each card gets its own link, so the scanned page can show which table it was opened
            // from.
            var link = AddQuery(url, "table", table.Name);
            cards.Append($"<div class=\"card\"><div class=\"name\">{title}</div>" +
                $"{Svg(link)}<div class=\"table\">طاولة {WebUtility.HtmlEncode(table.Name)} · Table {WebUtility.HtmlEncode(table.Name)}</div>" +
                "<div class=\"hint\">امسح لعرض المنيو · Scan for the menu</div></div>");
        }
        // With no active tables, a single card for the bare link is printed instead. The returned
        // Tables count then stays 0.
        if (tables.Count == 0)
            cards.Append($"<div class=\"card\"><div class=\"name\">{title}</div>" +
                $"{Svg(url)}<div class=\"hint\">امسح لعرض المنيو · Scan for the menu</div></div>");
        var cardsPage = Path.Combine(folder, "qr-cards.html");
        await File.WriteAllTextAsync(cardsPage, CardsHtml.Replace("__CARDS__", cards.ToString()), Encoding.UTF8, ct);

        // ECC level Q lets a code still scan with about a quarter of it damaged, and 20 is the
        // pixel size of each module in the PNG.
        var qrImage = Path.Combine(folder, "menu-qr.png");
        using (var generator = new QRCodeGenerator())
        using (var qr = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q))
            await File.WriteAllBytesAsync(qrImage, new PngByteQRCode(qr).GetGraphic(20), ct);

        core.Log.Info("QR menu exported", new { folder, items = items.Count, tables = tables.Count });
        // Items counts only the exported in-stock dishes, not the whole catalogue.
        return new QrMenuExport(folder, menuPage, cardsPage, qrImage, items.Count, tables.Count);
    }

    /// <summary>Local QR impost — no network, no tracker, no external asset.</summary>
    private static string Svg(string text)
    {
        // The SVG module size of 6 matters little, since the cards stylesheet scales every code to
        // 55 mm.
        using var generator = new QRCodeGenerator();
        using var qr = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
        return new SvgQRCode(qr).GetGraphic(6);
    }

    /// <summary>A restaurant color only as #RRGGBB hex; anything else falls back
    /// to the derived palette rather than being embedded as CSS.</summary>
    public static string? SafeColor(string? color) =>
        color is { Length: 7 } c && c[0] == '#' && System.Linq.Enumerable.All(c[1..], char.IsAsciiHexDigit) ? c : null;

    /// <summary>
    /// Appends with "&amp;" when the link already holds a "?" and with "?" otherwise. The value is
    /// percent-encoded, so table "A 1" becomes table=A%201.
    /// </summary>
    private static string AddQuery(string url, string key, string value) =>
        url + (url.Contains('?') ? "&" : "?") + key + "=" + Uri.EscapeDataString(value);
}
