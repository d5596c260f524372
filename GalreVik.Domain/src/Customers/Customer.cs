/*
 * Holds a customer's contact details, saved addresses, points balance and order totals. Each
 * address can render itself as a single line in English or Arabic.
 */
using GalreVik.Domain.Common;

namespace GalreVik.Domain.Customers;

public sealed class Customer : Entity, IActivatable
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string? Phone2 { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
    public List<CustomerAddress> Addresses { get; set; } = new();
    /// <summary>
    /// Points are whole numbers, and this balance is a stored field that is not computed from
    /// ledger rows here.
    /// </summary>
    public int LoyaltyPoints { get; set; }
    public decimal TotalSpent { get; set; }
    public int OrderCount { get; set; }
    public DateTime? LastOrderAt { get; set; }
    public bool IsActive { get; set; } = true;
}

public sealed class CustomerAddress
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public string? Area { get; set; }
    public string? Block { get; set; }
    public string? Street { get; set; }
    public string? Avenue { get; set; }
    public string? Building { get; set; }
    public string? Floor { get; set; }
    public string? Apartment { get; set; }
    public string? Directions { get; set; }
    public bool IsDefault { get; set; }

    /// <summary>
    /// Area comes first with no label. Every other non-blank field gets its label in the chosen
    /// language, and blank fields are skipped. The parts are joined with an Arabic or Latin comma,
    /// and Directions follows a dash. For example, Area "North", Block 4 and Street 7 in English
    /// give "North, Block 4, St. 7".
    /// </summary>
    public string Format(bool arabic)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Area)) parts.Add(Area!);
        void Add(string? value, string en, string ar) { if (!string.IsNullOrWhiteSpace(value)) parts.Add((arabic ? ar : en) + " " + value); }
        Add(Block, "Block", "قطعة");
        Add(Street, "St.", "شارع");
        Add(Avenue, "Ave.", "جادة");
        Add(Building, "Bldg", "منزل/مبنى");
        Add(Floor, "Floor", "دور");
        Add(Apartment, "Apt", "شقة");
        var primary = string.Join(arabic ? "، " : ", ", parts);
        // If every part is blank the result is empty, or just " — " followed by the directions
        // when only Directions is set.
        return string.IsNullOrWhiteSpace(Directions) ? primary : primary + " — " + Directions;
    }
}
