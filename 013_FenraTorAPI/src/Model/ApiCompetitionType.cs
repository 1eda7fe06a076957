/*
 * Only Individual is pinned to 0; the others follow as 1 to 4, so reordering them changes their
 * numeric values.
 */
namespace FenraTor.API.Model;
	public enum ApiCompetitionType
	{
		Individual = 0,
		TeamSprint,
		TeamPursuit,
		MassStart,
		TeamRelay
	}
