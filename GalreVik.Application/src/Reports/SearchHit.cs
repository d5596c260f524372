namespace GalreVik.Application.Reports;

/// <summary>One global-search result.</summary>
public sealed record SearchHit(SearchKind Kind, Guid Id, string Title, string Subtitle);
