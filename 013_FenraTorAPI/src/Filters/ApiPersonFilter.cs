// Query filter of the officials list route.
using RestSharp;

namespace FenraTor.API.Filters;

public class ApiPersonFilter : IRestFilter
{
	public string Country { get; set; }

	public void SetFilters(RestRequest request)
	{
		if (!string.IsNullOrEmpty(Country))
			request.AddQueryParameter("country", Country);
	}
}
