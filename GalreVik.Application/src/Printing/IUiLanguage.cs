/*
 * Exposes the single flag that print builders read to choose between the two UI languages when
 * composing receipts and kitchen tickets.
 */
namespace GalreVik.Application.Printing;

/// <summary>
/// The cashier UI language: the bilingual LABEL catalog machinery lives in GalreVik.App and is pushed down through this
/// seam so the Application print builder can compose its documents in the right language — an Arabic
/// cashier's receipt and kitchen ticket are Arabic (ticket fields addendum). An interface rather than a static so unit tests (which never load WPF resources) get a
/// deterministic stand-in instead of the machine locale.
/// </summary>
public interface IUiLanguage
{
    /// <summary>
    /// True selects Arabic for printed documents.
    /// </summary>
    bool IsArabic { get; }
}
