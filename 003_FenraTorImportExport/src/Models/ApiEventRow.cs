/*
 * Wraps an API event for listing and filtering, working out its season name once at construction
 * from the event's start and end against the given seasons. It forwards the event's fields for a
 * text search combined with a season match.
 */
using FenraTor.API.Model;
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Models;

public sealed class ApiEventRow
{
   public ApiEventRow(ApiEvent apiEvent, IEnumerable<Season> seasons)
   {
      Event = apiEvent;
      Season = ApiEventSeason.GetName(apiEvent.Start, apiEvent.End, seasons);
   }

   public ApiEvent Event { get; }
   public string? Name => Event.Name;
   public string? IsuId => Event.IsuId;
   public DateTime Start => Event.Start;
   public DateTime End => Event.End;
   public string? Country => Event.NationalFederation;
   public string? Season { get; }

   /// <summary>
   /// A null season skips the season check, and a blank search matches every row. Otherwise the
   /// trimmed search must occur in the name, country or IsuId, ignoring case.
   /// </summary>
   public bool Matches(string? search, string? season) =>
      (season == null || Season == season) && (string.IsNullOrWhiteSpace(search) ||
      new[] { Name, Country, IsuId }.Any(x =>
      x?.IndexOf(search!.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0));
}
