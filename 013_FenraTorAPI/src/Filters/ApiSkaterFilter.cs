// Query filter of the skater list route.
using RestSharp;

namespace FenraTor.API.Filters;

public class ApiSkaterFilter : IRestFilter
{
	public string IocCode { get; set; }

	public void SetFilters(RestRequest request)
	{
		if (!string.IsNullOrEmpty(IocCode))
			request.AddQueryParameter("ioc_code", IocCode);
	}
}
