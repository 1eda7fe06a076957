// One page of a list route: total count, absolute URL of the next page (null on the last) and the rows.
using System.Collections.Generic;

namespace FenraTor.API.Model;

public class ApiGenericPaginatedList<T>
{
	public int Count { get; set; }
	public string Next { get; set; }
	public List<T> Results { get; set; }
}
