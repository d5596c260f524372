/*
 * The payment methods a till offers. A new installation starts with the four system methods, one
 * per kind the program handles itself: cash (gives change, opens the drawer), KNET, card and
 * loyalty points (offered only while loyalty is enabled). System methods cannot be removed or
 * change kind; other methods are added beside them. Codes are lowercase and are copied onto each
 * payment and refund.
 */
using GalreVik.Domain.Common;
using GalreVik.Domain.Payments;

namespace GalreVik.Domain.Settings;

public sealed class PaymentMethodsSettings : ISettingsSection
{
    public List<PaymentMethodDefinition> Methods { get; set; } =
    [
        new() { Code = "cash", NameEn = "Cash", NameAr = "نقدي", Kind = PaymentKind.Cash, AllowsChange = true, OpensDrawer = true, IsSystem = true, DisplayOrder = 1 },
        new() { Code = "knet", NameEn = "KNET", NameAr = "كي نت", Kind = PaymentKind.Knet, IsSystem = true, DisplayOrder = 2 },
        new() { Code = "card", NameEn = "Card", NameAr = "بطاقة", Kind = PaymentKind.Card, IsSystem = true, DisplayOrder = 3 },
        new() { Code = "loyalty", NameEn = "Loyalty points", NameAr = "نقاط الولاء", Kind = PaymentKind.Loyalty, IsSystem = true, DisplayOrder = 4 },
    ];
}

/// <summary>One payment method of <see cref="PaymentMethodsSettings.Methods"/>.</summary>
public sealed class PaymentMethodDefinition : IBilingualName
{
    public string Code { get; set; } = "";
    public string NameEn { get; set; } = "";
    public string NameAr { get; set; } = "";
    public PaymentKind Kind { get; set; }
    /// <summary>Tendered may exceed the amount; only cash methods keep it.</summary>
    public bool AllowsChange { get; set; }
    public bool OpensDrawer { get; set; }
    /// <summary>A blank reference is refused.</summary>
    public bool RequiresReference { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsSystem { get; set; }
    public int DisplayOrder { get; set; }
}
