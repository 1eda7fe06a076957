/*
 * Base competition model and its three start-list subclasses; the converter attribute on the base
 * makes Json.NET build the subclass matching the JSON type field.
 */
using Newtonsoft.Json;

namespace FenraTor.ImportExport.Models.Vitesse;

[JsonConverter(typeof(CompetitionConverter))]
public class VitesseCompetition
{
	public string Type { get; set; }
	public int Id { get; set; }
	public int Distance { get; set; }
	public string Gender { get; set; }
	public DateTime Date { get; set; }
	public string Name { get; set; }
}

internal class IndividualVitesseCompetition : VitesseCompetition
{
	/// <summary>
	/// Public fields pre-filled with empty lists, so Populate adds parsed entries to them and a
	/// missing start list stays empty.
	/// </summary>
	public List<VitesseIndividualRace> StartList = new List<VitesseIndividualRace>();
}

internal class TeamVitesseCompetition : VitesseCompetition
{
	public List<VitesseTeamRace> StartList = new List<VitesseTeamRace>();
}

internal class MassStartVitesseCompetition : VitesseCompetition
{
	public List<VitesseMassStartRace> StartList = new List<VitesseMassStartRace>();
}
