/*
 * Loads one page of the result API's event list as display rows. A null next requests the first
 * page; otherwise the Next link from an earlier catalog is followed, so callers page through the
 * list by passing each result's Next back in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using RestSharp;
using FenraTor.API.Client;
using FenraTor.API.Model;
using FenraTor.API.Model.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Models;

namespace FenraTor.ImportExport.Services
{
    public sealed class ApiEventCatalog
    {
        public string Next { get; set; }
        public int Total { get; set; }
        public List<ApiEventRow> Rows { get; } = new List<ApiEventRow>();
    }

    public sealed class ApiEventCatalogService
    {
        private readonly IResultApiClient _client;

        public ApiEventCatalogService(IResultApiClient client)
        {
            _client = client;
        }

        public async Task<ApiEventCatalog> LoadAsync(IEnumerable<Season> seasons, string next = null)
        {
            var result = next is null
                ? await _client.EventListEndPointAsync() // first page
                : await _client.ExecuteAsync<ApiGenericPaginatedList<ApiEvent>>(new RestRequest(next));

            if (result?.Results is null)
                throw new InvalidOperationException("The API returned no event list.");
            
            var catalog = new ApiEventCatalog { Next = result.Next, Total = result.Count };
            // Seasons are materialized once, so every row shares one array instead of
            // re-enumerating the sequence.
            var localSeasons = seasons.ToArray();
            // Duplicate Ids on one page collapse to their first occurrence: Ids 5, 7, 5 yield rows
            // for 5 and 7.
            catalog.Rows.AddRange(result.Results
                .GroupBy(x => x.Id)
                .Select(x => new ApiEventRow(x.First(), localSeasons)));
            return catalog;
        }
    }
}
