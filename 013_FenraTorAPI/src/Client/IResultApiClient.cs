/*
 * Declares the contract for a RestSharp-based result API client. Two generic executors run a
 * prepared RestRequest with an optional payload and IRestFilter. Typed members cover events,
 * tracks, competitors, teams, officials, competitions, results, records, skaters, photo upload and
 * schedule items. Many members pair an optional model object with a Method that defaults to GET,
 * so a call with no extra arguments is a read. Event, track, record and skater lists come back as
 * ApiGenericPaginatedList, the others as plain lists, and only some members have an Async
 * counterpart.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using FenraTor.API.Filters;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;

namespace FenraTor.API.Client;

public interface IResultApiClient
{
	/// <summary>
	/// Synchronous executer
	/// </summary>
	T Execute<T>(RestRequest request, object payLoad = null, IRestFilter filter = null) where T : new();

	/// <summary>
	/// Asynchronous executer
	/// </summary>
	Task<T> ExecuteAsync<T>(RestRequest request, object payLoad = null, IRestFilter filter = null) where T : new();

	/// <summary>
	/// isuId is optional here, unlike the competitor, team and competition members, where it is
	/// required.
	/// </summary>
	ApiGenericPaginatedList<ApiEvent> EventListEndPoint(ApiEvent newEvent = null, Method method = Method.GET, string isuId = null);

	Task<ApiGenericPaginatedList<ApiEvent>> EventListEndPointAsync(ApiEvent newEvent = null, Method method = Method.GET, string isuId = null);

	ApiEvent EventDetailEndPoint(ApiEvent _event = null, Method method = Method.GET, string isuId = null);

	/// <summary>
	/// Takes only the model, with no Method argument.
	/// </summary>
	ApiEvent CreateEvent(ApiEvent newEvent);

	/// <summary>
	/// Filters by three optional strings rather than by an IRestFilter.
	/// </summary>
	ApiGenericPaginatedList<ApiTrack> TrackListEndPoint(string name = null, string city = null, string country = null);

	/// <summary>
	/// Track, official and skater details key on an int id, while competitor and team details key
	/// on isuId plus a string identifier.
	/// </summary>
	ApiTrack TrackDetailEndPoint(int id, ApiTrack _track = null, Method method = Method.GET);

	Task<ApiTrack> TrackDetailEndPointAsync(int id, ApiTrack _track = null, Method method = Method.GET);

	List<ApiIndividualCompetitor> CompetitorListEndPoint(string isuId,
		List<ApiIndividualCompetitor> competitors = null, Method method = Method.GET);

	Task<List<ApiIndividualCompetitor>> CompetitorListEndPointAsync(string isuId,
		List<ApiIndividualCompetitor> competitors = null, Method method = Method.GET);

	/// <summary>
	/// Unlike CompetitorListEndPoint, this takes no payload or Method, so it offers only the
	/// isuId-keyed read.
	/// </summary>
	List<ApiIndividualCompetitor> CompetitorSkaterListEndPoint(string isuId);

	Task<List<ApiIndividualCompetitor>> CompetitorSkaterListEndPointAsync(string isuId);

	List<ApiTeamCompetitor> TeamListEndPoint(string isuId, List<ApiTeamCompetitor> teams = null,
		Method method = Method.GET);

	Task<List<ApiTeamCompetitor>> TeamListEndPointAsync(string isuId, List<ApiTeamCompetitor> teams = null,
		Method method = Method.GET);

	ApiTeamCompetitor TeamDetailEndPoint(string isuId, string identifier, ApiTeamCompetitor team = null, 
		Method method = Method.GET);

	/// <summary>
	/// Official lists use ApiPersonFilter, and the filter may be left null.
	/// </summary>
	List<ApiOfficial> OfficialListEndPoint(ApiPersonFilter filter = null);

	ApiOfficial OfficialDetailEndPoint(int id);

	Task<ApiOfficial> OfficialDetailEndPointAsync(int id);

	ApiOfficial CreateOfficial(ApiOfficial official);

	ApiIndividualCompetitor CompetitorDetailEndPoint(string isuId, string identifier,
		ApiIndividualCompetitor competitor = null, Method method = Method.GET);

	List<ApiCompetition> CompetitionListEndPoint(string isuId, ApiCompetition newCompetition = null,
		Method method = Method.GET);

	Task<List<ApiCompetition>> CompetitionListEndPointAsync(string isuId, ApiCompetition newCompetition = null,
		Method method = Method.GET);

	/*
	 * Gets competition by isuId and competition schedule number
	 */
	ApiCompetition CompetitionDetailEndPoint(string isuId, int scheduleNumber, ApiCompetition competition = null,
		Method method = Method.GET);

	/// <summary>
	/// Uses the same isuId and schedule number key as the synchronous detail member above.
	/// </summary>
	Task<ApiCompetition> CompetitionDetailEndPointAsync(string isuId, int scheduleNumber, ApiCompetition competition = null,
		Method method = Method.GET);

	/// <summary>
	/// The caller picks the concrete result type through T, which must derive from ApiResult and
	/// have a parameterless constructor.
	/// </summary>
	List<T> ResultListEndPoint<T>(string isuId, int scheduleNumber, List<T> results = null,
		Method method = Method.GET) where T : ApiResult, new();

	Task<List<T>> ResultListEndPointAsync<T>(string isuId, int scheduleNumber,
		List<T> results = null, Method method = Method.GET) where T : ApiResult, new();

	/// <summary>
	/// Fixed to ApiIndividualResult, whereas ResultDetailEndPoint&lt;T&gt; lets the caller choose
	/// any ApiResult subtype.
	/// </summary>
	ApiIndividualResult IndividualResultDetailEndPoint(string isuId, int scheduleNumber, string competitor,
		ApiIndividualResult result = null, Method method = Method.GET);

	T ResultDetailEndPoint<T>(string isuId, int scheduleNumber, string competitor, T result = null,
		Method method = Method.GET) where T : ApiResult, new();

	/// <summary>
	/// The filter has no default here, unlike the skater list members.
	/// </summary>
	ApiGenericPaginatedList<ApiRecord> RecordListEndPoint(ApiRecordFilter filter);

	Task<ApiGenericPaginatedList<ApiRecord>> RecordListEndPointAsync(ApiRecordFilter filter);

	/// <summary>
	/// Exists only in async form; trackId is nullable and the other filters are strings defaulting
	/// to null.
	/// </summary>
	Task<List<ApiTeamRecord>> TeamRecordListEndPointAsync(string recordType, int? trackId = null,
		string country = null, string level = null);

	ApiRecord CreateRecordEndPoint(ApiRecord record);

	/// <summary>
	/// The record object itself serves as the key; there is no separate id parameter.
	/// </summary>
	ApiRecord RecordDetailEndPoint(ApiRecord record, Method method = Method.GET);

	ApiGenericPaginatedList<ApiSkater> SkaterListEndPoint(ApiSkaterFilter filter = null);

	Task<ApiGenericPaginatedList<ApiSkater>> SkaterListEndPointAsync(ApiSkaterFilter filter = null);

	/// <summary>
	/// Returns a string for an iocCode rather than a model object.
	/// </summary>
	Task<string> SkaterPhotoEndPoint(string iocCode);

	ApiSkater SkaterDetailEndPoint(int skaterId, ApiSkater skater = null, Method method = Method.GET);

	Task<ApiSkater> SkaterDetailEndPointAsync(int skaterId, ApiSkater skater = null, Method method = Method.GET);

	ApiSkater CreateSkater(ApiSkater skater);

	/// <summary>
	/// The image travels as raw bytes with its name, keyed by the same isuId, schedule number and
	/// competitor string as the result detail members.
	/// </summary>
	Task<ApiPhotoFinishResult> UploadFinishPhotoAsync(string isuId, int scheduleNumber, string competitor,
		byte[] image, string imageName);

	List<ApiScheduleItem> ScheduleItemListEndPoint(string isuId);

	ApiScheduleItem ScheduleItemDetailEndPoint(string isuId, int scheduleItemId, ApiScheduleItem scheduleItem = null,
		Method method = Method.GET);
}
