// Query filter of the record list routes; unset values are left out of the query.
using System.Globalization;
using RestSharp;

namespace FenraTor.API.Filters;

public class ApiRecordFilter : IRestFilter
{
	public string RecordType { get; set; }
	public string Level { get; set; }
	public int? SkaterId { get; set; }
	public string Distance { get; set; }
	public bool? Actual { get; set; }
	public int? TrackId { get; set; }
	public string Country { get; set; }
	public int? Page { get; set; }

	/// <summary>
	/// Add skips nulls and formats values with the invariant culture. An empty string is not null,
	/// so it is still sent.
	/// </summary>
	public void SetFilters(RestRequest request)
	{
		void Add(string name, object value)
		{
			if (value != null)
				request.AddQueryParameter(name, System.Convert.ToString(value, CultureInfo.InvariantCulture));
		}
		Add("type", RecordType);
		Add("level", Level);
		Add("skater_id", SkaterId);
		Add("distance", Distance);
		// The flag is sent as "1" or "0", and it is left out of the query entirely when unset.
		Add("actual", Actual == null ? null : Actual.Value ? "1" : "0");
		Add("track_id", TrackId);
		Add("country", Country);
		// Page is only added when set; a null Page sends no page parameter.
		Add("page", Page);
	}
}
