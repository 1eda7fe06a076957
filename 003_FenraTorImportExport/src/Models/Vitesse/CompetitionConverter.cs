/*
 * Read-only Json.NET converter that turns a competition JSON object into the VitesseCompetition
 * subclass named by its "type" field: the object is buffered whole, the subclass is instantiated,
 * then its members are filled from the buffer. Writing is disabled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenraTor.ImportExport.Models.Vitesse;

internal class CompetitionConverter : JsonConverter<VitesseCompetition>
{
	public override void WriteJson(JsonWriter writer, VitesseCompetition value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}

	public override VitesseCompetition ReadJson(JsonReader reader, Type objectType, VitesseCompetition existingValue,
		bool hasExistingValue, JsonSerializer serializer)
	{
		// Buffering the object lets "type" be read first wherever it appears, and lets Populate
		// read the same data again through a new reader.
		JObject jsonObject = JObject.Load(reader);
		if (jsonObject["type"] != null)
		{
			string competitionType = jsonObject["type"]!.ToObject<string>()!;

			// Matching is case-sensitive, and an unknown type throws rather than falling back to
			// the base class.
			switch (competitionType)
			{
				case "pairs":
					// Individual event
					var individualEvent = new IndividualVitesseCompetition();
					serializer.Populate(jsonObject.CreateReader(), individualEvent);
					return individualEvent;
				case "massstart":
					// Mass start event
					var massStartEvent = new MassStartVitesseCompetition();
					serializer.Populate(jsonObject.CreateReader(), massStartEvent);
					return massStartEvent;
				case "teampursuit":
				case "teamsprint":
					// Team Sprint or Team Pursuit
					var teamEvent = new TeamVitesseCompetition();
					serializer.Populate(jsonObject.CreateReader(), teamEvent);
					return teamEvent;
				default:
					throw new InvalidOperationException($"Cannot serialize race type of `{competitionType}`");
			}
		}
		else
		{
			throw new InvalidOperationException("Could not serialize Vitesse Race from JSON");
		}
	}

	public override bool CanWrite => false;

	public override bool CanRead => true;
}
