/*
 * Wraps RestSharp calls to a timing and results web API, with one public method per endpoint that
 * builds a RestRequest from a relative path, URL-segment values and query parameters. Every
 * endpoint method funnels into ExecuteRequest or ExecuteRequestAsync, which build a new RestClient
 * per call, attach a JWT authenticator from the stored token, force Newtonsoft JSON for both the
 * body and the response, and apply an optional filter. After each response the optional observer
 * is invoked, then ApiResponseValidator.EnsureSuccess runs, and finally the deserialized Data is
 * returned. The list methods for officials and team records walk the server's pagination by
 * following Next until it is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenraTor.API.Filters;
using FenraTor.API.Model;
using RestSharp;

using FenraTor.API.Model.Abstract;
using FenraTor.API.Support;
using System.Threading;

namespace FenraTor.API.Client
{
    /// <summary>
    /// Holds only immutable settings (base URL, token, observer), so one instance can issue any
    /// number of calls; each call creates its own RestClient.
    /// </summary>
    public class ResultApiClient : IResultApiClient
    {
        
        /// <summary>
        /// Null when the string constructor receives a null or empty URL; the synchronous path then
        /// returns default(T) without sending anything.
        /// </summary>
        private readonly Uri _baseUrl; 
        private readonly string _token;
        /// <summary>
        /// Optional callback receiving the request, the raw response and the payload object after
        /// every call; its presence also switches on a client timeout.
        /// </summary>
        private readonly Action<RestRequest, IRestResponse, object> _responseObserver;

        /// <summary>
        /// A null or empty baseUrl is stored as a null Uri rather than throwing from the Uri
        /// constructor.
        /// </summary>
        public ResultApiClient (string token, string baseUrl, Action<RestRequest, IRestResponse, Object> responseObserver = null)
        {
            _token = token;
            _responseObserver = responseObserver;
            _baseUrl = string.IsNullOrEmpty(baseUrl) ? null : new Uri(baseUrl);
        }

        /// <summary>
        /// Stores the Uri as given, including null.
        /// </summary>
        public ResultApiClient(string token, Uri baseUrl, Action<RestRequest, IRestResponse, Object> responseObserver = null)
        {
            _token = token;
            _responseObserver = responseObserver;
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Execute WebAPI request with token authorization
        /// </summary>
        /// <typeparam name="T">Type of return data</typeparam>
        /// <param name="request">WebAPI endpoint</param>
        /// <param name="payLoad">Object to be serialized as body of WebAPI request</param>
        /// <returns>Instance of T</returns>
        public T Execute<T>(RestRequest request, object payLoad = null, IRestFilter filter = null) where T : new()
        {
            return ExecuteRequest<T>(request, payLoad, filter);
        }

        /// <summary>
        /// Shared synchronous pipeline: authenticate is true for every public endpoint except the
        /// record-list calls, which pass false when a level filter is set. Returns response.Data
        /// only after the observer and the validator have seen the response.
        /// </summary>
        private T ExecuteRequest<T>(RestRequest request, object payLoad = null, IRestFilter filter = null,  bool authenticate = true) where T : new()
        {
            // With no base URL there is nowhere to send the request, so reference types come back
            // as null and the caller gets no exception.
            if (_baseUrl == null)
            {
                return default(T);
            }
            // A fresh client per call means no handler, authenticator or timeout setting leaks
            // between requests.
            var client = new RestClient();
            
            if (_responseObserver != null)
            {
                // The timeout is in milliseconds, so 10000 gives ten seconds; without an observer
                // the client keeps RestSharp's default.
                client.Timeout = 10000;
            }
            // Registers the same Newtonsoft serializer for each JSON-like content type, so
            // responses labelled with any of these five types deserialize the same way as the
            // request body is serialized.
            client.AddHandler("application/json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/x-json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/javascript", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("*+json", () => NewtonsoftJsonSerializer.Default);

            client.BaseUrl = _baseUrl;
            
            // The JWT authenticator adds the stored token to the request; unauthenticated calls
            // simply leave Authenticator unset.
            if(authenticate)
                client.Authenticator = new RestSharp.Authenticators.JwtAuthenticator(_token);

            // Format and serializer are set before the filter runs and before AddBody, so any body
            // added afterwards is written as JSON with Newtonsoft.
            request.RequestFormat = DataFormat.Json;
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;
            if (filter != null)
            {
                // The filter mutates the request in place, typically adding query parameters,
                // before the body is attached.
                filter.SetFilters(request);
            }
            // Check parameter and inject content body for post and put requests
            if (payLoad != null)
            {
                // A null payLoad leaves the request without a body, which is what GET calls rely
                // on.
                request.AddBody(payLoad);
            }
            var response = client.Execute<T>(request);

            // The observer runs before validation, so it receives the response whatever its
            // status.
            _responseObserver?.Invoke(request, response, payLoad);
            // Validation happens only after the observer, and Data is returned only if this call
            // completes.
            ApiResponseValidator.EnsureSuccess(response);
            return response.Data;
        }

        

        /// <summary>
        /// Async counterpart of Execute; always authenticates.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(RestRequest request, object payLoad = null, IRestFilter filter = null) where T : new()
        {
            return await ExecuteRequestAsync<T>(request, payLoad, filter);
        }

        /// <summary>
        /// Mirrors ExecuteRequest step for step but awaits client.ExecuteAsync.
        /// </summary>
        private async Task<T> ExecuteRequestAsync<T>(RestRequest request, object payLoad = null, IRestFilter filter = null,  bool authenticate = true) where T : new()
        {
            
            // Unlike ExecuteRequest, this path does not return early when _baseUrl is null; it
            // builds and sends the request regardless.
            var client = new RestClient();

            if (_responseObserver != null)
            {
                client.Timeout = 10000;
            }
            client.AddHandler("application/json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/x-json", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("text/javascript", () => NewtonsoftJsonSerializer.Default);
            client.AddHandler("*+json", () => NewtonsoftJsonSerializer.Default);

            client.BaseUrl = _baseUrl;
            
            if (authenticate)
                client.Authenticator = new RestSharp.Authenticators.JwtAuthenticator(_token);

            request.RequestFormat = DataFormat.Json;
            request.JsonSerializer = NewtonsoftJsonSerializer.Default;
            if (filter != null)
            {
                filter.SetFilters(request);
            }
            
            // AddBody is called whatever payLoad holds, whereas the synchronous path skips it when
            // payLoad is null.
            request.AddBody(payLoad);
            var response = await client.ExecuteAsync<T>(request);
            
            _responseObserver?.Invoke(request, response, payLoad);
            ApiResponseValidator.EnsureSuccess(response);

            return response.Data;
        }

        /// <summary>
        /// Lists events newest first via the embedded order_by=-start; passing a non-GET method
        /// with newEvent sends that event as the body to the list URL.
        /// </summary>
        public ApiGenericPaginatedList<ApiEvent> EventListEndPoint(ApiEvent newEvent = null, Method method = Method.GET, string isuId = null)
        {
            var request = new RestRequest("timing/events/?order_by=-start", method);
            if (isuId != null)
            {
                // Appended alongside the order_by already in the path, so the final query carries
                // both.
                request.AddQueryParameter("isuId", isuId);
            }
            return Execute<ApiGenericPaginatedList<ApiEvent>>(request, newEvent);
        }

        public async Task<ApiGenericPaginatedList<ApiEvent>> EventListEndPointAsync(ApiEvent newEvent = null, Method method = Method.GET, string isuId = null)
        {
            var request = new RestRequest("timing/events/?order_by=-start", method);
            if (isuId != null)
            {
                request.AddQueryParameter("isuId", isuId);
            }
            return await ExecuteAsync<ApiGenericPaginatedList<ApiEvent>>(request, newEvent);
        }

        /// <summary>
        /// isuId fills the {isuId} segment; the optional _event becomes the body for PUT or PATCH
        /// style methods.
        /// </summary>
        public ApiEvent EventDetailEndPoint(ApiEvent _event = null, Method method = Method.GET, string isuId = null)
        {
            var request = new RestRequest("timing/events/{isuId}/", method);
            request.AddParameter("isuId",isuId, ParameterType.UrlSegment);
            return Execute<ApiEvent>(request, _event);
        }
        /// <summary>
        /// POSTs to the event list path and returns the server's version of the created event.
        /// </summary>
        public ApiEvent CreateEvent(ApiEvent newEvent)
        {
            var request = new RestRequest("timing/events/", Method.POST);
            return Execute<ApiEvent>(request, newEvent);
        }

        /// <summary>
        /// Each non-null argument adds one query parameter, so calling with no arguments requests
        /// the unfiltered track list.
        /// </summary>
        public ApiGenericPaginatedList<ApiTrack> TrackListEndPoint(string name = null, string city = null, string country = null)
        {

            var request = new RestRequest("tracks/");
            if (name != null)
            {
                request.AddQueryParameter("name", name);
            }
            if (city != null)
            {
                request.AddQueryParameter("city", city);
            }
            if (country != null)
            {
                request.AddQueryParameter("country", country);
            }
            return Execute<ApiGenericPaginatedList<ApiTrack>>(request);
        }



        /// <summary>
        /// The integer id is formatted into the {id} segment; the same method serves reads and,
        /// with another method and a body, updates.
        /// </summary>
        public ApiTrack TrackDetailEndPoint(int id, ApiTrack _track = null, Method method = Method.GET)
        {
            var request = new RestRequest("tracks/{id}/", method);
            request.AddParameter("id", id, ParameterType.UrlSegment);
            return Execute<ApiTrack>(request, _track);
        }

        public async Task<ApiTrack> TrackDetailEndPointAsync(int id, ApiTrack _track = null, Method method = Method.GET)
        {
            var request = new RestRequest("tracks/{id}/", method);
            request.AddParameter("id", id, ParameterType.UrlSegment);
            return await ExecuteAsync<ApiTrack>(request, _track);
        }
       

        /// <summary>
        /// Despite the List argument, the whole list is serialized as one JSON array body when a
        /// non-GET method is used.
        /// </summary>
        public List<ApiIndividualCompetitor> CompetitorListEndPoint(string isuId, List<ApiIndividualCompetitor> competitors = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitors/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return Execute<List<ApiIndividualCompetitor>>(request, competitors);
            
           }

        public async Task<List<ApiIndividualCompetitor>> CompetitorListEndPointAsync(string isuId, List<ApiIndividualCompetitor> competitors = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitors/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return await ExecuteAsync<List<ApiIndividualCompetitor>>(request, competitors);

        }
        /// <summary>
        /// Uses the events/ path rather than timing/events/, and never sends a body.
        /// </summary>
        public List<ApiIndividualCompetitor> CompetitorSkaterListEndPoint(string isuId)
        {
            var request = new RestRequest("events/{isuId}/competitors/", Method.GET);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return Execute<List<ApiIndividualCompetitor>>(request);

        }
        public async Task<List<ApiIndividualCompetitor>> CompetitorSkaterListEndPointAsync(string isuId)
        {
            var request = new RestRequest("events/{isuId}/competitors/", Method.GET);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return await ExecuteAsync<List<ApiIndividualCompetitor>>(request);

        }
        public List<ApiTeamCompetitor> TeamListEndPoint(string isuId, List<ApiTeamCompetitor> teams = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/teams/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return Execute<List<ApiTeamCompetitor>>(request, teams);

        }

        public async Task<List<ApiTeamCompetitor>> TeamListEndPointAsync(string isuId, List<ApiTeamCompetitor> teams = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/teams/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return await ExecuteAsync<List<ApiTeamCompetitor>>(request, teams);

        }

        public ApiTeamCompetitor TeamDetailEndPoint(string isuId, string identifier, ApiTeamCompetitor team = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/teams/{team}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("team", identifier, ParameterType.UrlSegment);
            return Execute<ApiTeamCompetitor>(request, team);
        }

        /// <summary>
        /// Collects every page of officials into one flat list; an empty list is returned when the
        /// first call yields null, for example when no base URL is set.
        /// </summary>
        public List<ApiOfficial> OfficialListEndPoint(ApiPersonFilter filter = null)
        {
            var officials = new List<ApiOfficial>();
            var request = new RestRequest("officials/");
            // The filter is applied only to this first page request.
            var officialsList = Execute<ApiGenericPaginatedList<ApiOfficial>>(request, null, filter);
            if (officialsList != null)
            {
                officials.AddRange(officialsList.Results);
                // Loops until the server reports no Next link, accumulating each page's Results in
                // order.
                while (!String.IsNullOrWhiteSpace(officialsList.Next))
                {
                    // Next is an absolute URL; stripping the base URL text turns it back into a
                    // path relative to client.BaseUrl. Later pages pass no filter, so the query
                    // comes only from the Next text itself.
                    request = new RestRequest(officialsList.Next.Replace(_baseUrl.ToString(),""));
                  
                    officialsList = Execute<ApiGenericPaginatedList<ApiOfficial>>(request);
                    officials.AddRange(officialsList.Results);
                }
                
            }
            return officials;
        }
        public ApiOfficial OfficialDetailEndPoint(int id)
        {
            var request = new RestRequest("officials/{id}/");
            request.AddParameter("id", id, ParameterType.UrlSegment);
            return Execute<ApiOfficial>(request);
        }
        public async Task<ApiOfficial> OfficialDetailEndPointAsync(int id)
        {
            var request = new RestRequest("officials/{id}/");
            request.AddParameter("id", id, ParameterType.UrlSegment);
            return await ExecuteAsync<ApiOfficial>(request);
        }
        public ApiOfficial CreateOfficial(ApiOfficial official)
        {
            var request = new RestRequest("officials/", Method.POST);
            return Execute<ApiOfficial>(request, official);
        }

        public ApiIndividualCompetitor CompetitorDetailEndPoint(string isuId, string identifier, ApiIndividualCompetitor competitor = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitors/{competitor}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("competitor", identifier, ParameterType.UrlSegment);
            return Execute<ApiIndividualCompetitor>(request, competitor);
        }


        /// <summary>
        /// For GET the endpoint returns an array of competitions; for any other method the server
        /// is expected to return the single created or changed competition, which is wrapped in a
        /// one-item list so the return type is the same.
        /// </summary>
        public List<ApiCompetition> CompetitionListEndPoint(string isuId, ApiCompetition newCompetition = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            if (method != Method.GET)
            {
                return new List<ApiCompetition>() { Execute<ApiCompetition>(request, newCompetition) };
            }
            // For GET, newCompetition is sent as the body only if the caller supplied one.
            return Execute<List<ApiCompetition>>(request, newCompetition);

        }

        /// <summary>
        /// Async version of CompetitionListEndPoint with the same single-item wrapping for non-GET
        /// calls.
        /// </summary>
        public async Task<List<ApiCompetition>>  CompetitionListEndPointAsync(string isuId, ApiCompetition newCompetition = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            if (method != Method.GET)
            {
                return new List<ApiCompetition>() { await ExecuteAsync<ApiCompetition>(request, newCompetition) };
            }
            // The GET branch here passes no payload at all, so newCompetition is ignored for
            // reads.
            return await ExecuteAsync<List<ApiCompetition>>(request);

        }
        /// <summary>
        /// scheduleNumber fills the second URL segment and identifies one competition within the
        /// event.
        /// </summary>
        public ApiCompetition CompetitionDetailEndPoint(string isuId, int scheduleNumber, ApiCompetition competition = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            return Execute<ApiCompetition>(request, competition);
        }

        public async Task<ApiCompetition> CompetitionDetailEndPointAsync(string isuId, int scheduleNumber, ApiCompetition competition = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            return await ExecuteAsync<ApiCompetition>(request, competition);
        }
        /// <summary>
        /// T is the concrete ApiResult subtype to deserialize, so the same endpoint can return
        /// individual or team results depending on the caller's choice.
        /// </summary>
        public List<T> ResultListEndPoint<T>(string isuId, int scheduleNumber, List<T> results = null, Method method = Method.GET) where T : ApiResult, new()
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/results/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            return Execute<List<T>>(request, results);
        }

        public async Task<List<T>> ResultListEndPointAsync<T>(string isuId, int scheduleNumber, List<T> results = null, Method method = Method.GET) where T : ApiResult, new()
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/results/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            return await ExecuteAsync<List<T>>(request, results);
        }


        /// <summary>
        /// Non-generic form of ResultDetailEndPoint fixed to individual results; competitor fills
        /// the last path segment.
        /// </summary>
        public ApiIndividualResult IndividualResultDetailEndPoint(string isuId, int scheduleNumber, string competitor, ApiIndividualResult result = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/results/{competitor}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            request.AddParameter("competitor", competitor, ParameterType.UrlSegment);
            return Execute<ApiIndividualResult>(request, result);
        }
        /// <summary>
        /// Generic over the result type, with the same URL as IndividualResultDetailEndPoint; a
        /// null result sends no body on the synchronous path.
        /// </summary>
        public T ResultDetailEndPoint<T>(string isuId, int scheduleNumber, string competitor, T result = null, Method method = Method.GET) where T : ApiResult, new()
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/results/{competitor}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            request.AddParameter("competitor", competitor, ParameterType.UrlSegment);
            return Execute<T>(request, result);
        }

        /// <summary>
        /// Records are read authenticated from timing/records/ when no level is set, and
        /// anonymously from records/ when filter.Level has a value; a null filter counts as no
        /// level.
        /// </summary>
        public ApiGenericPaginatedList<ApiRecord> RecordListEndPoint(ApiRecordFilter filter)
        {
            // authenticate and the path both derive from filter?.Level == null, so they always
            // switch together.
            return ExecuteRequest<ApiGenericPaginatedList<ApiRecord>>(CreateRecordListRequest(filter), filter: filter, authenticate: filter?.Level == null);
        }

        public Task<ApiGenericPaginatedList<ApiRecord>> RecordListEndPointAsync(ApiRecordFilter filter)
        {
            return ExecuteRequestAsync<ApiGenericPaginatedList<ApiRecord>>(CreateRecordListRequest(filter), filter: filter, authenticate: filter?.Level == null);
        }

        /// <summary>
        /// Shared by both record-list methods so the path choice cannot diverge between them.
        /// </summary>
        private static RestRequest CreateRecordListRequest(ApiRecordFilter filter)
        {
            return new RestRequest(filter?.Level == null ? "timing/records/" : "records/", Method.GET);
        }

        /// <summary>
        /// Fetches all pages of team records for one record type, requesting page 1, 2, 3 and so on
        /// until the response has no Next link. Authentication is used only when level is null.
        /// </summary>
        public async Task<List<ApiTeamRecord>> TeamRecordListEndPointAsync(string recordType, int? trackId = null, string country = null, string level = null)
        {
            var records = new List<ApiTeamRecord>();
            var pageNumber = 1;
            ApiGenericPaginatedList<ApiTeamRecord> response;
            do
            {
                var request = new RestRequest("team-records/", Method.GET);
                // actual=1 is sent on every page together with the record type.
                request.AddQueryParameter("actual", "1");
                request.AddQueryParameter("type", recordType);
                if (level != null)
                {
                    request.AddQueryParameter("level", level);
                }
                if (trackId != null)
                {
                    request.AddQueryParameter("track_id", trackId.Value.ToString());
                }
                // Whitespace-only country strings are treated as absent, unlike level, which is
                // added whenever it is non-null.
                if (!string.IsNullOrWhiteSpace(country))
                {
                    request.AddQueryParameter("country", country);
                }
                // The page number is set explicitly on each fresh request instead of following the
                // Next URL; for example the third pass sends page=3.
                request.AddQueryParameter("page", pageNumber.ToString());
                // The response is dereferenced without a null check, so a missing response body
                // would fail here.
                response = await ExecuteRequestAsync<ApiGenericPaginatedList<ApiTeamRecord>>(request, authenticate: level == null);
                records.AddRange(response.Results);
                pageNumber++;
            } while (!string.IsNullOrWhiteSpace(response.Next));
            return records;
        }

        /// <summary>
        /// POSTs the record to the authenticated timing/records/ path.
        /// </summary>
        public ApiRecord CreateRecordEndPoint(ApiRecord record)
        {
            var request = new RestRequest("timing/records/", Method.POST);
            return this.Execute<ApiRecord>(request, record);
        }

        /// <summary>
        /// Builds the record's URL from four of its own fields, so record and record.Skater must be
        /// non-null; the same record is also sent as the body.
        /// </summary>
        public ApiRecord RecordDetailEndPoint(ApiRecord record, Method method = Method.GET)
        {
            var request = new RestRequest("/timing/records/{type}/{skaterId}/{distance}/{date}/", method);
            request.AddUrlSegment("type", record.Type);
            request.AddUrlSegment("skaterId", record.Skater.Id.ToString());
            request.AddUrlSegment("distance", record.Distance);
            // Formatting with InvariantCulture keeps the date segment in year-month-day form
            // regardless of the current thread culture.
            request.AddUrlSegment("date", record.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            return this.Execute<ApiRecord>(request, record);
        }


        /// <summary>
        /// All query parameters come from the optional filter; a null filter lists skaters
        /// unfiltered.
        /// </summary>
        public ApiGenericPaginatedList<ApiSkater> SkaterListEndPoint(ApiSkaterFilter filter = null)
        {
            var request = new RestRequest("skaters/", Method.GET);
            return Execute<ApiGenericPaginatedList<ApiSkater>>(request, filter: filter);

        }

        public async Task<ApiGenericPaginatedList<ApiSkater>> SkaterListEndPointAsync(ApiSkaterFilter filter = null)
        {
            var request = new RestRequest("skaters/", Method.GET);
            return await ExecuteAsync<ApiGenericPaginatedList<ApiSkater>>(request, filter: filter);
        }
        /// <summary>
        /// Looks up skaters by IOC code and returns the Photo of the first match, or null when the
        /// list's Count is zero.
        /// </summary>
        public async Task<string> SkaterPhotoEndPoint(string iocCode)
        {
            var filter = new ApiSkaterFilter() { IocCode = iocCode };
            var queryResult = await SkaterListEndPointAsync(filter);
            // Relies on Count and Results describing the same page; only the first result is read.
            if (queryResult.Count > 0)
            {
                return queryResult.Results[0].Photo;
            }
            return null;

        }

        /// <summary>
        /// skaterId fills the URL segment; passing a skater with a non-GET method sends it as the
        /// body.
        /// </summary>
        public ApiSkater SkaterDetailEndPoint(int skaterId, ApiSkater skater = null, Method method = Method.GET)
        {
            var request = new RestRequest("skaters/{skaterId}/", method);
            request.AddParameter("skaterId", skaterId, ParameterType.UrlSegment);
            return this.Execute<ApiSkater>(request, skater);
        }
        public async Task<ApiSkater> SkaterDetailEndPointAsync(int skaterId, ApiSkater skater = null, Method method = Method.GET)
        {
            var request = new RestRequest("skaters/{skaterId}/", method);
            request.AddParameter("skaterId", skaterId, ParameterType.UrlSegment);
            return await this.ExecuteAsync<ApiSkater>(request, skater);
        }




        /// <summary>
        /// POSTs a new skater and returns what the server sends back.
        /// </summary>
        public ApiSkater CreateSkater(ApiSkater skater)
        {
            var request = new RestRequest("skaters/", Method.POST);
            return this.Execute<ApiSkater>(request, skater);
        }
        
        /// <summary>
        /// PUTs a finish photo for one competitor's result as a multipart upload; the byte array is
        /// sent as the file part and no JSON body is added beyond what ExecuteRequestAsync
        /// attaches.
        /// </summary>
        public async Task<ApiPhotoFinishResult> UploadFinishPhotoAsync(string isuId, int scheduleNumber, string competitor, byte[] image,string imageName)
        {
            var request = new RestRequest("timing/events/{isuId}/competitions/{scheduleNumber}/results/{competitor}/finish-photo/", Method.PUT);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleNumber", scheduleNumber, ParameterType.UrlSegment);
            request.AddParameter("competitor", competitor, ParameterType.UrlSegment);
            // The form field is named finish_photo and the part is labelled application/x-gzip, so
            // the bytes are expected to be gzip content already.
            request.AddFileBytes("finish_photo", image, imageName, "application/x-gzip");
            request.AddHeader("Content-Type", "multipart/form-data");
            return await this.ExecuteAsync<ApiPhotoFinishResult>(request);
        }
        
        /// <summary>
        /// Read-only list of an event's schedule items; no body or method override is offered.
        /// </summary>
        public List<ApiScheduleItem> ScheduleItemListEndPoint(string isuId)
        {
            var request = new RestRequest("timing/events/{isuId}/schedule/", Method.GET);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            return Execute<List<ApiScheduleItem>>(request);
        }

        /// <summary>
        /// scheduleItemId fills the last segment; a supplied scheduleItem with a non-GET method
        /// becomes the request body.
        /// </summary>
        public ApiScheduleItem ScheduleItemDetailEndPoint(string isuId, int scheduleItemId, ApiScheduleItem scheduleItem = null, Method method = Method.GET)
        {
            var request = new RestRequest("timing/events/{isuId}/schedule/{scheduleItemId}/", method);
            request.AddParameter("isuId", isuId, ParameterType.UrlSegment);
            request.AddParameter("scheduleItemId", scheduleItemId, ParameterType.UrlSegment);
            return Execute<ApiScheduleItem>(request, scheduleItem);
        }
    }
}
