/*
 * Lets a filter object write its settings into a given RestRequest.
 */
using RestSharp;

namespace FenraTor.API.Filters;

	public interface IRestFilter
	{
		public void SetFilters(RestRequest request);
	}
