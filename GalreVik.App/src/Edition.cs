/*
 * Exposes edition flags and reads the trial day limit, build time and support contact from the
 * assembly's metadata attributes. Each lookup falls back to a fixed default when its entry is
 * missing or cannot be parsed.
 */
namespace GalreVik.App;

/// <summary>
/// إعدادات الإصدار: وضع التجربة والعرض.
/// </summary>
public static class Edition
{
    public static readonly bool Trial = true;
    public static readonly bool DemoOnly = true;
    public static readonly bool Portable = false;
    public const string DemoAdminUser = "admin";
    public const string DemoAdminPassword = "Demo1234x";

    /// <summary>اسم البرنامج كما يظهر في الرسائل.</summary>
    public const string ProductName = "AG WELRAREN";

    /// <summary>أيام التجربة — مدة <see cref="GalreVik.Infrastructure.TrialLicense"/> نفسها.</summary>
    public const int TrialDays = GalreVik.Infrastructure.TrialLicense.TrialDays;

    /// <summary>الحد الصلب لأيام التجربة من بيانات الإصدار، وإلا 45 يومًا.</summary>
    public static int TrialHardLimitDays
    {
        // A missing, non-numeric, zero or negative value all give 45; for example "30" yields 30,
        // while "0" yields 45.
        get { return int.TryParse(Metadata("TrialHardLimitDays"), out var v) && v > 0 ? v : 45; }
    }

    /// <summary>توقيت البناء من بيانات الإصدار، وإلا الوقت الحالي.</summary>
    public static DateTime BuildUtc =>
        DateTime.TryParse(Metadata("BuildDate"), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : DateTime.UtcNow;

    /// <summary>تواصل الدعم داخل التجربة — من الإصدار فقط، لا رقم ولا بريد مكتوبان داخل الكود.</summary>
    public static string? Contact
    {
        // Whitespace-only entries count as absent, so callers need only a null check.
        get { var c = Metadata("Contact"); return string.IsNullOrWhiteSpace(c) ? null : c; }
    }

    /// <summary>
    /// Scans the assembly metadata attributes on every call and returns the first entry whose key
    /// matches exactly (case-sensitive), or null when there is none.
    /// </summary>
    private static string? Metadata(string key)
        => typeof(Edition).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .Cast<System.Reflection.AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>ملف علامة التجربة الجديدة بجوار مجلد التجربة.</summary>
    public static string NewDemoMarker(string demoRoot) =>
        Path.Combine(Path.GetDirectoryName(demoRoot)!, "new-demo.json");

    /// <summary>اسم النشاط والبريد للتجربة الجديدة.</summary>
    public static (string BusinessName, string Email)? NewDemoNames { get; set; }
}
