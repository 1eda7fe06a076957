namespace FenraTor.ImportExport.Services;

/// <summary>
/// One timing entry: the competitor and result identifiers, start number and side, and the optional
/// bib, cap, name, country, status, and final time.
/// </summary>
internal sealed record TimingEntrant(int CompetitorId, int ResultId, int StartNumber, string Side,
	int? Bib, int? Cap, string? Name, string? Country, string? Status, decimal? FinalTime);
